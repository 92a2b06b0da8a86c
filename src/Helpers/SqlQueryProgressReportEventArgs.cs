/*
 * Carries a progress percentage, the SQL command text and its parameters to event handlers, all
 * fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace AutoSync.Helpers
{
    public class SqlQueryProgressReportEventArgs : EventArgs
    {
        public int Percentage { get; private set; }
        public string CommandText { get; private set; }
        public IEnumerable<DbParameter> Parameters { get; private set; }

        /// <summary>
        /// Stores an empty array when no parameters are given, so Parameters is never null from
        /// this constructor.
        /// </summary>
        public SqlQueryProgressReportEventArgs(int percentage, string commandText) :
            this(percentage, commandText, new DbParameter[] { })
        {
        }

        public SqlQueryProgressReportEventArgs(int percentage, string commandText,
            IEnumerable<DbParameter> parameters)
        {
            Percentage = percentage;
            CommandText = commandText;
            Parameters = parameters;
        }
    }
}
