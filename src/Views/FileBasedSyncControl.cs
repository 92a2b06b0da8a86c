/*
 * Shows each database and its tables in a checkable tree list and runs the background workers that
 * move their data, writing each worker's progress into the rows as text. Start picks one of two
 * pipelines from UserSettings.ManualSyncMode: with Separate it builds fetcher, uploader,
 * downloader and patcher workers, otherwise sender and receiver workers, and disposes the columns
 * and hides the buttons of the other pipeline. In Auto mode every table is synced and workers are
 * restarted on completion, some at once and some after a 300-second timer, until
 * StopBackgroundWorkers clears reRunBackgroundWorker. In Manual mode each button runs one worker
 * over the checked tables inside a modal ProgressForm and then refreshes the status. A status
 * worker polls remaining work, and a " <<" suffix on a cell marks it as owned by a running
 * pipeline worker so the poller leaves it alone. Start creates the workers and timers that the
 * handlers and public methods use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AutoSync.BackgroundWorkers;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Services;
using BrightIdeasSoftware;

namespace AutoSync.Views
{
    /// <summary>
    /// Databases, CurrentDatabase, DatabaseSyncListView and the base Start come from
    /// DatabaseSyncControl; this class adds the file-based pipelines and their status columns.
    /// </summary>
    public class FileBasedSyncControl : DatabaseSyncControl
    {

        /// <summary>
        /// Filled by Start only in Auto mode, and stays empty in Manual mode.
        /// StopBackgroundWorkers, RunBackgroundWorkers and TotalStoppedWorker iterate it; the
        /// status worker is never added.
        /// </summary>
        public List<BackgroundWorker> BackgroundWorkers;
        private DataUploader dataUploader;
        private DataDownloader dataDownloader;
        private DataFetcher dataFetcher;
        private DataPatcher dataPatcher;
        private DataSender dataSender;
        private DataReceiver dataReceiver;
        private DataUploaderBackgroundWorker dataUploaderThread;
        private DataDownloaderBackgroundWorker dataDownloaderThread;
        private DataPatcherBackgroundWorker dataPatcherThread;
        private DataFetcherBackgroundWorker dataFetcherThread;
        private DataSenderBackgroundWorker dataSenderThread;
        private DataReceiverBackgroundWorker dataReceiverThread;
        /// <summary>
        /// One-shot delay before the next fetcher run (Separate) or sender run (otherwise); the
        /// Tick handler stops it before starting the worker.
        /// </summary>
        private Timer _fetchTimer;
        /// <summary>
        /// One-shot delay before the next receiver run, armed by the receiver's completion handler.
        /// </summary>
        private Timer _receiverTimer;
        /// <summary>
        /// Completion handlers reschedule only while this is true; StopBackgroundWorkers clears it
        /// before cancelling, RunBackgroundWorkers sets it again.
        /// </summary>
        private bool reRunBackgroundWorker = true;
        private bool startFlag;

        /// <summary>
        /// Created in InitializeComponent for both pipelines; Start disposes the four or two
        /// columns that belong to the pipeline not in use.
        /// </summary>
        protected OLVColumn NameColumn;
        protected OLVColumn FetcherStatusColumn;
        protected OLVColumn UploaderStatusColumn;
        protected OLVColumn DownloaderStatusColumn;
        protected OLVColumn PatcherStatusColumn;
        protected OLVColumn SenderStatusColumn;
        protected OLVColumn ReceiverStatusColumn;
        private Button fetchButton;
        private Button uploadButton;
        private Button downloadButton;
        private Button patchButton;
        private Button refreshButton;
        private Button sendButton;
        private Button receiveButton;
        /// <summary>
        /// Polls remaining rows and sizes per table for whichever pipeline Start built; its reports
        /// go to dataStatusThread_ProgressChanged.
        /// </summary>
        private DataStatusBackgroundWorker dataStatusThread;

        public string DataDirectory { get; protected set; }

        public string FileServerRoot { get; protected set; }

        public ITableNodeFactory TableNodeFactory { get; protected set; }

        public IDataPropagator DataPropagator { get; protected set; }

        public IWebClient WebClient { get; protected set; }

        public int ClientNetworkId { get; private set; }

        public SyncMode SyncMode { get; private set; }

        /// <summary>
        /// Prefix for every log line written here; InitializeComponent sets it to
        /// "FileBasedSyncControl".
        /// </summary>
        public string FileBaseName { get; set; }

        protected List<DatabaseView> DatabaseViewList { get; set; }

        /// <summary>
        /// Hands DatabaseViewList to the base class as an IList; the setter casts, so any value
        /// other than a List&lt;DatabaseView&gt; or null throws InvalidCastException.
        /// </summary>
        protected override IList ViewObject
        {
            get { return this.DatabaseViewList; }
            set { this.DatabaseViewList = (List<DatabaseView>)value; }
        }

        /// <summary>
        /// Stores the settings and builds one DatabaseView per database, but creates no workers;
        /// Start must be called before any button, timer or stop/run method is used.
        /// </summary>
        public FileBasedSyncControl(IEnumerable<Database> databases, IWebClient webClient, ITableNodeFactory tableNodeFactory, IDataPropagator dataPropagator, SyncMode syncMode, string dataDirectory, string fileServerRoot, Database currentDatabase, int clientNetworkId)
            : base(databases, currentDatabase)
        {
            // Runs first so the columns and buttons exist before the handlers below are wired and
            // before Start disposes or hides any of them.
            this.InitializeComponent();

            this.SyncMode = syncMode;
            this.ParentChanged += this.FileBasedSyncControl_ParentChanged;
            // The control's own VisibleChanged shares the handler with the parent form's, so
            // showing either one can start status polling.
            this.VisibleChanged += this.ParentForm_VisibleChanged;

            this.ClientNetworkId = clientNetworkId;
            this.DataDirectory = dataDirectory;
            this.DataPropagator = dataPropagator;
            this.FileServerRoot = fileServerRoot;
            this.TableNodeFactory = tableNodeFactory;
            this.WebClient = webClient;

            this.DatabaseViewList = new List<DatabaseView>();
            foreach (var database in databases)
            {
                this.DatabaseViewList.Add(new DatabaseView(database));
            }
        }

        /// <summary>
        /// Runs one status pass under a modal progress dialog; if the poller is already running the
        /// click does nothing.
        /// </summary>
        private void refreshButton_Click(object sender, EventArgs e)
        {
            if (!this.dataStatusThread.IsBusy)
            {
                new ProgressForm("Refreshing Status", dataStatusThread, true).ShowDialog();
            }
        }

        /// <summary>
        /// Every action button follows this pattern: skip if the worker is busy, give it the
        /// checked tables filtered by direction, block in ShowDialog until the run ends, then
        /// refresh. Fetch, upload and send use the sendable filter; download, patch and receive use
        /// the receivable filter.
        /// </summary>
        private void fetchButton_Click(object sender, EventArgs e)
        {
            if (!this.dataFetcherThread.IsBusy)
            {
                this.dataFetcherThread.DatabaseTablesToSync = this.FilterCheckedItemsBySendable();
                new ProgressForm("Fetching", dataFetcherThread, true).ShowDialog();
                // Because ShowDialog blocks, this refresh runs only after the worker finished; it
                // is skipped if the status worker is still busy.
                refreshButton.PerformClick();
            }
        }

        private void uploadButton_Click(object sender, EventArgs e)
        {
            if (!this.dataUploaderThread.IsBusy)
            {
                this.dataUploaderThread.DatabaseTablesToSync = this.FilterCheckedItemsBySendable();
                new ProgressForm("Uploading", dataUploaderThread, true).ShowDialog();
                refreshButton.PerformClick();
            }
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            if (!this.dataDownloaderThread.IsBusy)
            {
                this.dataDownloaderThread.DatabaseTablesToSync = this.FilterCheckedItemsByReceivable();
                new ProgressForm("Downloading", dataDownloaderThread, true).ShowDialog();
                refreshButton.PerformClick();
            }
        }

        private void patchButton_Click(object sender, EventArgs e)
        {
            if (!this.dataPatcherThread.IsBusy)
            {
                this.dataPatcherThread.DatabaseTablesToSync = this.FilterCheckedItemsByReceivable();
                new ProgressForm("Patching", dataPatcherThread, true).ShowDialog();
                refreshButton.PerformClick();
            }
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            if (!this.dataSenderThread.IsBusy)
            {
                this.dataSenderThread.DatabaseTablesToSync = this.FilterCheckedItemsBySendable();
                new ProgressForm("Sending", dataSenderThread, true).ShowDialog();
                refreshButton.PerformClick();
            }
        }

        private void receiveButton_Click(object sender, EventArgs e)
        {
            if (!this.dataReceiverThread.IsBusy)
            {
                this.dataReceiverThread.DatabaseTablesToSync = this.FilterCheckedItemsByReceivable();
                new ProgressForm("Receiving", dataReceiverThread, true).ShowDialog();
                refreshButton.PerformClick();
            }
        }

        /// <summary>
        /// Completion handler for the uploader, downloader and patcher in Auto Separate mode:
        /// unless the run was cancelled or stopping was requested, the worker is started again at
        /// once, giving a continuous loop.
        /// </summary>
        private void auto_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            if (e.Cancelled || !reRunBackgroundWorker)
            {
                // Logs the runtime type name of the worker, e.g. ", DataUploaderBackgroundWorker
                // is stopped.".
                SyncLogger.Instance.Write(FileBaseName + String.Format(", {0} is stopped.", sender.GetType().Name));
                return;
            }
            else
            {
                if (reRunBackgroundWorker)
                {
                    worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Shared by the fetcher and the sender: instead of rerunning at once it arms _fetchTimer,
        /// so the next run starts 300 seconds after this one ended. Both log the same fetcher
        /// message.
        /// </summary>
        private void auto_DataFetcherThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled || !reRunBackgroundWorker)
            {
                SyncLogger.Instance.Write(FileBaseName + String.Format(", DataFetcherBackgroundWorker is stopped."));
                return;
            }
            else
            {
                if (reRunBackgroundWorker)
                {
                    this._fetchTimer.Start();
                }
            }
        }

        /// <summary>
        /// Arms the receiver timer after any run that was not cancelled; reRunBackgroundWorker is
        /// not consulted here.
        /// </summary>
        private void auto_DataReceiverThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                this._receiverTimer.Start();
            }
        }

        /// <summary>
        /// The status worker keeps polling only while this control is visible. Once it is hidden
        /// (its tab or form), the loop ends until ParentForm_VisibleChanged starts it again.
        /// </summary>
        private void auto_DataStatusThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!this.Visible)
            {
                return;
            }
            var worker = (BackgroundWorker)sender;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs 300 seconds after a fetcher or sender completion and starts the worker that Start
        /// built for the current ManualSyncMode.
        /// </summary>
        private void _fetchTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per completion; the worker's completion
            // handler re-arms it.
            this._fetchTimer.Stop();

            if (UserSettings.Instance.ManualSyncMode == ManualSyncMode.Separate)
            {
                dataFetcherThread.RunWorkerAsync();
            }
            else
            {
                dataSenderThread.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Same one-shot pattern as the fetch timer, for the receiver.
        /// </summary>
        private void _receiverTimer_Tick(object sender, EventArgs e)
        {
            this._receiverTimer.Stop();
            dataReceiverThread.RunWorkerAsync();
        }

        /// <summary>
        /// Applies one status-poller report to a table row and then recomputes its database row.
        /// Cells whose text contains "&lt;&lt;" are skipped because a pipeline worker is reporting
        /// into them. Row-based columns (fetcher, sender) show counts with N0; size-based columns
        /// go through FormatSize with progress 0, so no percent is shown.
        /// </summary>
        private void dataStatusThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports without a state object carry nothing to display.
            if (e.UserState == null)
            {
                return;
            }

            var objectState = (DataStatusBackgroundWorker.ObjectState)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, objectState.Table);
            // A table not present in any DatabaseView is ignored.
            if (tableView == null)
            {
                return;
            }

            // Example: 2500 remaining rows shows "2,500" (separator per current culture), exactly
            // 100000 shows ">100K", and 0 clears the cell to "".
            if (!tableView.FetcherStatus.Contains("<<"))
            {
                string str = objectState.FetcherRemainingRows.ToString("N0");
                if (objectState.FetcherRemainingRows == 100000)
                {
                    str = ">100K";
                }
                tableView.FetcherStatus = objectState.FetcherRemainingRows == 0L ? "" : str;
                // The numeric remaining size is kept beside the text so the database row can sum
                // it below.
                tableView.FetcherRemainingSize = objectState.FetcherRemainingRows;
            }

            if (!tableView.UploaderStatus.Contains("<<"))
            {
                tableView.UploaderStatus = FormatSize(objectState.UploaderRemainingSizeInKb, 0);
                tableView.UploaderRemainingSize = objectState.UploaderRemainingSizeInKb;
            }

            if (!tableView.DownloaderStatus.Contains("<<"))
            {
                tableView.DownloaderStatus = FormatSize(objectState.DownloaderRemainingSizeInKb, 0);
                tableView.DownloaderRemainingSize = objectState.DownloaderRemainingSizeInKb;
            }

            if (!tableView.PatcherStatus.Contains("<<"))
            {
                tableView.PatcherStatus = FormatSize(objectState.PatcherRemainingSizeInKb, 0);
                tableView.PatcherRemainingSize = objectState.PatcherRemainingSizeInKb;
            }

            if (!tableView.SenderStatus.Contains("<<"))
            {
                string str = objectState.SenderRemainingRows.ToString("N0");
                if (objectState.SenderRemainingRows == 100000)
                {
                    str = ">100K";
                }
                tableView.SenderStatus = objectState.SenderRemainingRows == 0L
                    ? ""
                    : str;
                tableView.SenderRemainingSize = objectState.SenderRemainingRows;
            }

            if (!tableView.ReceiverStatus.Contains("<<"))
            {
                tableView.ReceiverStatus = FormatSize(objectState.ReceiverRemainingSizeInKb, 0);
                tableView.ReceiverRemainingSize = objectState.ReceiverRemainingSizeInKb;
            }

            // Database totals sum the RemainingSize fields of all its TableView children,
            // including tables this report did not touch; FormatSize gets -1 so totals never show
            // a percent.
            var databaseView = tableView.Parent;
            if (!databaseView.FetcherStatus.Contains("<<"))
            {
                // A zero total clears the cell; otherwise it shows the summed row count.
                databaseView.FetcherStatus = databaseView.Sum(x => x.FetcherRemainingSize) == 0
                    ? ""
                    : databaseView.Sum(x => x.FetcherRemainingSize).ToString("N0");
            }
            if (!databaseView.UploaderStatus.Contains("<<"))
            {
                databaseView.UploaderStatus = FormatSize(databaseView.Sum(x => x.UploaderRemainingSize), -1);
            }
            if (!databaseView.DownloaderStatus.Contains("<<"))
            {
                databaseView.DownloaderStatus = FormatSize(databaseView.Sum(x => x.DownloaderRemainingSize), -1);
            }
            if (!databaseView.PatcherStatus.Contains("<<"))
            {
                databaseView.PatcherStatus = FormatSize(databaseView.Sum(x => x.PatcherRemainingSize), -1);
            }
            if (!databaseView.SenderStatus.Contains("<<"))
            {
                databaseView.SenderStatus = databaseView.Sum(x => x.SenderRemainingSize) == 0
                    ? ""
                    : databaseView.Sum(x => x.SenderRemainingSize).ToString("N0");
            }
            if (!databaseView.ReceiverStatus.Contains("<<"))
            {
                databaseView.ReceiverStatus = FormatSize(databaseView.Sum(x => x.ReceiverRemainingSize), -1);
            }
        }

        /// <summary>
        /// Patcher progress for one table: size plus percent done, with " &lt;&lt;" while
        /// InProgress so the status poller skips the cell; a final report with InProgress false
        /// drops the marker and hands the cell back to the poller. TableSize must be nonzero, as
        /// the percent divides by it.
        /// </summary>
        private void autoDataPatcherThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            // Example: TableSize 3,145,728 and TableProgressSize 1,048,576 give
            // 100*1048576/3145728 = 33, so the cell reads "3 MB (33%) <<". At 0% no percent
            // appears, because FormatSize ignores progress 0.
            tableView.PatcherStatus = FormatSize(progress.TableSize, (int)(100 * progress.TableProgressSize / progress.TableSize)) + (progress.InProgress ? " <<" : "");
            // Stores the table's total size, not what is left, so the database sum below adds
            // totals.
            tableView.PatcherRemainingSize = progress.TableSize;

            var databaseView = tableView.Parent;
            databaseView.PatcherStatus = FormatSize(databaseView.Sum(x => x.PatcherRemainingSize), -1) + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Same scheme as the patcher handler, for the downloader columns.
        /// </summary>
        private void autoDataDownloaderThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            tableView.DownloaderStatus = FormatSize(progress.TableSize, (int)(100 * progress.TableProgressSize / progress.TableSize)) + (progress.InProgress ? " <<" : "");
            tableView.DownloaderRemainingSize = progress.TableSize;

            var databaseView = tableView.Parent;
            databaseView.DownloaderStatus = FormatSize(databaseView.Sum(x => x.DownloaderRemainingSize), -1) + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Same scheme as the patcher handler, for the uploader columns.
        /// </summary>
        private void autoUploaderThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            tableView.UploaderStatus = FormatSize(progress.TableSize, (int)(100 * progress.TableProgressSize / progress.TableSize)) + (progress.InProgress ? " <<" : "");
            tableView.UploaderRemainingSize = progress.TableSize;

            var databaseView = tableView.Parent;
            databaseView.UploaderStatus = FormatSize(databaseView.Sum(x => x.UploaderRemainingSize), -1) + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Fetcher progress in rows rather than bytes; the percent is capped at 100 by Math.Min,
        /// which the size handlers leave to FormatSize.
        /// </summary>
        private void autoDataFetcherThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            // Example: TableSize 200 and TableProgressSize 250 give min(125, 100), so the cell
            // reads "200 (100%) <<".
            tableView.FetcherStatus = progress.TableSize.ToString("N0") + " (" + Math.Min((int)(100 * progress.TableProgressSize / progress.TableSize), 100) + "%)" + (progress.InProgress ? " <<" : "");
            tableView.FetcherRemainingSize = progress.TableSize;

            var db = tableView.Parent;
            // The database cell shows the row sum with no percent and no zero check, so a zero sum
            // shows "0" here.
            db.FetcherStatus = db.Sum(x => x.FetcherRemainingSize).ToString("N0") + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Same row-count scheme as the fetcher handler, for the sender columns.
        /// </summary>
        private void autoSenderThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            tableView.SenderStatus = progress.TableSize.ToString("N0") + " (" + Math.Min((int)(100 * progress.TableProgressSize / progress.TableSize), 100) + "%)" + (progress.InProgress ? " <<" : "");
            tableView.SenderRemainingSize = progress.TableSize;

            var db = tableView.Parent;
            db.SenderStatus = db.Sum(x => x.SenderRemainingSize).ToString("N0") + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Same size scheme as the patcher handler, for the receiver columns.
        /// </summary>
        private void autoReceiverThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var progress = (BaseDataProcessBackgroundWorker.Progress)e.UserState;
            var tableView = this.findTableView(this.DatabaseViewList, progress.Table);
            if (tableView == null)
            {
                return;
            }

            tableView.ReceiverStatus = FormatSize(progress.TableSize, (int)(100 * progress.TableProgressSize / progress.TableSize)) + (progress.InProgress ? " <<" : "");
            tableView.ReceiverRemainingSize = progress.TableSize;

            var databaseView = tableView.Parent;
            databaseView.ReceiverStatus = FormatSize(databaseView.Sum(x => x.ReceiverRemainingSize), -1) + (progress.InProgress ? " <<" : "");
        }

        /// <summary>
        /// Hooks the parent form's VisibleChanged so showing the form also starts polling. Each
        /// reparenting onto a form adds another subscription; the IsBusy check in the handler keeps
        /// extra calls from starting a second run.
        /// </summary>
        private void FileBasedSyncControl_ParentChanged(object sender, EventArgs e)
        {
            if (this.ParentForm != null)
            {
                this.ParentForm.VisibleChanged += this.ParentForm_VisibleChanged;
            }
        }

        /// <summary>
        /// Starts status polling in Auto mode on any visibility change, hide included;
        /// auto_DataStatusThread_RunWorkerCompleted then ends the loop while the control is hidden.
        /// </summary>
        private void ParentForm_VisibleChanged(object sender, EventArgs e)
        {
            if (this.SyncMode == SyncMode.Manual)
            {
                return;
            }

            // RunWorkerAsync on a busy BackgroundWorker throws InvalidOperationException, so a
            // running poller is left alone.
            if (!this.dataStatusThread.IsBusy)
            {
                this.dataStatusThread.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Single-view convenience that wraps the view in an array and uses the search below.
        /// </summary>
        private TableView findTableView(DatabaseView branchView, Table table)
        {
            return this.findTableView(new[] { branchView }, table);
        }

        /// <summary>
        /// Linear search over every database and its tables, comparing tables with ==; returns the
        /// first match or null if the table is in no view.
        /// </summary>
        private TableView findTableView(IEnumerable<DatabaseView> branchViews, Table table)
        {
            foreach (var branchView in branchViews)
            {
                foreach (var child in branchView)
                {
                    if (table == child.Table)
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Formats a byte count in binary units with truncating integer division, followed by a
        /// percent. Thresholds: 1024 B, 1 MiB, 1 GiB and 1 TiB. Examples: 1536 gives "1 kB ",
        /// 5,000,000 gives "4 MB ", 0 bytes with progress 0 gives "". Negative values land in the
        /// byte branch, e.g. "-5 B ".
        /// </summary>
        protected static string FormatSize(long bytes, int progress)
        {
            var str = "";
            if (bytes != 0L)
            {
                if (bytes < 0x400L)
                {
                    str += bytes.ToString("N0") + " B ";
                }
                else if (bytes < 0x100000L)
                {
                    str = str + (bytes / 0x400L).ToString("N0") + " kB ";
                }
                else if (bytes < 0x40000000L)
                {
                    str = str + (bytes / 0x100000L).ToString("N0") + " MB ";
                }
                else if (bytes < 0x10000000000L)
                {
                    str = str + (bytes / 0x40000000L).ToString("N0") + " GB ";
                }
                else
                {
                    str = str + (bytes / 0x10000000000L).ToString("N0") + " TB ";
                }
            }
            // Progress 0 adds nothing; a negative value (the -1 used for database totals) also
            // adds nothing; values above 100 are shown as 100%.
            if (progress != 0)
            {
                str += ((progress < 0) ? "" : ("(" + Math.Min(progress, 100) + "%)"));
            }
            return str;
        }

        /// <summary>
        /// Returns a new dictionary of checked tables per database, omitting databases with none
        /// checked. The lists are fresh, so the filters below can remove items without affecting
        /// the views. The control is disabled during the walk and enabled again at the end.
        /// </summary>
        public Dictionary<Database, IList<Table>> GetCheckedTables()
        {
            this.Enabled = false;

            var tablesToReSync = new Dictionary<Database, IList<Table>>();
            foreach (var d in this.DatabaseViewList)
            {
                var tableList = new List<Table>();
                d.Where(x => x.IsChecked).ToList()
                    .ForEach(x => tableList.Add(x.Table));

                if (tableList.Count != 0)
                {
                    tablesToReSync.Add(d.Database, tableList);
                }
            }

            this.Enabled = true;
            return tablesToReSync;
        }

        /// <summary>
        /// Keeps only the checked tables whose IsValid accepts the current database's Wid first and
        /// the target database's Wid second. A database whose tables are all removed stays in the
        /// dictionary with an empty list.
        /// </summary>
        public Dictionary<Database, IList<Table>> FilterCheckedItemsBySendable()
        {
            var tableToSend = this.GetCheckedTables();
            foreach (var kvp in tableToSend)
            {
                var branch = kvp.Key;
                var tableList = kvp.Value;

                // The index advances only when a table is kept, because Remove shifts later items
                // down into slot i; advancing after a removal would skip the next table.
                for (int i = 0; i < tableList.Count; )
                {
                    var table = tableList[i];
                    if (table.IsValid(CurrentDatabase.Wid, branch.Wid))
                    {
                        i++;
                        continue;
                    }
                    tableList.Remove(table);
                }
            }

            return tableToSend;
        }

        /// <summary>
        /// Mirror of the sendable filter with the Wid arguments swapped: the other database first,
        /// the current one second.
        /// </summary>
        public Dictionary<Database, IList<Table>> FilterCheckedItemsByReceivable()
        {
            var tableToReceive = this.GetCheckedTables();
            foreach (var kvp in tableToReceive)
            {
                var branch = kvp.Key;
                var tableList = kvp.Value;

                for (int i = 0; i < tableList.Count; )
                {
                    var table = tableList[i];
                    if (table.IsValid(branch.Wid, CurrentDatabase.Wid))
                    {
                        i++;
                        continue;
                    }
                    tableList.Remove(table);
                }
            }

            return tableToReceive;
        }

        /// <summary>
        /// Manual resync uses the same tables the send direction would accept.
        /// </summary>
        public override Dictionary<Database, IList<Table>> GetTablesToManualReSync()
        {
            return this.FilterCheckedItemsBySendable();
        }

        /// <summary>
        /// Stops a worker or, if it is idle, the timer that would restart it. Fetcher and sender
        /// share _fetchTimer; the receiver has _receiverTimer; the others have no timer and are
        /// just logged as not running.
        /// </summary>
        void stopBackgroundWorkerIfRunning(BackgroundWorker backgroundWorker)
        {
            Timer timer = null;
            if (backgroundWorker is DataFetcherBackgroundWorker || backgroundWorker is DataSenderBackgroundWorker)
            {
                timer = _fetchTimer;
            }
            else if (backgroundWorker is DataReceiverBackgroundWorker)
            {
                timer = _receiverTimer;
            }

            if (backgroundWorker.IsBusy)
            {
                // CancelAsync throws InvalidOperationException unless WorkerSupportsCancellation
                // is true, which Start sets for every worker it adds to BackgroundWorkers.
                backgroundWorker.CancelAsync();
            }
            else
            {
                if (timer != null)
                {
                    if (timer.Enabled)
                    {
                        timer.Stop();
                        SyncLogger.Instance.Write(FileBaseName + String.Format(" {0}'s Timer is stopped.", backgroundWorker.GetType().Name));
                        return;
                    }
                }
                SyncLogger.Instance.Write(FileBaseName + String.Format(", {0} is not running.", backgroundWorker.GetType().Name));
            }
        }

        /// <summary>
        /// Selects tables across all databases by exact, case-sensitive TableName match, ignoring
        /// check state; databases without a match are omitted.
        /// </summary>
        public override Dictionary<Database, IList<Table>> GetSpecificTableToReSync(string tableName)
        {
            this.Enabled = false;

            var tablesToReSync = new Dictionary<Database, IList<Table>>();
            foreach (var d in this.DatabaseViewList)
            {
                var tableList = new List<Table>();
                d.Where(x => x.Table.TableName == tableName).ToList().ForEach(x => tableList.Add(x.Table));

                if (tableList.Count != 0)
                {
                    tablesToReSync.Add(d.Database, tableList);
                }
            }

            this.Enabled = true;
            return tablesToReSync;
        }

        public void StopBackgroundWorkers()
        {
            // Cleared before cancelling so the completion handlers that the cancellations trigger
            // do not reschedule the workers.
            this.reRunBackgroundWorker = false;
            this.BackgroundWorkers.ForEach(x => { stopBackgroundWorkerIfRunning(x); });
        }

        /// <summary>
        /// Counts workers that are neither running nor waiting on a cancellation request. Example:
        /// four workers with one still cancelling give 3; the count equals BackgroundWorkers.Count
        /// once all have stopped. A worker idle while its timer is armed also counts as stopped.
        /// </summary>
        public int TotalStoppedWorker
        {
            get
            {
                int stoppedWorker = 0;
                this.BackgroundWorkers.ForEach(backgroundWorker =>
                {
                    if (!backgroundWorker.IsBusy && !backgroundWorker.CancellationPending)
                    {
                        stoppedWorker++;
                    }
                });
                return stoppedWorker;
            }
        }

        /// <summary>
        /// Sets the rerun flag, then starts each worker in list order; a worker still busy makes
        /// RunWorkerAsync throw InvalidOperationException.
        /// </summary>
        public void RunBackgroundWorkers()
        {
            this.reRunBackgroundWorker = true;
            this.BackgroundWorkers.ForEach(x =>
                {
                    x.RunWorkerAsync();
                });
        }

        /// <summary>
        /// Builds the timers, the pipeline chosen by ManualSyncMode and its workers, and in Auto
        /// mode starts them. base.Start runs first.
        /// </summary>
        public override void Start()
        {
            base.Start();

            this.BackgroundWorkers = new List<BackgroundWorker>();

            this._fetchTimer = new Timer();
            this._fetchTimer.Enabled = false;
            // 300 * 1000 ms is a 300-second pause between a completion and the next run.
            this._fetchTimer.Interval = 300 * 1000;
            this._fetchTimer.Tick += this._fetchTimer_Tick;

            this._receiverTimer = new Timer();
            this._receiverTimer.Enabled = false;
            this._receiverTimer.Interval = 300 * 1000;
            this._receiverTimer.Tick += this._receiverTimer_Tick;

            // Passed to each worker's constructor together with a flag that is true outside Manual
            // mode.
            var repeatAfter = this.SyncMode == SyncMode.Manual ? 0 : 10;
            // Separate pipeline: the uploader reads from the fetcher and the patcher from the
            // downloader, so those two are created first.
            if (UserSettings.Instance.ManualSyncMode == ManualSyncMode.Separate)
            {
                this.dataFetcher = new DataFetcher(this.DataDirectory);
                this.dataUploader = new DataUploader(this.dataFetcher, this.WebClient, this.FileServerRoot, this.ClientNetworkId, this.CurrentDatabase.Wid);
                this.dataDownloader = new DataDownloader(this.DataDirectory, this.WebClient, this.FileServerRoot, this.ClientNetworkId, this.CurrentDatabase.Wid);
                this.dataPatcher = new DataPatcher(this.dataDownloader, this.DataPropagator);

                this.dataFetcherThread = new DataFetcherBackgroundWorker(this.dataFetcher, this.CurrentDatabase, this.TableNodeFactory, this.SyncMode != SyncMode.Manual, repeatAfter);
                this.dataUploaderThread = new DataUploaderBackgroundWorker(this.dataUploader, this.CurrentDatabase, this.SyncMode != SyncMode.Manual, repeatAfter);
                this.dataDownloaderThread = new DataDownloaderBackgroundWorker(this.dataDownloader, this.CurrentDatabase, this.SyncMode != SyncMode.Manual, repeatAfter);
                this.dataPatcherThread = new DataPatcherBackgroundWorker(this.dataPatcher, this.CurrentDatabase, this.TableNodeFactory, this.SyncMode != SyncMode.Manual, repeatAfter);
                // The status worker is given the four pipeline workers along with the databases.
                this.dataStatusThread = new DataStatusBackgroundWorker(Databases, dataFetcherThread, dataUploaderThread, dataDownloaderThread, dataPatcherThread, CurrentDatabase, SyncMode != SyncMode.Manual);

                // Removes the sender and receiver columns and hides their buttons, as this
                // pipeline has none.
                this.SenderStatusColumn.Dispose();
                this.ReceiverStatusColumn.Dispose();

                this.sendButton.Visible = false;
                this.receiveButton.Visible = false;

                this.dataStatusThread.ProgressChanged += this.dataStatusThread_ProgressChanged;
                switch (this.SyncMode)
                {
                    case SyncMode.Manual:
                        break;
                    case SyncMode.Auto:
                        {
                            // The list view is resized to the control's full size in Auto mode.
                            this.DatabaseSyncListView.Size = this.Size;
                            // One dictionary holding every table of every database is shared by
                            // all four workers.
                            var databaseTablesToSync = new Dictionary<Database, IList<Table>>();
                            foreach (var database in this.Databases)
                            {
                                databaseTablesToSync.Add(database, database.Tables);
                            }
                            this.dataFetcherThread.DatabaseTablesToSync = databaseTablesToSync;
                            this.dataUploaderThread.DatabaseTablesToSync = databaseTablesToSync;
                            this.dataDownloaderThread.DatabaseTablesToSync = databaseTablesToSync;
                            this.dataPatcherThread.DatabaseTablesToSync = databaseTablesToSync;

                            this.dataFetcherThread.ProgressChanged += this.autoDataFetcherThread_ProgressChanged;
                            this.dataUploaderThread.ProgressChanged += this.autoUploaderThread_ProgressChanged;
                            this.dataDownloaderThread.ProgressChanged += this.autoDataDownloaderThread_ProgressChanged;
                            this.dataPatcherThread.ProgressChanged += this.autoDataPatcherThread_ProgressChanged;

                            // The fetcher restarts through _fetchTimer; the other three restart
                            // immediately in auto_RunWorkerCompleted.
                            this.dataFetcherThread.RunWorkerCompleted += this.auto_DataFetcherThread_RunWorkerCompleted;
                            this.dataUploaderThread.RunWorkerCompleted += this.auto_RunWorkerCompleted;
                            this.dataDownloaderThread.RunWorkerCompleted += this.auto_RunWorkerCompleted;
                            this.dataPatcherThread.RunWorkerCompleted += this.auto_RunWorkerCompleted;
                            // The status worker loops only while the control is visible, and it is
                            // not added to BackgroundWorkers.
                            this.dataStatusThread.RunWorkerCompleted += this.auto_DataStatusThread_RunWorkerCompleted;

                            // Required so StopBackgroundWorkers can call CancelAsync on these
                            // workers without throwing.
                            this.dataFetcherThread.WorkerSupportsCancellation = true;
                            this.dataUploaderThread.WorkerSupportsCancellation = true;
                            this.dataDownloaderThread.WorkerSupportsCancellation = true;
                            this.dataPatcherThread.WorkerSupportsCancellation = true;

                            this.BackgroundWorkers.Add(dataFetcherThread);
                            this.BackgroundWorkers.Add(dataUploaderThread);
                            this.BackgroundWorkers.Add(dataDownloaderThread);
                            this.BackgroundWorkers.Add(dataPatcherThread);

                            this.RunBackgroundWorkers();
                        }
                        break;
                }
            }
            else
            {
                // Sender/receiver pipeline, used for any ManualSyncMode other than Separate.
                this.dataSender = new DataSender(this.DataDirectory, this.dataFetcher, this.WebClient, this.FileServerRoot, this.ClientNetworkId, this.CurrentDatabase.Wid);
                this.dataReceiver = new DataReceiver(this.DataDirectory, this.WebClient, this.FileServerRoot, this.ClientNetworkId, this.CurrentDatabase.Wid, this.dataDownloader, this.DataPropagator);

                this.dataSenderThread = new DataSenderBackgroundWorker(this.dataSender, this.CurrentDatabase, this.TableNodeFactory, this.SyncMode != SyncMode.Manual, repeatAfter);
                this.dataReceiverThread = new DataReceiverBackgroundWorker(this.dataReceiver, this.CurrentDatabase, this.TableNodeFactory, this.SyncMode != SyncMode.Manual, repeatAfter);
                // This status worker overload is given only the sender and receiver workers.
                this.dataStatusThread = new DataStatusBackgroundWorker(Databases, dataSenderThread, dataReceiverThread, CurrentDatabase, SyncMode != SyncMode.Manual);

                // Removes the four columns and hides the four buttons of the Separate pipeline.
                this.FetcherStatusColumn.Dispose();
                this.UploaderStatusColumn.Dispose();
                this.DownloaderStatusColumn.Dispose();
                this.PatcherStatusColumn.Dispose();

                this.fetchButton.Visible = false;
                this.uploadButton.Visible = false;
                this.downloadButton.Visible = false;
                this.patchButton.Visible = false;

                this.dataStatusThread.ProgressChanged += this.dataStatusThread_ProgressChanged;
                switch (this.SyncMode)
                {
                    case SyncMode.Auto:
                        this.DatabaseSyncListView.Size = this.Size;

                        Dictionary<Database, IList<Table>> databaseTablesToSync = new Dictionary<Database, IList<Table>>();
                        foreach (var database in Databases)
                        {
                            databaseTablesToSync.Add(database, database.Tables);
                        }
                        dataSenderThread.DatabaseTablesToSync = databaseTablesToSync;
                        dataReceiverThread.DatabaseTablesToSync = databaseTablesToSync;

                        dataSenderThread.ProgressChanged += this.autoSenderThread_ProgressChanged;
                        dataReceiverThread.ProgressChanged += this.autoReceiverThread_ProgressChanged;

                        // The sender reuses the fetcher's completion handler, so it waits on
                        // _fetchTimer, whose Tick starts the sender in this mode.
                        dataSenderThread.RunWorkerCompleted += this.auto_DataFetcherThread_RunWorkerCompleted;
                        // The receiver waits on its own _receiverTimer between runs.
                        dataReceiverThread.RunWorkerCompleted += this.auto_DataReceiverThread_RunWorkerCompleted;

                        this.dataStatusThread.RunWorkerCompleted += this.auto_DataStatusThread_RunWorkerCompleted;

                        this.dataSenderThread.WorkerSupportsCancellation = true;
                        this.dataReceiverThread.WorkerSupportsCancellation = true;

                        this.BackgroundWorkers.Add(dataSenderThread);
                        this.BackgroundWorkers.Add(dataReceiverThread);

                        this.RunBackgroundWorkers();
                        break;

                    case SyncMode.Manual:
                        break;
                }
            }
            startFlag = true;
        }

        /// <summary>
        /// Creates the columns and buttons of both pipelines; Start later disposes or hides those
        /// not needed. Each column's AspectName names the row property it shows, and
        /// CheckedAspectName binds the row checkboxes to IsChecked, which GetCheckedTables reads.
        /// </summary>
        private void InitializeComponent()
        {
            this.NameColumn = new OLVColumn();
            this.FetcherStatusColumn = new OLVColumn();
            this.UploaderStatusColumn = new OLVColumn();
            this.DownloaderStatusColumn = new OLVColumn();
            this.PatcherStatusColumn = new OLVColumn();
            this.SenderStatusColumn = new OLVColumn();
            this.ReceiverStatusColumn = new OLVColumn();
            this.fetchButton = new Button();
            this.uploadButton = new Button();
            this.downloadButton = new Button();
            this.patchButton = new Button();
            this.refreshButton = new Button();
            this.sendButton = new Button();
            this.receiveButton = new Button();
            ((ISupportInitialize)(this.DatabaseSyncListView)).BeginInit();
            this.SuspendLayout();
            // 
            // DatabaseSyncListView
            // 
            this.DatabaseSyncListView.AllColumns.Add(this.NameColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.FetcherStatusColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.UploaderStatusColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.DownloaderStatusColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.PatcherStatusColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.SenderStatusColumn);
            this.DatabaseSyncListView.AllColumns.Add(this.ReceiverStatusColumn);
            this.DatabaseSyncListView.CheckedAspectName = "IsChecked";
            this.DatabaseSyncListView.Columns.AddRange(new ColumnHeader[] {
            this.NameColumn,
            this.FetcherStatusColumn,
            this.UploaderStatusColumn,
            this.DownloaderStatusColumn,
            this.PatcherStatusColumn,
            this.SenderStatusColumn,
            this.ReceiverStatusColumn});
            this.DatabaseSyncListView.Cursor = Cursors.Default;
            this.DatabaseSyncListView.Size = new System.Drawing.Size(536, 373);
            // 
            // NameColumn
            // 
            this.NameColumn.AspectName = "Name";
            this.NameColumn.HeaderCheckBox = true;
            this.NameColumn.IsEditable = false;
            this.NameColumn.Sortable = false;
            this.NameColumn.Text = "Database";
            this.NameColumn.Width = 200;
            // 
            // FetcherStatusColumn
            // 
            this.FetcherStatusColumn.AspectName = "FetcherStatus";
            this.FetcherStatusColumn.IsEditable = false;
            this.FetcherStatusColumn.Sortable = false;
            this.FetcherStatusColumn.Text = "Generate Status";
            this.FetcherStatusColumn.Width = 100;
            // 
            // UploaderStatusColumn
            // 
            this.UploaderStatusColumn.AspectName = "UploaderStatus";
            this.UploaderStatusColumn.IsEditable = false;
            this.UploaderStatusColumn.Sortable = false;
            this.UploaderStatusColumn.Text = "Upload Status";
            this.UploaderStatusColumn.Width = 100;
            // 
            // DownloaderStatusColumn
            // 
            this.DownloaderStatusColumn.AspectName = "DownloaderStatus";
            this.DownloaderStatusColumn.IsEditable = false;
            this.DownloaderStatusColumn.Sortable = false;
            this.DownloaderStatusColumn.Text = "Download Status";
            this.DownloaderStatusColumn.Width = 100;
            // 
            // PatcherStatusColumn
            // 
            this.PatcherStatusColumn.AspectName = "PatcherStatus";
            this.PatcherStatusColumn.IsEditable = false;
            this.PatcherStatusColumn.Sortable = false;
            this.PatcherStatusColumn.Text = "Patch Status";
            this.PatcherStatusColumn.Width = 100;
            // 
            // SenderStatusColumn
            // 
            this.SenderStatusColumn.AspectName = "SenderStatus";
            this.SenderStatusColumn.IsEditable = false;
            this.SenderStatusColumn.Sortable = false;
            this.SenderStatusColumn.Text = "Sender Status";
            this.SenderStatusColumn.Width = 200;
            // 
            // ReceiverStatusColumn
            // 
            this.ReceiverStatusColumn.AspectName = "ReceiverStatus";
            this.ReceiverStatusColumn.IsEditable = false;
            this.ReceiverStatusColumn.Sortable = false;
            this.ReceiverStatusColumn.Text = "Receiver Status";
            this.ReceiverStatusColumn.Width = 200;
            // 
            // fetchButton
            // 
            this.fetchButton.Anchor = AnchorStyles.Bottom;
            this.fetchButton.Location = new System.Drawing.Point(147, 379);
            this.fetchButton.Name = "fetchButton";
            this.fetchButton.Size = new System.Drawing.Size(77, 32);
            this.fetchButton.TabIndex = 31;
            this.fetchButton.Text = "Generate";
            this.fetchButton.UseVisualStyleBackColor = true;
            this.fetchButton.Click += new EventHandler(this.fetchButton_Click);
            // 
            // uploadButton
            // 
            this.uploadButton.Anchor = AnchorStyles.Bottom;
            this.uploadButton.Location = new System.Drawing.Point(230, 379);
            this.uploadButton.Name = "uploadButton";
            this.uploadButton.Size = new System.Drawing.Size(77, 32);
            this.uploadButton.TabIndex = 32;
            this.uploadButton.Text = "Upload";
            this.uploadButton.UseVisualStyleBackColor = true;
            this.uploadButton.Click += new EventHandler(this.uploadButton_Click);
            // 
            // downloadButton
            // 
            this.downloadButton.Anchor = AnchorStyles.Bottom;
            this.downloadButton.Location = new System.Drawing.Point(373, 379);
            this.downloadButton.Name = "downloadButton";
            this.downloadButton.Size = new System.Drawing.Size(77, 32);
            this.downloadButton.TabIndex = 33;
            this.downloadButton.Text = "Download";
            this.downloadButton.UseVisualStyleBackColor = true;
            this.downloadButton.Click += new EventHandler(this.downloadButton_Click);
            // 
            // patchButton
            // 
            this.patchButton.Anchor = AnchorStyles.Bottom;
            this.patchButton.Location = new System.Drawing.Point(456, 379);
            this.patchButton.Name = "patchButton";
            this.patchButton.Size = new System.Drawing.Size(77, 32);
            this.patchButton.TabIndex = 34;
            this.patchButton.Text = "Patch";
            this.patchButton.UseVisualStyleBackColor = true;
            this.patchButton.Click += new EventHandler(this.patchButton_Click);
            // 
            // refreshButton
            // 
            this.refreshButton.Anchor = AnchorStyles.Bottom;
            this.refreshButton.Location = new System.Drawing.Point(3, 379);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new System.Drawing.Size(77, 32);
            this.refreshButton.TabIndex = 35;
            this.refreshButton.Text = "Refresh";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new EventHandler(this.refreshButton_Click);
            // 
            // sendButton
            // 
            this.sendButton.Anchor = AnchorStyles.Bottom;
            this.sendButton.Location = new System.Drawing.Point(181, 379);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size(100, 32);
            this.sendButton.TabIndex = 31;
            this.sendButton.Text = "Send";
            this.sendButton.UseVisualStyleBackColor = true;
            this.sendButton.Click += new EventHandler(this.sendButton_Click);
            // 
            // receiveButton
            // 
            this.receiveButton.Anchor = AnchorStyles.Bottom;
            this.receiveButton.Location = new System.Drawing.Point(373, 379);
            this.receiveButton.Name = "receiveButton";
            this.receiveButton.Size = new System.Drawing.Size(100, 32);
            this.receiveButton.TabIndex = 31;
            this.receiveButton.Text = "Receive";
            this.receiveButton.UseVisualStyleBackColor = true;
            this.receiveButton.Click += new EventHandler(this.receiveButton_Click);
            // 
            // FileBasedSyncControl
            // 
            this.Controls.Add(this.receiveButton);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.patchButton);
            this.Controls.Add(this.downloadButton);
            this.Controls.Add(this.uploadButton);
            this.Controls.Add(this.fetchButton);
            this.Controls.Add(this.refreshButton);
            this.FileBaseName = "FileBasedSyncControl";
            this.Size = new System.Drawing.Size(536, 414);
            this.Controls.SetChildIndex(this.refreshButton, 0);
            this.Controls.SetChildIndex(this.fetchButton, 0);
            this.Controls.SetChildIndex(this.uploadButton, 0);
            this.Controls.SetChildIndex(this.downloadButton, 0);
            this.Controls.SetChildIndex(this.patchButton, 0);
            this.Controls.SetChildIndex(this.sendButton, 0);
            this.Controls.SetChildIndex(this.receiveButton, 0);
            this.Controls.SetChildIndex(this.DatabaseSyncListView, 0);
            ((ISupportInitialize)(this.DatabaseSyncListView)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
