/*
 * Holds the formatting settings for terminal numbers, plus a helper that joins copies of a string
 * together.
 */
namespace AutoSync
{
    public class DataFormat
    {
        private static string getRepeatedString(int repeatCount, string stringToRepeat)
        {
            string newString = "";

            // A zero or negative repeatCount skips the loop and returns an empty string.
            for (int i = 0; i < repeatCount; i++) {
                newString += stringToRepeat;
            }

            return newString;
        }

        public static readonly int TerminalNumberLength = 2;

        /// <summary>
        /// Builds the format string "D2", so terminal 5 prints as "05".
        /// </summary>
        public static readonly string TerminalNumberStringFormat = "D" + DataFormat.TerminalNumberLength;
    }
}
