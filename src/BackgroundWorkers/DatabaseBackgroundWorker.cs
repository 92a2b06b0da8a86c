/*
 * Polls each configured database in a loop, refreshing its connection status and its tables'
 * pending counts for display in a TreeListView. DoWork walks the shared Database list on the
 * worker thread. It sets each database's Status and, for online databases, each table's
 * SyncedCount, TotalCount and SyncStatus. After each database it calls ReportProgress, whose
 * handler rebinds the whole list to the tree view. When DoWork ends, RunWorkerCompleted starts it
 * again unless IsWorkerStopped is set, so one RunWorkerAsync call keeps polling until that flag is
 * raised.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;

using AutoSync.Repositories;
using AutoSync.Entities;

using BrightIdeasSoftware;

namespace AutoSync.BackgroundWorkers
{
    public class DatabaseBackgroundWorker : BackgroundWorker
    {
        // -------------------- Field -------------------- //
        private BindingList<Database> _databaseList;
        private TreeListView _treeListView;

        // -------------------- Property -------------------- //
        public bool IsWorkerStopped { get; set; }

        // -------------------- Method -------------------- //
        public DatabaseBackgroundWorker(BindingList<Database> databaseList, TreeListView treeListView)
            : base()
        {
            _treeListView = treeListView;
            _databaseList = databaseList;
            this.DoWork += new DoWorkEventHandler(DatabaseBackgroundWorker_DoWork);
            this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DatabaseBackgroundWorker_RunWorkerCompleted);
            this.ProgressChanged += new ProgressChangedEventHandler(DatabaseBackgroundWorker_ProgressChanged);
            // Must be true, or the ReportProgress call in DoWork throws InvalidOperationException.
            WorkerReportsProgress = true;
        }

        /// <summary>
        /// BackgroundWorker raises this on the context that started it, so the tree view can be
        /// touched here when the worker was started from the UI thread. The reported database is
        /// ignored and the whole list is reloaded.
        /// </summary>
        private void DatabaseBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Report Progress (Update UI)
            _treeListView.SetObjects(_databaseList);
        }

        private void DatabaseBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restarting from the completed handler is what keeps the poll going. IsWorkerStopped
            // is also read inside DoWork, so setting it ends the current pass early and prevents
            // the next one.
            if (!IsWorkerStopped)
            {
                this.RunWorkerAsync();
            }
            else
            {
                SyncLogger.Instance.Write("DatabaseBackgroundWorker Stopped");
            }
        }

        private void DatabaseBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {


            foreach (var database in _databaseList)
            {
                if (IsWorkerStopped)
                {
                    break;
                }
                SyncRepository syncRepository = new SyncRepository();
                // Check Status
                try
                {
                    // The checks run in order and the first failure decides the status:
                    // unreachable gives Offline, then a version mismatch against the local
                    // database, then an invalid config. Any exception from a check also counts as
                    // Offline.
                    if (!DatabaseRepository.IsOnline(database)) // Cannot Connect
                    {
                        database.Status = ConnectionStatus.Offline;
                    }
                    else if (!DatabaseRepository.IsDatabaseVersionMatch(database, Helpers.WelrinexDbHelper.LocalDatabase))  // DB version is not matched
                    {
                        database.Status = ConnectionStatus.DbVersionMismatch;
                    }
                    else if (!DatabaseRepository.IsConfigValid(database))  // Config is not valid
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
                    database.Status = ConnectionStatus.Offline;
                }
                syncRepository.Database = database;

                if (database.Status == ConnectionStatus.Online)
                {
                    // Counts are refreshed only when none of this database's tables is mid-sync,
                    // so a running sync's SyncedCount and status are not reset under it.
                    if (database.Tables.Where(x => x.SyncStatus == TableSyncStatus.Syncing).Count() == 0)
                    {
                        foreach (var table in database.Tables)
                        {
                            if (IsWorkerStopped)
                            {
                                break;
                            }
                            // Check Sync Status

                            // Reset Table SyncedCount To 0
                            table.SyncedCount = 0;

                            // Check Table Total Count
                            table.TotalCount = syncRepository.GetWidCountToSync(table);

                            // If I Have Something To Sync, Show As Pending
                            table.SyncStatus = table.TotalCount == 0 ? TableSyncStatus.Done : TableSyncStatus.Queued;
                        }
                    }
                }

                // The progress value is always 0; the call only triggers the UI refresh. The
                // 1-second pause per database and the 10-second pause after the pass set the
                // polling pace, so a pass over three databases takes at least 13 seconds.
                this.ReportProgress(0, database);
                System.Threading.Thread.Sleep(1000);
            }
            System.Threading.Thread.Sleep(10000);
        }
    }
}
