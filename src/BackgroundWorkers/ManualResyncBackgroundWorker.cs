/*
 * Queues a manual resync. For every database key in DbTableDictionary and each of its tables, it
 * builds an INSERT ... SELECT that writes the table name, each matching row's reference key and
 * the key's Wid into that key's sync table. Matching rows are filtered by a date range and by
 * branch, terminal or wid columns. All statements go into one SqlQueryBatch that runs in a single
 * ExecuteTransaction call at the end, and batch progress is forwarded to ReportProgress. FromDate,
 * ToDate and DbTableDictionary must be set before RunWorkerAsync, whose argument must be the
 * ITableNodeFactory that supplies reference keys. The outcome lands in e.Result as a bool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Helpers;

namespace AutoSync.BackgroundWorkers
{
    public class ManualResyncBackgroundWorker : BackgroundWorker
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public Dictionary<Database, IList<Table>> DbTableDictionary { get; set; }

        public ManualResyncBackgroundWorker()
        {
            this.DoWork += ManualResyncBackgroundWorker_DoWork;
            // Required because DoWork calls ReportProgress, which BackgroundWorker rejects with
            // InvalidOperationException when this is false.
            this.WorkerReportsProgress = true;
        }

        void ManualResyncBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // RunWorkerAsync must be given an ITableNodeFactory. Another type fails this cast, and
            // null fails later at CreateTableNode.
            var tableNodeFactory = (ITableNodeFactory)e.Argument;

            SyncLogger.Instance.Write("[M SYNC] Manual Sync Start");

            // date filter
            var fromDate = this.FromDate;
            var toDate = this.ToDate;

            SyncLogger.Instance.Write("[M SYNC] Manual Sync From " + this.FromDate.ToShortDateString() + " To " + this.ToDate.ToShortDateString());

            SyncSchema schema = null;
            // These carry over between dictionary entries. forTerminalNo is only set for a
            // Terminal key, so a Branch key after a Terminal still holds that terminal number,
            // while a Branch key before any Terminal sees 0.
            int forBranchId = 0;
            int forTerminalNo = 0;

            // Starts false for an empty dictionary, and completion handlers only AND into it, so
            // an empty run reports false even though ExecuteTransaction is still called.
            e.Result = DbTableDictionary.Count != 0;

            var q = new SqlQueryBatch();
            // One batch collects the statements for every dictionary entry, so they all run in the
            // single ExecuteTransaction call at the end.
            q.ConnectionString = WelrinexDbHelper.GenerateConnectionString(99999, 99999);
            foreach (var pair in DbTableDictionary)
            {
                // A Branch key logs as a terminal when the terminal number setting is nonzero. The
                // branch line appears only for a Branch key at terminal 0.
                if (pair.Key is Branch && UserSettings.Instance.TerminalNumber == 0)
                    SyncLogger.Instance.Write("[M SYNC] Manual Sync Branch: " + pair.Key.Wid);
                else if (pair.Key is Terminal || UserSettings.Instance.TerminalNumber != 0)
                    SyncLogger.Instance.Write("[M SYNC] Manual Sync Terminal: " + pair.Key.Wid);

                // The sync table and its column names come from the current key, so each key's
                // rows go to its own schema.
                schema = pair.Key.SyncSchema;

                if (pair.Key is Branch)
                    forBranchId = UserSettings.Instance.BranchId;
                else if (pair.Key is Terminal)
                {
                    forBranchId = UserSettings.Instance.BranchId;
                    forTerminalNo = UserSettings.Instance.TerminalNumber;
                }

                foreach (Table table in pair.Value)
                {
                    // Database wid 0 is passed because the node is used here only for its
                    // ReferenceKey, the column copied into the sync table.
                    TableNode tableNode = tableNodeFactory.CreateTableNode(table.TableName, 0);
                    SyncLogger.Instance.Write("[M SYNC] Building Manual Sync Query For: " + table.TableName);
                    
                    string filter = "";
                    string filterDbId = "";
                    string refKey = tableNode.ReferenceKey;

                    // Only tables with a named date column get a date filter. The lower bound is
                    // the bare date, so it compares as the start of FromDate. The upper bound has
                    // 23:59:59 appended, so rows stamped at any time during ToDate still match.
                    if (table.ManualSyncDateSource != null && !table.ManualSyncDateSource.Equals(""))
                    {
                        filter = String.Format(@"MainTable.`{2}` >= '{0}'
                            AND MainTable.`{2}` <= '{1} 23:59:59'", 
                            fromDate.ToString("yyyy-MM-dd"), 
                            toDate.ToString("yyyy-MM-dd"),
                            table.ManualSyncDateSource);
                    }

                    // Builds the id filter from the table's DatabaseIdSource, and None leaves it
                    // empty. The branch-and-for/to cases accept either column at terminal 0 but
                    // only the for/to column when a terminal number is set.
                    switch (table.DatabaseIdSource)
                    {
                        case DatabaseIdSource.BranchIdColumn:
                            filterDbId += "MainTable.`branchid` = " + forBranchId;
                            break;
                        case DatabaseIdSource.TerminalNoColumn:
                            filterDbId += "MainTable.`terminalno` = " + forTerminalNo + " AND MainTable.`branchid` = " + forBranchId;
                            break;
                        case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                            // Rows must involve the local branch on one side and the key's Wid on
                            // the from or to side.
                            filterDbId += @"(MainTable.`frombranchid` = " + forBranchId + @" OR MainTable.`tobranchid` = " + forBranchId + @") 
                                AND (MainTable.`frombranchid` = " + pair.Key.Wid + @" OR MainTable.`tobranchid` =  " + pair.Key.Wid + ")";
                            break;
                        case DatabaseIdSource.BranchIdAndForBranchColumn:
                            if (UserSettings.Instance.TerminalNumber == 0)
                                filterDbId += "(MainTable.`branchid` = " + forBranchId + " OR MainTable.`forbranch` = " + forBranchId + ")";
                            else
                                filterDbId += "MainTable.`forbranch` = " + forBranchId;
                            break;
                        case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                            if (UserSettings.Instance.TerminalNumber == 0)
                                filterDbId += "(MainTable.`branchid` = " + forBranchId + " OR MainTable.`forbranchid` = " + forBranchId + ")";
                            else
                                filterDbId += "MainTable.`forbranchid` = " + forBranchId;
                            break;
                        case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                            if (UserSettings.Instance.TerminalNumber == 0)
                                filterDbId += "(MainTable.`branchid` = " + forBranchId + " OR MainTable.`tobranchid` = " + forBranchId + ")";
                            else
                                filterDbId += "MainTable.`tobranchid` = " + forBranchId;
                            break;
                        case DatabaseIdSource.Wid:
                            // Accepts two wid ranges built by string concatenation. With branch 3,
                            // the first range is 30000000 < wid <= 39999999. The second range
                            // joins the branch id and the formatted terminal number, then adds
                            // eleven zeros or eleven nines.
                            filterDbId += "((MainTable.`wid` > " + forBranchId + "0000000 AND MainTable.`wid` <= " + forBranchId + "9999999) OR (MainTable.`wid` > " + forBranchId + forTerminalNo.ToString(DataFormat.TerminalNumberStringFormat) + "00000000000 AND MainTable.`wid` <= " + forBranchId + forTerminalNo.ToString(DataFormat.TerminalNumberStringFormat) + "99999999999))";
                            break;
                        case DatabaseIdSource.None:
                            // do nothing
                            break;
                    }

                    // MainTable is the alias every filter refers to. The SELECT writes the table
                    // name as a literal, the row's reference key, and the key's Wid as the
                    // database id.
                    String query = String.Format(@"
                    INSERT INTO 
                        `{0}`
                    (`{1}`, `{2}`, `{3}`)
                    SELECT '{4}', `{5}`, {6}
                    FROM `{4}` AS MainTable", schema.SyncTableName, schema.SyncTableNameColumnName, schema.SyncReferenceIdColumnName, schema.SyncDbIdColumnName, table.TableName, refKey, pair.Key.Wid);

                    String queryPosd = String.Format(@"
                    INSERT INTO 
                        `{0}`
                    (`{1}`, `{2}`, `{3}`)
                    SELECT '{4}_posd', `{5}`, {6}
                    FROM `{4}_posd` AS MainTable", schema.SyncTableName, schema.SyncTableNameColumnName, schema.SyncReferenceIdColumnName, schema.SyncDbIdColumnName, table.TableName, refKey, pair.Key.Wid);

                    // For collectionhead under a Terminal key or a nonzero terminal setting, rows
                    // are picked through this branch and terminal's sales linked by
                    // collectionsales, and the id filter is not used. Otherwise collectionhead is
                    // filtered like any other table.
                    if (table.TableName.Equals("collectionhead"))
                    {
                        if (pair.Key is Terminal || UserSettings.Instance.TerminalNumber != 0)
                        {
                            int terminalNo = forTerminalNo;
                            // The terminal setting, when nonzero, overrides the number taken from
                            // the key.
                            if (UserSettings.Instance.TerminalNumber != 0) terminalNo = UserSettings.Instance.TerminalNumber;

                            // The LEFT JOIN keeps sales without collections, whose headid is NULL.
                            // NULL never matches in IN, so only collection heads that are linked
                            // to a sale qualify.
                            String filterSalesHead = String.Format(@"MainTable.`wid` IN 
                            (
                                SELECT
                                    CS.`headid`
                                FROM
                                    `saleshead` AS SH
                                LEFT JOIN
                                    `collectionsales` AS CS
                                        ON SH.`wid` = CS.`saleswid`
                                WHERE
                                    `branchid` = {0} AND `terminalno` = {1}
                            )", forBranchId, terminalNo);

                            String filterSalesHeadPosd = String.Format(@"MainTable.`wid` IN 
                            (
                                SELECT
                                    CS.`headid`
                                FROM
                                    `saleshead_posd` AS SH
                                LEFT JOIN
                                    `collectionsales_posd` AS CS
                                        ON SH.`wid` = CS.`saleswid`
                                WHERE
                                    `branchid` = {0} AND `terminalno` = {1}
                            )", forBranchId, terminalNo);

                            // The date filter is appended only when the table has a date source.
                            if (!filter.Equals(""))
                            {
                                filterSalesHead = filterSalesHead + " AND " + filter;
                                filterSalesHeadPosd = filterSalesHeadPosd + " AND " + filter;
                            }
                            query = query + " WHERE " + filterSalesHead;
                            queryPosd = queryPosd + " WHERE " + filterSalesHeadPosd;
                        }
                        else
                        {
                            // Without a database id filter the date filter stands alone.
                            if (!filterDbId.Equals(""))
                            {
                                if (!filter.Equals("")) filterDbId = filterDbId + " AND " + filter;
                                query = query + " WHERE " + filterDbId;
                                queryPosd = queryPosd + " WHERE " + filterDbId;
                            }
                            else if (!filter.Equals(""))
                            {
                                query = query + " WHERE " + filter;
                                queryPosd = queryPosd + " WHERE " + filter;
                            }
                        }
                    }
                    else
                    {
                        // The filters combine as id filter AND date filter. Either one alone is
                        // used by itself, and with neither the whole table is copied.
                        if (!filterDbId.Equals(""))
                        {
                            if (!filter.Equals("")) filterDbId = filterDbId + " AND " + filter;
                            query = query + " WHERE " + filterDbId;
                            queryPosd = queryPosd + " WHERE " + filterDbId;
                        }
                        else if (!filter.Equals(""))
                        {
                            query = query + " WHERE " + filter;
                            queryPosd = queryPosd + " WHERE " + filter;
                        }
                    }

                    // One statement per table joins the shared batch, and nothing runs until
                    // ExecuteTransaction.
                    q.Add(new SqlQuery(query));
                }

                // This handler is added once per dictionary entry inside the loop, so completion
                // runs one handler per key. Each captures its own pair, logs that key with the
                // batch's overall success, and ANDs the result into e.Result.
                q.ExecuteComplete += (object sender1, SqlQueryBatchEventArgs e1) =>
                {
                    e.Result = (bool)e.Result && e1.IsSuccess;

                    SyncLogger.Instance.Write("[M SYNC] Manual Sync " + pair.Key.GetType().Name + " " + pair.Key.Wid + " " + ((e1.IsSuccess) ? "SUCCESS" : "FAIL"));
                };

            }
            SyncLogger.Instance.Write("[M SYNC] Running Manual Sync Transaction");
            // Subscribed after all statements are queued and before execution, so the reported
            // percentage covers the whole batch.
            q.ProgressReported += (object sender1, SqlQueryProgressReportEventArgs e1) =>
            {
                this.ReportProgress(e1.Percentage);
            };
            q.ExecuteTransaction();
        }
    }
}
