/*
 * Provides one lazily created logger that writes SQL errors to SqlErrors.txt in an Errors folder
 * under the application base directory, with ShowDateTime set.
 */
using System;

namespace AutoSync.Helpers
{
    public class SqlErrorLogger : Logger
    {
        private static SqlErrorLogger _instance;
        public static SqlErrorLogger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SqlErrorLogger();
                }
                return _instance;
            }
        }

        private SqlErrorLogger() : base($@"{AppDomain.CurrentDomain.BaseDirectory}\Errors", "SqlErrors.txt")
        {
            ShowDateTime = true;
        }
    }
}
