/*
 * Provides one lazily created query logger that writes queries.txt in a logs folder under the
 * application's base directory, with the date options turned on.
 */
using System;

namespace AutoSync.Helpers
{
    public class QueryLogger : Logger
    {
        private static QueryLogger instance;

        public static QueryLogger Instance
        {
            get
            {
                if(instance == null)
                { instance = new QueryLogger(); }

                return instance;
            }
        }

        private QueryLogger()
            : base(AppDomain.CurrentDomain.BaseDirectory + "\\logs", "queries.txt")
        {
            AppendDateToFileName = true;
            ShowDateTime = true;
        }
    }
}
