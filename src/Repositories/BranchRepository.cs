/*
 * Loads branch connection details from the local `branch` table into Branch objects. One SELECT is
 * built the first time the class is used. GetAll runs that query as is, and GetByWids adds an IN
 * filter on wid. Both map the result rows through dataTableToBranchList. GetDbBranchId reads the
 * branch id stored in the `config` table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoSync.Entities;
using AutoSync.Helpers;

namespace AutoSync.Repositories
{
    public class BranchRepository
    {
        /// <summary>
        /// This is a static field initializer, so the version and terminal-number checks run once
        /// per process; later setting changes don't alter the query. Before version 3.1, or on
        /// terminal 0, the address column is `sqlserver`, otherwise `localnetworkip`. Before 3.4
        /// the port is the literal '3306'.
        /// </summary>
        private static string getQuery = @"
                SELECT
                    `sqldatabase` AS 'SchemaName',
                    `" + (WelrinexDbHelper.LocalDatabaseVersion < 3.1m || UserSettings.Instance.TerminalNumber == 0 ? "sqlserver" : @"localnetworkip") + @"` AS 'IpAddress',
                    " + (WelrinexDbHelper.LocalDatabaseVersion >= 3.4m ? "`sqlport` AS 'Port'," : "'3306' AS 'Port',") + @"
                    `sqlusername` AS 'Username',
                    `sqlpassword` AS 'Password',
                    `isremote` AS 'IsRemote',
                    `name` AS 'Name',
                    `wid` AS 'Wid'
                FROM
                    `branch`
                WHERE `show` = 1";

        public static List<Branch> GetAll()
        {
            // Rows that failed to map are already dropped; the rest are sorted by Wid ascending.
            return dataTableToBranchList(new SqlQuery(getQuery).ExecuteReader())
                .OrderBy(x => x.Wid)
                .ToList();
        }

        public static Branch GetByWid(long wid)
        {
            try
            {
                // An empty result makes index 0 throw ArgumentOutOfRangeException, which becomes
                // null. If several rows match, only the first is returned.
                return GetByWids(wid)[0];
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public static List<Branch> GetByWids(params long[] wids)
        {
            // Without this guard the IN list would be empty and Substring(1) below would fail on
            // "".
            if (wids.Length == 0)
            {
                return new List<Branch>();
            }

            string widRange = "";
            foreach (long wid in wids)
            {
                widRange += ", " + wid;
            }

            // Example: wids {3, 7} build ", 3, 7", and Substring(1) drops the leading comma,
            // giving `wid` IN ( 3, 7). Unlike GetAll, the result is not sorted.
            return dataTableToBranchList(new SqlQuery(getQuery + @"
                AND `wid` IN (" + widRange.Substring(1) + ")").ExecuteReader());
        }
        
        public static long GetDbBranchId()
        {
            long dbBranchId = 0;
            var result = new SqlQuery(@"
                SELECT
                    `value`
                FROM
                    `config`
                WHERE
                    `particular` = 'branchid'
                LIMIT 1").ExecuteReader().Rows[0][0].ToString();
            // A value that doesn't parse as long leaves dbBranchId at 0. The Rows[0] access above
            // requires that at least one config row comes back.
            long.TryParse(result, out dbBranchId);

            return dbBranchId;
        }

        private static List<Branch> dataTableToBranchList(DataTable table)
        {
            var branches = new List<Branch>();
            if (table == null || table.Rows.Count == 0)
            {
                return branches;
            }

            foreach (DataRow row in table.Rows)
            {
                // A row that throws InvalidCastException while mapping is skipped; other
                // exceptions propagate to the caller.
                try
                {
                    int result = 0; //default

                    // A Wid that doesn't parse as int gives the Branch an id of 0.
                    Branch currentBranch = new Branch(int.TryParse(row["Wid"].ToString(), out result) ? result : 0)
                    {
                        // The direct (int) cast needs IsRemote boxed as an int, or it throws the
                        // InvalidCastException caught below. FullBranchPrice is true when the
                        // row's Wid is in the user's BranchPricesToSync setting.
                        IsRemote = (int) row["IsRemote"] == 1,
                        IpAddress = row["IpAddress"].ToString(),
                        Port = row["Port"].ToString(),
                        Name = row["Name"].ToString(),
                        Password = row["Password"].ToString(),
                        SchemaName = row["SchemaName"].ToString(),
                        Username = row["Username"].ToString(),
                        FullBranchPrice = UserSettings.Instance.BranchPricesToSync.Contains(System.Convert.ToInt32(row["Wid"].ToString()))
                    };

                    branches.Add(currentBranch);
                }
                catch (System.InvalidCastException)
                {
                }
            }

            return branches;
        }
    }
}
