/*
 * Builds the local database description once from user settings and turns it, or any other
 * Database, into a MySQL connection string. It also splits a wid string into its branch and
 * terminal parts by digit count.
 */
using AutoSync.Entities;

namespace AutoSync.Helpers
{
    public class WelrinexDbHelper
    {
        /// <summary>
        /// Set once when the class is first used, so later changes to user settings are not picked
        /// up.
        /// </summary>
        public static readonly Database LocalDatabase = setupLocalDatabase();

        public static string GenerateConnectionString()
        {
            return GenerateConnectionStringByDatabase(LocalDatabase);
        }

        public static string GenerateConnectionString(int connectTimeout, int commandTimeout)
        {
            return GenerateConnectionStringByDatabase(LocalDatabase, connectTimeout, commandTimeout);
        }

        public static string GenerateConnectionStringByDatabase(Database database)
        {
            // The defaults are a 15-second connect timeout and a 300-second command timeout.
            return GenerateConnectionStringByDatabase(database, 15, 300);
        }

        public static string GenerateConnectionStringByDatabase(Database database, int connectTimeout,
            int commandTimeout)
        {
            return "server=" + database.IpAddress + ";port= " + database.Port + ";userid=" + database.Username +
                   ";password=" + database.Password + ";database=" + database.SchemaName +
                   ";Allow Zero Datetime=true;Connect Timeout=" + connectTimeout + ";Default Command Timeout=" +
                   commandTimeout + ";Allow User Variables=True;Charset=utf8";
        }

        public static decimal LocalDatabaseVersion { get; set; }

        private static Database setupLocalDatabase()
        {
            // A terminal number of 0 gives a Branch; any other value gives a Terminal with that
            // number under the configured branch. Both get the same server, port, credentials and
            // schema.
            return UserSettings.Instance.TerminalNumber == 0
                ? (Database)
                new Branch(UserSettings.Instance.BranchId)
                {
                    IpAddress = UserSettings.Instance.Server,
                    Port = UserSettings.Instance.Port,
                    Username = UserSettings.Instance.Username,
                    Password = UserSettings.Instance.Password,
                    SchemaName = UserSettings.Instance.Database
                }
                : new Terminal(UserSettings.Instance.TerminalNumber, UserSettings.Instance.BranchId)
                {
                    IpAddress = UserSettings.Instance.Server,
                    Port = UserSettings.Instance.Port,
                    Username = UserSettings.Instance.Username,
                    Password = UserSettings.Instance.Password,
                    SchemaName = UserSettings.Instance.Database
                };
        }

        public static long GetBranchIdFromWid(string wid)
        {
            if (wid.Length >= 8 && wid.Length <= 10)
            {
                return long.Parse(wid.Substring(0, wid.Length - 7));
            }
            return wid.Length >= 14 && wid.Length <= 17 ? long.Parse(wid.Substring(0, wid.Length - 13)) : 0;
        }

        /// <summary>
        /// Wids of eight to ten digits carry no terminal and give 0. For 14 to 17 digits, the code
        /// reads the two digits just before the last eleven, so 450312345678901 gives terminal 3
        /// and, by GetBranchIdFromWid, branch 45.
        /// </summary>
        public static long GetTerminalNumberFromWid(string wid)
        {
            if (wid.Length >= 8 && wid.Length <= 10)
            {
                return 0;
            }
            return wid.Length >= 14 && wid.Length <= 17 ? long.Parse(wid.Substring(wid.Length - 13, 2)) : 0;
        }
    }
}
