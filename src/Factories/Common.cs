/*
 * Holds one shared string constant, EmptyString, for use across the Factories namespace.
 */
namespace AutoSync.Factories
{
    public static class Common
    {
        public const string EmptyString = "";
    }
}
