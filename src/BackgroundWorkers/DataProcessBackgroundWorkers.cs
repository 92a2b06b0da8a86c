/*
 * Provides background workers that drive and monitor a table-by-table sync between databases, plus
 * two one-off maintenance jobs. The sender and uploader workers plug into
 * BaseDataProcessBackgroundWorker by supplying three things: a per-table DataTask, a table filter,
 * and a GetDbPendingTables map from table name to pending amount. DataStatusBackgroundWorker calls
 * those maps and filters on the role workers it is given, and reports one ObjectState per table
 * through ReportProgress. InventoryToZeroBackgroundWorker runs one SQL batch that writes negating
 * inventory adjustments for the configured branch, dropping that table's triggers first and
 * recreating them afterwards. StopAutoSyncBackgroundWorker asks every sync control to stop its
 * workers, then polls until the stopped count matches the total.
 */
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Helpers;
using AutoSync.Repositories;
using AutoSync.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AutoSync.BackgroundWorkers
{
    /// <summary>
    /// Sends pending sync rows from FromDatabase to a target database, one table per DataTask call.
    /// </summary>
    public class DataSenderBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataSenderBackgroundWorker(DataSender sender,
            Database fromDatabase, ITableNodeFactory tableNodeFactory, bool runIndefinitely, int maximumOperations =0)
            : base(maximumOperations)
        {
            DataSender = sender;
            FromDatabase = fromDatabase;
            TableNodeFactory = tableNodeFactory;
            RunIndefinitely = runIndefinitely;
        }

        public DataSender DataSender { get; set; }
        public Database FromDatabase { get; private set; }
        public ITableNodeFactory TableNodeFactory { get; private set; }

        /// <summary>
        /// Builds a SyncReader over the node for this table as seen from FromDatabase's Wid and
        /// points it at the target database. DataSender then packages and publishes the data, and
        /// its long result is returned unchanged.
        /// </summary>
        public override long DataTask(Database database, Table table)
        {
            var reader = new SyncReader(database, TableNodeFactory.CreateTableNode(table.TableName, FromDatabase.Wid));
            reader.ToDatabase = database;
            return DataSender.CreateAndPublishPackage(reader, database.Wid, table.TableName);
        }

        /// <summary>
        /// Counts, for each table that passes DatabaseTableFilter, the rows in FromDatabase's sync
        /// table that carry this db's Wid and the table's name. Only tables with a non-zero count
        /// go into the result, so an empty dictionary means nothing pending or no table passed the
        /// filter.
        /// </summary>
        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            var statuses = new Dictionary<string, long>();
            var tables = db.Tables.Where(table => DatabaseTableFilter(db, table)).ToList();
            var syncSchema = FromDatabase.SyncSchema;
            foreach (var table in tables)
            {
                // Backslashes are doubled first and single quotes second, so a name like a'b lands
                // in the literal as 'a''b'. A null name is treated as empty.
                var escapedTableName = (table.TableName ?? "").Replace("\\", "\\\\").Replace("'", "''");
                // The inner query stops at 100000 rows, so the count reported for a table never
                // exceeds 100000 even when more rows are pending.
                var query = new QueryBuilder(syncSchema.SyncTableName)
                    .Where(new [] { syncSchema.SyncDbIdColumnName }, new[] { new object[] { db.Wid } })
                    .AndWhere(syncSchema.SyncTableNameColumnName + " = '" + escapedTableName + "'")
                    .Take(100000)
                    .GenerateQuery();
                // Wrapping the capped query as derived table A makes COUNT(*) run over at most
                // those rows rather than the whole sync table.
                var dt =
                    new QueryBuilder("(" + query + ")A")
                    .SelectRaw("COUNT(*)")
                    .Execute();
                // Add throws on a repeated key, so table names must be unique among the filtered
                // tables.
                if (long.Parse(dt.Rows[0][0].ToString()) > 0) statuses.Add(table.TableName, long.Parse(dt.Rows[0][0].ToString()));
            }
            return statuses;
        }

        /// <summary>
        /// A table counts only when IsValid accepts the pair of source Wid and target Wid. The
        /// pending count above and DataStatusBackgroundWorker both rely on this same test.
        /// </summary>
        public override bool DatabaseTableFilter(Database database, Table table)
        {
            return table.IsValid(FromDatabase.Wid, database.Wid);
        }
    }

    /// <summary>
    /// Collects per-table pending amounts from the role workers without doing any sync work itself.
    /// Which roles are queried is fixed by the constructor used: fetcher, uploader, downloader and
    /// patcher in Separate mode, or sender and receiver in Combined mode.
    /// </summary>
    public class DataStatusBackgroundWorker : BaseDataBackgroundWorker
    {
        /// <summary>
        /// One progress payload per table. A role that is not queried in the current mode, or whose
        /// query failed, leaves its field at the default 0.
        /// </summary>
        public class ObjectState
        {
            public Table Table { get; set; }
            public long FetcherRemainingRows { get; set; }
            public long UploaderRemainingSizeInKb { get; set; }
            public long DownloaderRemainingSizeInKb { get; set; }
            public long PatcherRemainingSizeInKb { get; set; }
            public long SenderRemainingRows { get; set; }
            public long ReceiverRemainingSizeInKb { get; set; }
        }

        public Database CurrentDatabase { get; private set; }

        public BaseDataProcessBackgroundWorker DownloaderThread { get; private set; }
        public BaseDataProcessBackgroundWorker FetcherThread { get; private set; }
        public BaseDataProcessBackgroundWorker PatcherThread { get; private set; }
        public BaseDataProcessBackgroundWorker UploaderThread { get; private set; }
        public BaseDataProcessBackgroundWorker SenderThread { get; private set; }
        public BaseDataProcessBackgroundWorker ReceiverThread { get; private set; }
        /// <summary>
        /// Separate mode. Every database maps to its full Tables list, and each role's filter is
        /// applied per table later in OnDoWork.
        /// </summary>
        public DataStatusBackgroundWorker(IEnumerable<Database> databases, BaseDataProcessBackgroundWorker fetcherThread,
            BaseDataProcessBackgroundWorker uploaderThread, BaseDataProcessBackgroundWorker downloaderThread,
            BaseDataProcessBackgroundWorker patcherThread, Database currentDatabase, bool runIndefinitely)
        {
            DatabaseTablesToSync = new Dictionary<Database, IList<Table>>();
            foreach (var db in databases)
            {
                // Dictionary.Add throws if the same Database instance appears twice in databases.
                DatabaseTablesToSync.Add(db, db.Tables);
            }

            DownloaderThread = downloaderThread;
            FetcherThread = fetcherThread;
            PatcherThread = patcherThread;
            UploaderThread = uploaderThread;
            WorkerSupportsCancellation = true;
            RunIndefinitely = runIndefinitely;
            CurrentDatabase = currentDatabase;
            syncMode = ManualSyncMode.Separate;
        }

        /// <summary>
        /// Combined mode: only the sender and receiver roles are queried, and the four
        /// Separate-mode role properties stay null.
        /// </summary>
        public DataStatusBackgroundWorker(IEnumerable<Database> databases, BaseDataProcessBackgroundWorker senderThread,
            BaseDataProcessBackgroundWorker receiverThread, Database currentDatabase, bool runIndefinitely)
        {
            DatabaseTablesToSync = new Dictionary<Database, IList<Table>>();
            foreach (var db in databases)
            {
                DatabaseTablesToSync.Add(db, db.Tables);
            }

            SenderThread = senderThread;
            ReceiverThread = receiverThread;
            WorkerSupportsCancellation = true;
            RunIndefinitely = runIndefinitely;
            CurrentDatabase = currentDatabase;
            syncMode = ManualSyncMode.Combined;
        }

        private ManualSyncMode syncMode;

        /// <summary>
        /// For each database, queries each role's pending map in turn, reporting coarse progress
        /// between roles. It then reports one ObjectState per table along with the overall
        /// percentage. Each role sits in its own try, so one failing role does not stop the others
        /// from being read.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            var errorMessages = new List<string>();

            var tables = DatabaseTablesToSync;
            var syncSchema = CurrentDatabase.SyncSchema;
            var count = 0;
            var progressPercentage = 0;
            var dbCount = tables.Count;
            // Enumerable.Reverse walks the databases in the reverse of the dictionary's
            // enumeration order.
            foreach (var tablesPair in tables.Reverse())
            {
                var isFetcherSuccessful = false;
                var isUploaderSuccessful = false;
                var isDownloaderSuccessful = false;
                var isPatcherSuccessful = false;
                var isSenderSuccessful = false;
                var isReceiverSuccessful = false;

                var database = tablesPair.Key;
                var values = tablesPair.Value;
                var uniqueName = database.GetType().Name + " " + database.Wid;
                Dictionary<string, long> fetcherStatuses = new Dictionary<string, long>();
                Dictionary<string, long> uploaderStatuses = new Dictionary<string, long>();
                Dictionary<string, long> downloaderStatuses = new Dictionary<string, long>();
                Dictionary<string, long> patcherStatuses = new Dictionary<string, long>();
                Dictionary<string, long> senderStatuses = new Dictionary<string, long>();
                Dictionary<string, long> receiverStatuses = new Dictionary<string, long>();

                if (syncMode == ManualSyncMode.Separate)
                {
                    try
                    {
                        fetcherStatuses = FetcherThread.GetDbPendingTables(database);
                        errorMessages.Add("Fetch Status " + uniqueName + " SUCCESS");
                        isFetcherSuccessful = true;
                    }
                    catch (Exception ex1)
                    {
                        fetcherStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Fetch Status " + uniqueName + " FAILED:" + Environment.NewLine + ex1.Message);
                        ExceptionHandler(ex1);
                    }

                    // Integer division keeps these step values close together. With dbCount 4 and
                    // count 1, the steps give 501/20, 502/20, 503/20 and 504/20, which are all 25.
                    progressPercentage = (count * 500 + 1) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                    try
                    {
                        uploaderStatuses = UploaderThread.GetDbPendingTables(database);
                        errorMessages.Add("Upload Status " + uniqueName + " SUCCESS");
                        isUploaderSuccessful = true;
                    }
                    catch (Exception ex2)
                    {
                        uploaderStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Upload Status " + uniqueName + " FAILED:" + Environment.NewLine + ex2.Message);
                        ExceptionHandler(ex2);
                    }

                    progressPercentage = (count * 500 + 2) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                    try
                    {
                        downloaderStatuses = DownloaderThread.GetDbPendingTables(database);
                        errorMessages.Add("Download Status " + uniqueName + " SUCCESS");
                        isDownloaderSuccessful = true;
                    }
                    catch (Exception ex3)
                    {
                        downloaderStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Download Status " + uniqueName + " FAILED:" + Environment.NewLine + ex3.Message);
                        ExceptionHandler(ex3);
                    }

                    progressPercentage = (count * 500 + 3) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                    try
                    {
                        patcherStatuses = PatcherThread.GetDbPendingTables(database);
                        errorMessages.Add("Patch Status " + uniqueName + " SUCCESS");
                        isPatcherSuccessful = true;
                    }
                    catch (Exception ex4)
                    {
                        patcherStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Patch Status " + uniqueName + " FAILED:" + Environment.NewLine + ex4.Message);
                        ExceptionHandler(ex4);
                    }

                    progressPercentage = (count * 500 + 4) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                }
                else if (syncMode == ManualSyncMode.Combined)
                {
                    try
                    {
                        senderStatuses = SenderThread.GetDbPendingTables(database);
                        errorMessages.Add("Send Status " + uniqueName + " SUCCESS");
                        isSenderSuccessful = true;
                    }
                    catch (Exception ex1)
                    {
                        senderStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Send Status " + uniqueName + " FAILED:" + Environment.NewLine + ex1.Message);
                        ExceptionHandler(ex1);
                    }

                    progressPercentage = (count * 500 + 1) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                    try
                    {
                        receiverStatuses = ReceiverThread.GetDbPendingTables(database);
                        errorMessages.Add("Receive Status " + uniqueName + " SUCCESS");
                        isReceiverSuccessful = true;
                    }
                    catch (Exception ex2)
                    {
                        receiverStatuses = new Dictionary<string, long>();
                        errorMessages.Add("Receive Status " + uniqueName + " FAILED:" + Environment.NewLine + ex2.Message);
                        ExceptionHandler(ex2);
                    }

                    progressPercentage = (count * 500 + 2) / (dbCount * 5);
                    ReportProgress(progressPercentage);
                }

                // A role's amount is used only when three things hold: its query succeeded, the
                // table name appears in its map, and the role's own filter accepts the table.
                // Otherwise the field is set to, or left at, 0.
                for (var i = 0; i < values.Count; i++)
                {
                    Table table = values[i];
                    DataStatusBackgroundWorker.ObjectState state = new DataStatusBackgroundWorker.ObjectState
                    {
                        Table = table,
                    };

                    if (isFetcherSuccessful)
                    {
                        if (fetcherStatuses.ContainsKey(table.TableName) && FetcherThread.DatabaseTableFilter(database, table))
                        {
                            state.FetcherRemainingRows = fetcherStatuses[table.TableName];
                        }
                        else
                        {
                            state.FetcherRemainingRows = 0;
                        }
                    }
                    if (isUploaderSuccessful)
                    {
                        if (uploaderStatuses.ContainsKey(table.TableName) && UploaderThread.DatabaseTableFilter(database, table))
                        {
                            state.UploaderRemainingSizeInKb = uploaderStatuses[table.TableName];
                        }
                        else
                        {
                            state.UploaderRemainingSizeInKb = 0;
                        }
                    }
                    if (isDownloaderSuccessful)
                    {
                        if (downloaderStatuses.ContainsKey(table.TableName) && DownloaderThread.DatabaseTableFilter(database, table))
                        {
                            state.DownloaderRemainingSizeInKb = downloaderStatuses[table.TableName];
                        }
                        else
                        {
                            state.DownloaderRemainingSizeInKb = 0;
                        }
                    }
                    if (isPatcherSuccessful)
                    {
                        if (patcherStatuses.ContainsKey(table.TableName) && PatcherThread.DatabaseTableFilter(database, table))
                        {
                            state.PatcherRemainingSizeInKb = patcherStatuses[table.TableName];
                        }
                        else
                        {
                            state.PatcherRemainingSizeInKb = 0;
                        }
                    }
                    if (isSenderSuccessful)
                    {
                        if (senderStatuses.ContainsKey(table.TableName) && SenderThread.DatabaseTableFilter(database, table))
                        {
                            state.SenderRemainingRows = senderStatuses[table.TableName];
                        }
                        else
                        {
                            state.SenderRemainingRows = 0;
                        }
                    }
                    if (isReceiverSuccessful)
                    {
                        if (receiverStatuses.ContainsKey(table.TableName) && ReceiverThread.DatabaseTableFilter(database, table))
                        {
                            state.ReceiverRemainingSizeInKb = receiverStatuses[table.TableName];
                        }
                        else
                        {
                            state.ReceiverRemainingSizeInKb = 0;
                        }
                    }

                    // Marks the current database as done: with dbCount 4 and count 1, every table
                    // of the second database reports 200/4 = 50.
                    var percentage = ((count + 1) * 100) / dbCount;
                    ReportProgress(percentage, state);

                    // Cancellation is checked after each table's report, so a cancel stops
                    // mid-database and skips the remaining pauses and the base OnDoWork call.
                    if (CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // Pauses 50 ms between databases, and 5 s after the full pass, but only when
                // RunIndefinitely is set.
                if (RunIndefinitely)
                {
                    Thread.Sleep(50);
                }

                count++;
            }

            if (RunIndefinitely)
            {
                Thread.Sleep(5000);
            }

            base.OnDoWork(e);
        }
    }

    /// <summary>
    /// Shares the sender's table filter but delegates both the per-table task and the pending map
    /// to DataUploader, keyed by the target database's Wid.
    /// </summary>
    public class DataUploaderBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataUploaderBackgroundWorker(DataUploader uploader,
            Database fromDatabase, bool runIndefinitely, int maximumOperations =0)
            : base(maximumOperations)
        {
            DataUploader = uploader;
            FromDatabase = fromDatabase;
            RunIndefinitely = runIndefinitely;
        }

        public DataUploader DataUploader { get; private set; }
        public Database FromDatabase { get; private set; }

        public override bool DatabaseTableFilter(Database database, Table table)
        {
            return table.IsValid(FromDatabase.Wid, database.Wid);
        }

        public override long DataTask(Database database, Table table)
        {
            return DataUploader.PublishTo(database.Wid, table.TableName);
        }

        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            return DataUploader.GetDbPendingTables(db.Wid);
        }
    }

    /// <summary>
    /// Zeroes the branch's inventory by inserting one negating adjustment per product, with the
    /// adjustment table's triggers dropped for the run and recreated afterwards. UserId must be set
    /// before RunWorkerAsync, since it is written into each inserted row.
    /// </summary>
    public class InventoryToZeroBackgroundWorker : BackgroundWorker
    {
        public string UserId { private get; set; }

        public InventoryToZeroBackgroundWorker()
        {
            this.DoWork += InventoryToZeroBackgroundWorker_DoWork;
            this.WorkerReportsProgress = true;
        }

        private void InventoryToZeroBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Result stays false on every early return below.
            e.Result = false;

            var showTriggersQuery = new SqlQuery(@"
                SHOW
                    triggers
                WHERE
                    `table` = 'productinventoryadjust'");

            var result = showTriggersQuery.ExecuteReader();

            // With no triggers found, the job stops before any statement changes data.
            if (result.Rows.Count == 0)
            {
                MessageBox.Show("Error: No triggers found. Please contact Welrinex.");
                SyncLogger.Instance.Write("[INV TO ZERO] Reset Inventory Failed: No triggers found.");
                return;
            }

            var dropTriggersQueryBatch = new SqlQueryBatch();
            var createTriggersQueryBatch = new SqlQueryBatch();

            // Each trigger's original create statement is saved and a drop is queued for it before
            // anything runs. If reading any definition fails, the job returns before the main
            // batch starts, so no trigger is dropped without its definition in hand.
            foreach (DataRow row in result.Rows)
            {
                var triggerName = row["Trigger"].ToString();
                // Backticks are doubled so the name stays inside the backtick-quoted identifier.
                var quotedTriggerName = triggerName.Replace("`", "``");

                try
                {
                    createTriggersQueryBatch.Add(new SqlQuery(new SqlQuery("SHOW CREATE TRIGGER `" + quotedTriggerName + "`").ExecuteReader().Rows[0]["SQL Original Statement"].ToString()));

                    dropTriggersQueryBatch.Add(new SqlQuery("DROP TRIGGER IF EXISTS `" + quotedTriggerName + "`"));

                } catch
                {
                    MessageBox.Show("Error occured in getting triggers. Please try again.");
                    SyncLogger.Instance.Write("[INV TO ZERO] Reset Inventory Failed: Error occured in getting triggers.");
                    return;
                }
            }

            var inventoryToZeroQueryBatch = new SqlQueryBatch();
            inventoryToZeroQueryBatch.ConnectionString =
               WelrinexDbHelper.GenerateConnectionString(99999, 99999);
            // @branchId, @userId and @wid are MySQL user variables, which live for one session.
            // The INSERT below reads them, so they hold only while the batch's statements share
            // that session.
            inventoryToZeroQueryBatch.Add(
                new SqlQuery("SET @branchId := " + UserSettings.Instance.BranchId));

            inventoryToZeroQueryBatch.Add(
               new SqlQuery("SET @userId := '" + (UserId ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'"));

            // Inventory is recomputed for the branch before the adjustments are inserted. The
            // recompute that queues the results runs after the table locks are released.
            inventoryToZeroQueryBatch.Add(
                RecomputeInventoryBackgroundWorker.GetRecomputeInventoryQueryBatch(UserSettings.Instance.BranchId));

            // The drops run after the first recompute and before the inserts, so the adjustment
            // rows are written without the triggers in place.
            inventoryToZeroQueryBatch.Add(dropTriggersQueryBatch);

            // Seeds @wid with the branch id followed by seven zeros when LocalDatabaseVersion is
            // below 3, and thirteen zeros otherwise. For example, branch 12 gives 120000000 or
            // 120000000000000.
            if (WelrinexDbHelper.LocalDatabaseVersion < 3)
            {
                inventoryToZeroQueryBatch.Add(new SqlQuery(@"SET @wid = " + UserSettings.Instance.BranchId + "0000000"));
            }
            else
            {
                inventoryToZeroQueryBatch.Add(new SqlQuery(@"SET @wid = " + UserSettings.Instance.BranchId + "0000000000000"));
            }


            // If the branch already has adjustment rows, @wid becomes the wid of the row with the
            // highest id. A SELECT INTO that finds no row leaves the seed above in place.
            inventoryToZeroQueryBatch.Add(new SqlQuery(@"
                SELECT
                    `wid`
                INTO
                    @wid
                FROM
                    `productinventoryadjust`
                WHERE
                    `branchid` = @branchId
                ORDER BY
                    `id` DESC
                LIMIT 1"));

            // READ locks stop other sessions writing the source tables while the rows are read,
            // and productinventoryadjust, the only table written, holds the WRITE lock. While LOCK
            // TABLES is in force, this session can use only the listed tables.
            inventoryToZeroQueryBatch.Add(new SqlQuery(@"
                LOCK TABLES 
                    productbranchinventory READ,
	                purchasereceivehead READ, purchasereceivedetail READ,
	                purchasereturnhead READ, purchasereturndetail READ,
	                productinventoryadjust WRITE,
	                saleshead READ, salesdetail READ,
	                damagehead READ, damagedetail READ,
	                stockdeliveryhead READ, stockdeliverydetail READ"));

            // Writes one row per branch product with non-zero inventory, negating it. An inv of 5
            // gives changedquantity -5 and beforechangedqty 5, and an inv of -3 gives
            // changedquantity 3. @wid is incremented per row, so if the last wid was 1200 the new
            // rows take 1201, 1202 and so on.
            inventoryToZeroQueryBatch.Add(new SqlQuery(@"
                INSERT INTO
                    `productinventoryadjust`
                (`wid`,`productid`,`changedquantity`,`datecreated`,`userid`,`branchid`, `istransfer`,`status`,`memo`,`beforechangedqty`)
                SELECT
                    (@wid := @wid + 1 ), `productid`, `inv` * -1, now(), @userId, @branchId, 1, 1 , 'invtozero', `inv`
                FROM
                    `productbranchinventory`
                WHERE
                    `branchid` = @branchId
                        AND `inv` <> 0;"));

            inventoryToZeroQueryBatch.Add(new SqlQuery(@"UNLOCK TABLES"));

            inventoryToZeroQueryBatch.Add(
                RecomputeInventoryBackgroundWorker.GetRecomputeInventoryQueryBatch(UserSettings.Instance.BranchId, insertToSyncTable: true));

            // The triggers are recreated on the same connection string in their own transaction
            // whether or not the main batch succeeded. e.Result reflects only the main batch, and
            // the trigger outcome is only logged.
            inventoryToZeroQueryBatch.ExecuteComplete += (sender1, e1) =>
            {
                createTriggersQueryBatch.ConnectionString = inventoryToZeroQueryBatch.ConnectionString;
                createTriggersQueryBatch.ExecuteComplete += (sender2, e2) =>
                {
                    e.Result = e1.IsSuccess;

                    if (e2.IsSuccess)
                    {
                        SyncLogger.Instance.Write("[INV TO ZERO] Triggers successfully recreated.");
                    } else
                    {
                        SyncLogger.Instance.Write("[INV TO ZERO] Triggers failed to be recreated.");
                    }
                };
                SyncLogger.Instance.Write("[INV TO ZERO] Recreating triggers.");
                createTriggersQueryBatch.ExecuteTransaction();
            };


            // Forwards the batch's percentage as this worker's progress.
            inventoryToZeroQueryBatch.ProgressReported += (sender1, e1) =>
            {
                ReportProgress(e1.Percentage);
            };

            inventoryToZeroQueryBatch.ExecuteTransaction();
            SyncLogger.Instance.Write("[INV TO ZERO] Reset Inventory End");
        }
    }

    /// <summary>
    /// Stops every file-based sync control's workers and reports the share stopped until all have
    /// stopped.
    /// </summary>
    public class StopAutoSyncBackgroundWorker : BackgroundWorker
    {
        public List<Views.FileBasedSyncControl> FileBasedSyncControlList { private get; set; }

        public StopAutoSyncBackgroundWorker()
        {
            this.DoWork += StopAutoSyncBackgroundWorker_DoWork;
            this.WorkerReportsProgress = true;
        }

        private void StopAutoSyncBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Stop is requested on every control before polling starts, so all controls wind down
            // together.
            FileBasedSyncControlList.ForEach(x => {
                SyncLogger.Instance.Write(x.FileBaseName + " is about to stop.");
                x.StopBackgroundWorkers();
            });

            var totalWorkers = 0;
            FileBasedSyncControlList.ForEach(x => {
                totalWorkers += x.BackgroundWorkers.Count;
            });

            var totalStoppedWorker = 0;
            // Polls once a second. With three controls of four workers each and 9 stopped, it
            // reports 75. With no workers at all it reports 100. The loop ends only when the
            // stopped sum equals the total exactly.
            do
            {
                totalStoppedWorker = 0;
                FileBasedSyncControlList.ForEach(x => {
                    totalStoppedWorker += x.TotalStoppedWorker;
                });
                ReportProgress(totalWorkers == 0 ? 100 : totalStoppedWorker * 100 / totalWorkers);
                Thread.Sleep(1000);
            } while (totalStoppedWorker != totalWorkers);
        }
    }
}
