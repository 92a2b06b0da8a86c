/*
 * Runs a repeating sync pass over a list of Branch and Terminal databases. For each database it
 * reloads the stored connection settings, sets a connection status, and, when the status is
 * Online, pushes each table's pending rows in batches through a SyncRepository method chosen by
 * table name. After each batch it raises a progress event with the Database object as user state.
 * When a pass ends without error or a stop request, the completion handler starts another pass, so
 * the worker cycles until IsWorkerStopped is set. The flag is checked between databases, tables
 * and batches, so a stop takes effect only after the current sync call returns.
 */
using AutoSync.Entities;
using AutoSync.Helpers;
using AutoSync.Repositories;
using BrightIdeasSoftware;
using System.Collections.Generic;
using System.ComponentModel;

namespace AutoSync.BackgroundWorkers
{
    public class SyncBackgroundWorker : BackgroundWorker
    {
        /// <summary>
        /// Cooperative stop flag, read by DoWork at every loop level and by the completion handler.
        /// Setting it to true ends the current pass after the running batch and prevents the next
        /// pass from starting.
        /// </summary>
        public bool IsWorkerStopped { get; set; }
        /// <summary>
        /// Enumerated again on every pass. The Database objects in it are changed in place:
        /// connection settings, Status, and each table's SyncedCount and SyncStatus.
        /// </summary>
        private IEnumerable<Database> _databaseList;
        private TreeListView _treeListView;
        
        /// <summary>
        /// The handlers are attached once here. Because each restarted pass reuses this instance,
        /// the same handlers serve every cycle.
        /// </summary>
        public SyncBackgroundWorker(IEnumerable<Database> databaseList, TreeListView treeListView)
        {
            _treeListView = treeListView;
            _databaseList = databaseList;

            DoWork += SyncBackgroundWorker_DoWork;
            RunWorkerCompleted += SyncBackgroundWorker_RunWorkerCompleted;
            ProgressChanged += SyncBackgroundWorker_ProgressChanged;

            // BackgroundWorker throws InvalidOperationException from ReportProgress unless this is
            // true, and DoWork calls ReportProgress after every batch.
            WorkerReportsProgress = true;
            IsWorkerStopped = false;
        }

        private void SyncBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ;
        }


        private void SyncBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Holds the row count returned by the most recent sync call. Every switch branch
            // assigns it, so no value carries over between batches or tables.
            long syncCount = 0;

            foreach (Database database in _databaseList)
            {
                if (IsWorkerStopped)
                    break;

                SyncRepository syncRepository = new SyncRepository
                {
                    Database = database
                };

                // get database setting
                Database databaseSetting = null;

                #region get database setting
                // For a Database that is neither Branch nor Terminal, databaseSetting stays null.
                // The copy below then throws, which ends the run with e.Error set, so the
                // completion handler logs it and does not restart.
                if (database is Branch)
                    databaseSetting = BranchRepository.GetByWid(database.Wid);
                else if (database is Terminal)
                    databaseSetting = TerminalRepository.GetByWid(database.Wid);
                #endregion

                // The stored settings are copied in before each connection check, so edits to
                // branch or terminal records apply from the next pass onward.
                database.SchemaName = databaseSetting.SchemaName;
                database.IpAddress = databaseSetting.IpAddress;
                database.Port = databaseSetting.Port;
                database.Username = databaseSetting.Username;
                database.Password = databaseSetting.Password;

                // Check connection
                try
                {
                    // The checks run in order and the first failure sets the status: reachability
                    // first, then schema version against the local database, then config validity.
                    // Only a database that passes all three is Online and gets synced.
                    if (!DatabaseRepository.IsOnline(database))
                    {
                        database.Status = ConnectionStatus.Offline;
                    }

                    else if (!DatabaseRepository.IsDatabaseVersionMatch(database, WelrinexDbHelper.LocalDatabase))
                    {
                        database.Status = ConnectionStatus.DbVersionMismatch;
                    }

                    else if (!DatabaseRepository.IsConfigValid(database))
                    {
                        database.Status = ConnectionStatus.InvalidConfig;
                    }

                    else
                    {
                        database.Status = ConnectionStatus.Online;
                    }
                }
                catch
                {
                    // Any exception thrown by the checks is treated as Offline, so one failing
                    // database does not end the pass for the others.
                    database.Status = ConnectionStatus.Offline;
                }

                if (database.Status == ConnectionStatus.Online)
                {
                    foreach (Table table in database.Tables)
                    {
                        if (IsWorkerStopped)
                            break;

                        // Tables with a TotalCount of zero are skipped entirely, so their
                        // SyncStatus keeps whatever value it had before.
                        if (table.TotalCount != 0)
                        {
                            int failCount = 0;
                            table.SyncStatus = TableSyncStatus.Syncing;

                            // failCount++ compares before it increments. Starting from 0, the
                            // checks at 0 through 5 pass and the check at 6 fails, so six batches
                            // in a row that return zero rows end the loop. Any batch that returns
                            // rows resets the counter.
                            while (table.SyncedCount < table.TotalCount && failCount++ <= 5)
                            {
                                if (IsWorkerStopped)
                                    break;

                                // Head tables use SyncDouble, which takes a second table name and
                                // the column that links it to this table. Payment, collection and
                                // user tables have their own methods. An unlisted name syncs
                                // nothing, so it uses up all six attempts, about three seconds of
                                // sleeps, and ends as Skipped.
                                switch (table.TableName)
                                {
                                    case "branch":
                                    case "bankaccount":
                                    case "banktransaction":
                                    case "brand":
                                    case "category":
                                    case "department":
                                    case "customer":
                                    case "member":
                                    case "issuecheck":
                                    case "promoqty":
                                    case "receivecheck":
                                    case "supplier":
                                    case "memberpointtrans":
                                    case "poscashdenomination":
                                    case "pospromotion":
                                    case "priceadjust":
                                    case "productdiscount":
                                    case "productinventoryadjust":
                                    case "posreceiptsettings":
                                    case "posxyzread":
                                    case "productbranchinventory":
                                    case "producttransactionsummary":
                                    case "terminal":
                                    case "approval_log":
                                        syncCount = syncRepository.SyncSingle(table);
                                        break;

                                    case "counterhead":
                                        syncCount = syncRepository.SyncDouble(table, "counterdetail", "headid");
                                        break;

                                    case "damagehead":
                                        syncCount = syncRepository.SyncDouble(table, "damagedetail", "headid");
                                        break;

                                    case "memberratehead":
                                        syncCount = syncRepository.SyncDouble(table, "memberratedetail", "headid");
                                        break;

                                    case "purchasehead":
                                        syncCount = syncRepository.SyncDouble(table, "purchasedetail", "headid");
                                        break;

                                    case "purchasereceivehead":
                                        syncCount = syncRepository.SyncDouble(table, "purchasereceivedetail", "headid");
                                        break;

                                    case "purchasereturnhead":
                                        syncCount = syncRepository.SyncDouble(table, "purchasereturndetail", "headid");
                                        break;

                                    case "requesthead":
                                        syncCount = syncRepository.SyncDouble(table, "requestdetail", "headid");
                                        break;

                                    case "saleshead":
                                        syncCount = syncRepository.SyncDouble(table, "salesdetail", "headid");
                                        break;

                                    case "salesorderhead":
                                        syncCount = syncRepository.SyncDouble(table, "salesorderdetail", "headid");
                                        break;

                                    case "stockdeliveryhead":
                                        syncCount = syncRepository.SyncDouble(table, "stockdeliverydetail", "headid");
                                        break;

                                    case "discounttype":
                                        syncCount = syncRepository.SyncDouble(table, "discounthierarchy", "discountid");
                                        break;

                                    case "otherpayment":
                                        syncCount = syncRepository.SyncDouble(table, "issuecheck", "referenceno");
                                        break;

                                    case "otherreceive":
                                        syncCount = syncRepository.SyncDouble(table, "receivecheck", "referenceno");
                                        break;

                                    case "product":
                                        syncCount = syncRepository.SyncDouble(table, "branchprice", "productid");
                                        break;

                                    case "paymenthead":
                                        syncCount = syncRepository.SyncPayment();
                                        break;

                                    case "collectionhead":
                                        syncCount = syncRepository.SyncCollection(table);
                                        break;
                                    case "user":
                                        syncCount = syncRepository.SyncUser();
                                        break;
                                    default:
                                        syncCount = 0;
                                        break;
                                }

                                // The running total is what the while condition compares with
                                // TotalCount. For example, with TotalCount 250 and batches of 100,
                                // 100 and 50, the loop ends after the third batch.
                                table.SyncedCount += syncCount;
                                // percentProgress is always 0. Receivers get the whole Database as
                                // user state and can read per-table counts and statuses from it.
                                ReportProgress(0, database);
                                // Pauses 500 ms after each batch, including batches that return
                                // zero rows, which spaces out retries against the remote database.
                                System.Threading.Thread.Sleep(500);

                                if (syncCount != 0)
                                    failCount = 0;
                            }

                            // failCount is still 0 only when the last batch synced rows and the
                            // while condition then stopped at SyncedCount >= TotalCount,
                            // short-circuiting before the increment. Ending by exhausted retries
                            // or by a stop request leaves it above 0, so the table is marked
                            // Skipped.
                            if (failCount == 0)
                                table.SyncStatus = TableSyncStatus.Done;
                            else
                                table.SyncStatus = TableSyncStatus.Skipped;

                            // Sends the table's final Done or Skipped status.
                            ReportProgress(0,database);
                        }
                    }
                    // Reported once per Online database after all its tables, then a further 500
                    // ms pause before the next database.
                    ReportProgress(0, database);
                    System.Threading.Thread.Sleep(500);
                }
            }

            // Final pause before the pass ends and the completion handler decides whether to
            // restart.
            System.Threading.Thread.Sleep(500);
        }

        private void SyncBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the worker completes without a stop request or an error it is no longer busy,
            // so RunWorkerAsync can start the next full cycle at once. An error stops it.
            if (e.Error != null)
                SyncLogger.Instance.Write("SyncBackgroundWorker Stopped: " + e.Error.ToString());
            else if (!IsWorkerStopped)
                this.RunWorkerAsync();
            else
                SyncLogger.Instance.Write("SyncBackgroundWorker Stopped");
        }
    }
}
