/*
 * Loads terminal connection details from the local `terminal` table into Terminal objects. The
 * SELECT is built the first time the class is used, and from database version 3.1 it is limited to
 * the configured BranchId. GetByWids adds its terminal-number filter with WHERE or AND to fit the
 * base query. GetDbTerminalNumbers collects every terminalno value stored in `config`.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoSync.Entities;
using AutoSync.Helpers;

namespace AutoSync.Repositories
{
    public class TerminalRepository
    {
        /// <summary>
        /// This is a static field initializer, so the version check and BranchId are read once and
        /// stay fixed for the process. Before version 3.4 the port is the literal '3306', and
        /// before 3.1 there is no branch filter.
        /// </summary>
        private static string getQuery = @"
                SELECT
                    `sqldatabase` AS 'SchemaName',
                    `sqlserver` AS 'IpAddress',
                    " + (WelrinexDbHelper.LocalDatabaseVersion >= 3.4m ? "`sqlport` AS 'Port'," : "'3306' AS 'Port',") + @"
                    `sqlusername` AS 'Username',
                    `sqlpassword` AS 'Password',
                    `terminalno` AS 'Wid'
                FROM
                    `terminal`" +
                    (WelrinexDbHelper.LocalDatabaseVersion < 3.1m ? "" : @"
                WHERE
                    `branchid` = " + UserSettings.Instance.BranchId);

        public static List<Terminal> GetAll()
        {
            // Terminals are sorted by Wid ascending after unmappable rows are dropped.
            return dataTableToTerminalList(new SqlQuery(getQuery).ExecuteReader())
                .OrderBy(x => x.Wid)
                .ToList();
        }

        public static Terminal GetByWid(long wid)
        {
            try
            {
                // An empty result makes index 0 throw ArgumentOutOfRangeException, which becomes
                // null. If several rows match, only the first is returned.
                return GetByWids(wid)[0];
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public static List<Terminal> GetByWids(params long[] wids)
        {
            // Without this guard the IN list would be empty and Substring(1) would fail on "".
            if (wids.Length == 0)
            {
                return new List<Terminal>();
            }

            string widRange = "";
            foreach (long wid in wids)
            {
                widRange += ", " + wid;
            }

            // Before 3.1 the base query has no WHERE, so the filter must start one; otherwise it
            // is ANDed after the branchid condition. Example: wids {2, 4} give `terminalno` IN (
            // 2, 4).
            return dataTableToTerminalList(new SqlQuery(getQuery + @"
                " + (WelrinexDbHelper.LocalDatabaseVersion < 3.1m ? "WHERE" : "AND") + @"
                    `terminalno` IN (" + widRange.Substring(1) + ")").ExecuteReader());
        }
        
        public static List<long> GetDbTerminalNumbers()
        {
            long dbTerminalNumber = 0;
            var dbTerminalNumbers = new List<long>();
            foreach (DataRow row in new SqlQuery(@"
                SELECT
                    `value`
                FROM
                    `config`
                WHERE
                    `particular` = 'terminalno'").ExecuteReader().Rows)
            {
                // TryParse sets the out value to 0 on failure, so an unparsable value adds 0.
                // Duplicate values are kept.
                long.TryParse(row[0].ToString(), out dbTerminalNumber);
                dbTerminalNumbers.Add(dbTerminalNumber);
            }

            return dbTerminalNumbers;
        }

        private static List<Terminal> dataTableToTerminalList(DataTable table)
        {
            var terminals = new List<Terminal>();
            if (table == null || table.Rows.Count == 0)
            {
                return terminals;
            }

            foreach (DataRow row in table.Rows)
            {
                // A row that throws InvalidCastException while mapping is skipped; other
                // exceptions propagate.
                try
                {
                    int wid = 0; //default

                    // Every Terminal takes the configured BranchId, not a value from the row, and
                    // a Wid that doesn't parse as int becomes 0.
                    Terminal currentTerminal = new Terminal(int.TryParse(row["Wid"].ToString(), out wid) ? wid : 0, UserSettings.Instance.BranchId)
                    {
                        SchemaName = row["SchemaName"].ToString(),
                        Password = row["Password"].ToString(),
                        IpAddress = row["IpAddress"].ToString(),
                        Port = row["Port"].ToString(),
                        Username = row["Username"].ToString()
                    };

                    terminals.Add(currentTerminal);
                }
                catch (System.InvalidCastException)
                {
                }
            }

            return terminals;
        }
    }
}
