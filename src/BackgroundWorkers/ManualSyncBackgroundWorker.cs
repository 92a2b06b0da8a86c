/*
 * Rebuilds the sync queue for a chosen date range by regenerating queue rows for the selected
 * tables in each online database. For every dictionary entry it picks the queue table and id
 * column from whether the entry is a Branch or a Terminal and whether this install has a terminal
 * number, then picks branch and terminal filter ids. For each selected table it builds a delete
 * and an insert against that queue, filtered by the table's DatabaseIdSource and date column, plus
 * _posd twins when the table has them. All of one database's queries run as one transaction.
 * FromDate, ToDate and DbTableDictionary must be set before the worker starts.
 */
using System;
using System.Collections.Generic;

using BrightIdeasSoftware;
using System.ComponentModel;

using AutoSync.Entities;
using AutoSync.Repositories;

using AutoSync.Helpers;

namespace AutoSync.BackgroundWorkers
{
    public class ManualSyncBackgroundWorker : BackgroundWorker
    {
        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        /// <summary>
        /// Keys are target databases and values are the tables to requeue for each. Only keys whose
        /// Status is Online when the worker runs are processed.
        /// </summary>
        public Dictionary<Database, IList<Table>> DbTableDictionary { get; set; }

        public ManualSyncBackgroundWorker()
            : base()
        {
            DoWork += ManualSyncBackgroundWorker_DoWork;
        }

        private void ManualSyncBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SyncLogger.Instance.Write("[M SYNC] Manual Sync Start");
            SyncLogger.Instance.Write("[M SYNC] Manual Sync From " + FromDate.ToShortDateString() + " To " + ToDate.ToShortDateString());

            // These carry over between dictionary entries. Each entry overwrites them only in the
            // branches it enters.
            string syncTableName = "";
            string otherDbIdColumn = "";
            int otherDbBranchId = 0;
            int ownDbId = 0;
            int filterBranchId = 0;
            int filterTerminalNo = 0;
            foreach (var item in DbTableDictionary)
            {
                SqlQueryBatch queryBatch = new SqlQueryBatch();
                queryBatch.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(item.Key, 9999, 9999);


                if (item.Key.Status == ConnectionStatus.Online)
                {
                    // A Branch entry uses the branch queue only when this install has no terminal
                    // number. On a terminal install every entry, including a Branch, uses
                    // terminalsync keyed by this install's terminal number. otherDbBranchId is
                    // used only in the log line.
                    if (item.Key is Branch && UserSettings.Instance.TerminalNumber == 0)
                    {
                        SyncLogger.Instance.Write("[M SYNC] Manual Sync Branch: " + item.Key.Wid);
                        syncTableName = "sync";
                        otherDbIdColumn = "branchid";
                        otherDbBranchId = item.Key.Wid;
                        ownDbId = UserSettings.Instance.BranchId;
                    }
                    else if (item.Key is Terminal || UserSettings.Instance.TerminalNumber != 0)
                    {
                        if (item.Key is Terminal)
                        {
                            otherDbBranchId = item.Key.Wid;
                        }
                        else
                        {
                            otherDbBranchId = UserSettings.Instance.TerminalNumber;
                        }
                        SyncLogger.Instance.Write("[M SYNC] Manual Sync Terminal: " + otherDbBranchId);
                        syncTableName = "terminalsync";
                        otherDbIdColumn = "terminalno";
                        ownDbId = UserSettings.Instance.TerminalNumber;
                    }

                    // In superadmin mode the filters use this install's own branch and terminal,
                    // not the target entry's ids.
                    if (UserSettings.Instance.SuperadminMode)
                    {
                        filterBranchId = UserSettings.Instance.BranchId;
                        filterTerminalNo = UserSettings.Instance.TerminalNumber;
                    }
                    else if (item.Key is Branch)
                    {
                        filterBranchId = item.Key.Wid;
                        filterTerminalNo = 0;
                    }
                    else if (item.Key is Terminal)
                    {
                        Terminal tm = (Terminal)item.Key;
                        filterBranchId = tm.BranchId;
                        filterTerminalNo = tm.Wid;
                    }
                    foreach (var table in item.Value)
                    {
                        SyncLogger.Instance.Write("[M SYNC] Building Manual Sync Query For: " + table.TableName);
                        string manualSyncDateCondition = "";
                        string whereTable = "";
                        string secondaryIdColumn = "";

                        // secondaryIdColumn is the main-table column copied into the queue's wid
                        // column and matched against it in the deletes. It is wid for every table
                        // not listed here.
                        switch (table.TableName)
                        {
                            case "producttransactionsummary":
                            case "posxyzread":
                                secondaryIdColumn = "id";
                                break;
                            case "terminal":
                                secondaryIdColumn = "terminalno";
                                break;
                            case "productbranchinventory":
                                secondaryIdColumn = "productid";
                                break;
                            case "posreceiptsettings":
                                secondaryIdColumn = "terminalno";
                                break;
                            default:
                                secondaryIdColumn = "wid";
                                break;
                        }

                        // A null or empty date source leaves manualSyncDateCondition empty, so the
                        // table is not filtered by date. The upper bound adds 23:59:59 so that
                        // rows from all of ToDate are included.
                        if (table.ManualSyncDateSource != null && !table.ManualSyncDateSource.Equals(""))
                        {
                            manualSyncDateCondition = "MainTable.`" + table.ManualSyncDateSource + "` >= '" + FromDate.ToString("yyyy-MM-dd") + "'\r\n                            AND MainTable.`" + table.ManualSyncDateSource + "` <= '" + ToDate.ToString("yyyy-MM-dd") + " 23:59:59'";
                        }

                        switch (table.DatabaseIdSource)
                        {
                            case DatabaseIdSource.BranchIdColumn:
                                whereTable += "MainTable.`branchid` = " + filterBranchId;
                                break;
                            case DatabaseIdSource.TerminalNoColumn:
                                whereTable += "MainTable.`terminalno` = " + filterTerminalNo + " AND MainTable.`branchid` = " + filterBranchId;
                                break;
                            case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                                whereTable += "(MainTable.`frombranchid` = " + filterBranchId + " OR MainTable.`tobranchid` = " + filterBranchId + ")";
                                break;
                            case DatabaseIdSource.BranchIdAndForBranchColumn:
                                // For this source and the next two, a branch install (terminal
                                // number 0) matches rows it owns or that target it, while a
                                // terminal install matches only the target column.
                                if (UserSettings.Instance.TerminalNumber == 0)
                                {
                                    whereTable += "(MainTable.`branchid` = " + filterBranchId + " OR MainTable.`forbranch` = " + filterBranchId + ")";
                                }
                                else
                                {
                                    whereTable += "MainTable.`forbranch` = " + filterBranchId;
                                }
                                break;
                            case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                                if (UserSettings.Instance.TerminalNumber == 0)
                                {
                                    whereTable += "(MainTable.`branchid` = " + filterBranchId + " OR MainTable.`forbranchid` = " + filterBranchId + ")";
                                }
                                else
                                {
                                    whereTable += "MainTable.`forbranchid` = " + filterBranchId;
                                }
                                break;
                            case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                                if (UserSettings.Instance.TerminalNumber == 0)
                                {
                                    whereTable += "(MainTable.`branchid` = " + filterBranchId + " OR MainTable.`tobranchid` = " + filterBranchId + ")";
                                }
                                else
                                {
                                    whereTable += "MainTable.`tobranchid` = " + filterBranchId;
                                }
                                break;
                            case DatabaseIdSource.Wid:
                                // The bounds are built by string concatenation, not arithmetic.
                                // With filterBranchId 12 the first range is wid > 120000000 and
                                // wid <= 129999999. The second range puts the branch id and the
                                // formatted terminal number in front of eleven zeros or eleven
                                // nines.
                                whereTable += @"((MainTable.`wid` > " + filterBranchId + @"0000000 AND MainTable.`wid` <= " + filterBranchId + @"9999999) OR (MainTable.`wid` > " + filterBranchId + filterTerminalNo.ToString(DataFormat.TerminalNumberStringFormat) + @"00000000000 AND MainTable.`wid` <= " + filterBranchId + filterTerminalNo.ToString(DataFormat.TerminalNumberStringFormat) + @"99999999999))";
                                break;
                            // None adds no id filter, so only the date condition, if any, limits
                            // the rows.
                            case DatabaseIdSource.None:
                                break;
                        }

                        // Clears the queue rows for this table, keyed by this install's id as the
                        // insert below writes them, before re-inserting them. The LEFT JOIN lets the filters below limit the delete
                        // to rows whose source row matches.
                        string deleteTableQuery = @"
                    DELETE SyncTable FROM
                        `" + syncTableName + "` AS SyncTable" +
                        @"
                    LEFT JOIN
                        `" + table.TableName + @"` AS MainTable
                        ON MainTable.`" + secondaryIdColumn + @"` = SyncTable.`wid`
                    WHERE
                        SyncTable.`tablename` = '" + table.TableName + @"'
                            AND SyncTable.`" + otherDbIdColumn + "` = " + ownDbId;

                        // The insert re-queues every matching main-table row under this install's
                        // id. Together with the delete above, this makes the queue hold the rows
                        // that currently match the filters.
                        string insertTableQuery = @"
                    INSERT INTO 
                        `" + syncTableName + @"`
                    (`tablename`, `wid`, `" + otherDbIdColumn + @"`)
                    SELECT '" + table.TableName + @"', `" + secondaryIdColumn + @"`, " + ownDbId +
                                                        @"
                    FROM `" + table.TableName + @"` AS MainTable";


                        // The _posd twins read from the table's _posd copy and store their queue
                        // rows with _posd appended to the tablename, which keeps them apart from
                        // the main table's entries.
                        string deleteTablePOSDQuery = @"
                    DELETE SyncTable FROM
                        `" + syncTableName + "` AS SyncTable" +
                        @"
                    LEFT JOIN
                        `" + table.TableName + @"_posd` AS MainTable
                        ON MainTable.`" + secondaryIdColumn + @"` = SyncTable.`wid`
                    WHERE
                        SyncTable.`tablename` = '" + table.TableName + @"_posd'
                            AND SyncTable.`" + otherDbIdColumn + "` = " + ownDbId;

                        string insertTablePOSDQuery = @"
                    INSERT INTO 
                        `" + syncTableName + @"`
                    (`tablename`, `wid`, `" + otherDbIdColumn + @"`)
                    SELECT '" + table.TableName + @"_posd', `" + secondaryIdColumn + @"`, " + ownDbId +
                                                             @"
                    FROM `" + table.TableName + @"_posd` AS MainTable";

                        // For a terminal, collection heads are chosen by their link through
                        // collectionsales to this branch and terminal's saleshead rows, in place
                        // of whereTable. On a terminal install, the install's own terminal number
                        // is used.
                        if (table.TableName.Equals("collectionhead") && (item.Key is Terminal || UserSettings.Instance.TerminalNumber != 0))
                        {
                            int terminalNo = filterTerminalNo;
                            if (UserSettings.Instance.TerminalNumber != 0)
                            {
                                terminalNo = UserSettings.Instance.TerminalNumber;
                            }

                            string collectionCondition = @"MainTable.`wid` IN 
                            (
                                SELECT
                                    CS.`headid`
                                FROM
                                    `saleshead` AS SH
                                LEFT JOIN
                                    `collectionsales` AS CS
                                        ON SH.`wid` = CS.`saleswid`
                                WHERE
                                    `branchid` = " + filterBranchId + " AND `terminalno` = " + terminalNo + @"
                            )";
                            string collectionPOSDCondition = @"MainTable.`wid` IN 
                            (
                                SELECT
                                    CS.`headid`
                                FROM
                                    `saleshead_posd` AS SH
                                LEFT JOIN
                                    `collectionsales_posd` AS CS
                                        ON SH.`wid` = CS.`saleswid`
                                WHERE
                                    `branchid` = " + filterBranchId + " AND `terminalno` = " + terminalNo + @"
                            )";

                            deleteTableQuery += " AND " + collectionCondition + " AND " + manualSyncDateCondition;
                            insertTableQuery += " WHERE " + collectionCondition + " AND " + manualSyncDateCondition;
                            deleteTablePOSDQuery += " AND " + collectionPOSDCondition + " AND " + manualSyncDateCondition;
                            insertTablePOSDQuery += " WHERE " + collectionPOSDCondition + " AND " + manualSyncDateCondition;
                        }
                        else if (!whereTable.Equals("") || !manualSyncDateCondition.Equals(""))
                        {
                            // The date condition is applied through whereTable. A table with
                            // DatabaseIdSource.None gets the date condition alone.
                            if (!manualSyncDateCondition.Equals(""))
                            {
                                whereTable += (whereTable.Equals("") ? "" : " AND ") + manualSyncDateCondition;
                            }

                            deleteTableQuery += " AND " + whereTable;
                            insertTableQuery += " WHERE " + whereTable;
                            deleteTablePOSDQuery += " AND " + whereTable;
                            insertTablePOSDQuery += " WHERE " + whereTable;
                        }

                        // When neither filter applies, no condition is appended: the delete clears
                        // all queue rows for this table and id, and the insert re-queues every row
                        // of the table. Each delete is added before its insert; in the other order
                        // the delete would also remove the rows just inserted.
                        queryBatch.Add(new SqlQuery(deleteTableQuery));
                        queryBatch.Add(new SqlQuery(insertTableQuery));
                        if (table.HasPosd)
                        {
                            queryBatch.Add(new SqlQuery(deleteTablePOSDQuery));
                            queryBatch.Add(new SqlQuery(insertTablePOSDQuery));
                        }
                    }

                    // Each online database's batch writes its result into the same e.Result, so
                    // with several databases a later write replaces an earlier one. If no database
                    // is online, this handler is never attached and e.Result stays unset.
                    queryBatch.ExecuteComplete += (sender1, e1) =>
                    {
                        e.Result = e1.IsSuccess;
                    };

                    // -- Run Query Batch -- //
                    SyncLogger.Instance.Write("[M SYNC] Running Manual Sync Transaction");
                    // All delete and insert queries for this database run as one transaction.
                    queryBatch.ExecuteTransaction();
                }
            }
        }
    }
}
