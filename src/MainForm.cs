/*
 * Hosts a tray-resident window that builds and supervises file-based database sync, and runs
 * maintenance jobs such as backup, inventory reset and recompute, and manual re-sync. RunCheckers
 * checks the MySQL connection and settings and assigns WelrinexDbHelper.LocalDatabaseVersion,
 * which Start then reads. Start creates up to two FileBasedSyncControl instances, one per tab, and
 * records them in fileBasedSyncControlList. Each menu job is gated by a PasswordConfirmationForm
 * and runs through stopSyncingBeforeProcess. In Auto mode, that method stops the sync controls,
 * runs the job's worker in a modal ProgressForm, and then resumes the controls. A 30-second timer
 * logs status, closes for a restart at 01:00 and starts scheduled backups, while FormClosing uses
 * RestartFlag and CloseFlag to decide between really closing and hiding to the tray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using ApplicationUpdater;
using AutoSync.BackgroundWorkers;
using AutoSync.Entities;
using AutoSync.Factories;
using AutoSync.Helpers;
using AutoSync.Repositories;
using AutoSync.Services;
using AutoSync.Views;

namespace AutoSync
{
    public class MainForm : Form
    {
        #region Instance Variables

        /// <summary>
        /// A new instance replaces this on every Auto-mode call of stopSyncingBeforeProcess, so
        /// each stop run gets a fresh worker with exactly one completion handler attached.
        /// </summary>
        private StopAutoSyncBackgroundWorker stopAutoSyncBackgroundWorker;
        /// <summary>
        /// Number of one-second polls _checkMySQLService makes for a mysqld process, so it gives up
        /// after about 20 seconds.
        /// </summary>
        private const int timeoutSqlService = 20;
        /// <summary>
        /// Number of one-second attempts _checkMySQLConnection makes with
        /// DatabaseRepository.IsOnline, so it gives up after about 10 seconds plus the time of the
        /// attempts themselves.
        /// </summary>
        private const int timeoutSqlConnection = 10;

        /// <summary>
        /// Filled by Start with zero, one or two controls and stays null until Start runs.
        /// stopSyncingBeforeProcess hands it to the stop worker and later calls
        /// RunBackgroundWorkers on every entry to resume syncing.
        /// </summary>
        private List<FileBasedSyncControl> fileBasedSyncControlList;
        /// <summary>Minute (yyyyMMddHHmm) in which the timer last started a scheduled backup.</summary>
        private string _lastScheduledBackupMinute;

        /// <summary>
        /// Owns the notify icon, context menu and timer created in InitializeComponent; Dispose
        /// releases them through this container.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private TabControl _syncTabControl;
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenuStrip;
        private ToolStripMenuItem exitToolStripMenuItem;
        private CustomStatusStrip _statusStrip;
        /// <summary>
        /// Enabled with a 30000 ms interval in InitializeComponent, so it ticks on the message loop
        /// whether or not Start has run.
        /// </summary>
        private System.Windows.Forms.Timer _runningTimer;
        private InventoryToZeroBackgroundWorker _inventoryToZeroBackgroundWorker;
        /// <summary>
        /// Shared by the manual Backup menu and the scheduled backups in the timer; its IsBusy flag
        /// is what keeps the two from overlapping.
        /// </summary>
        private BackupBackgroundWorker _backupBackgroundWorker;
        private RecomputeInventoryBackgroundWorker _recomputeInventoryBackgroundWorker;
        /// <summary>
        /// Shared by the Manual Re-Sync menu and the re-sync requested from Sync Settings;
        /// FromDate, ToDate and DbTableDictionary are overwritten before each run.
        /// </summary>
        private ManualResyncBackgroundWorker _manualResyncBackgroundWorker;
        /// <summary>
        /// Removed from the tab control in Start on a terminal install that has terminal sync,
        /// because no branch-to-branch control is built there.
        /// </summary>
        private TabPage _branchToBranchSyncTablePage;
        /// <summary>
        /// Removed in Start when terminal sync is not set up; otherwise its Text is renamed to the
        /// peer type's name.
        /// </summary>
        private TabPage _branchToTerminalSyncTablePage;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem1;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem forceRestartToolStripMenuItem;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem resetInventoryToZeroToolStripMenuItem;
        private ToolStripMenuItem backupDatabaseToolStripMenuItem;
        private ToolStripMenuItem recomputeInventoryToolStripMenuItem;
        private ToolStripMenuItem manualReSyncToolStripMenuItem;
        private ToolStripMenuItem backupSettingsToolStripMenuItem;
        private ToolStripMenuItem passwordSettingsToolStripMenuItem;
        private ToolStripMenuItem syncSettingsToolStripMenuItem;
        private ToolStripMenuItem checkUpdatesToolStripMenuItem;

        #endregion

        #region Public Properties

        /// <summary>
        /// When true, MainForm_FormClosing returns at once and lets the close proceed with no
        /// prompt. It is set by every failed check in RunCheckers, the 01:00 restart, Force
        /// Restart, a Sync Settings re-sync and leaving superadmin mode.
        /// </summary>
        public bool RestartFlag { get; private set; }
        /// <summary>
        /// Set only by the Exit menu items and never cleared, so every later close attempt after
        /// one Exit also asks for the password.
        /// </summary>
        public bool CloseFlag { get; private set; }

        #endregion

        #region Constructors

        public MainForm()
        {
            // Creates the menus, tabs, timer and workers only; no sync control exists until Start
            // is called.
            InitializeComponent();
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Sync controls are created from the current UserSettings and from
        /// WelrinexDbHelper.LocalDatabaseVersion, which RunCheckers assigns, and each one is
        /// started before it is added to its tab.
        /// </summary>
        public void Start()
        {
            //Setup Notifycon Text
            _notifyIcon.Text = Application.ProductName + "-" + UserSettings.Instance.Database + "-" +
                               UserSettings.Instance.BranchId + "-" + UserSettings.Instance.TerminalNumber;
            manualReSyncToolStripMenuItem.Visible = false;
            _notifyIcon.Visible = true;

            // In Manual sync mode the Force Restart item is hidden; in every mode the Manual
            // Re-Sync item is hidden.
            if (UserSettings.Instance.SyncMode == SyncMode.Manual)
            {
                forceRestartToolStripMenuItem.Visible = false;
            }

            // List for sync controls
            fileBasedSyncControlList = new List<FileBasedSyncControl>();

            #region BRANCH SYNC SETTINGS
            // Terminal number 0 means this install is the branch itself, and only then is
            // branch-to-branch sync built. The drop-off root is DataDirectory plus
            // "CN-{network}\B-{branch}\data". For example, "D:\sync" with network 5 and branch 2
            // gives "D:\sync\CN-5\B-2\data".
            if (UserSettings.Instance.TerminalNumber == 0) // Branch to Branch
            {
                // Set root directory of file 'drop-off'
                string rootDir = Path.Combine(UserSettings.Instance.DataDirectory,
                    "CN-" + UserSettings.Instance.ClientNetworkId +"\\B-" +
                    UserSettings.Instance.BranchId + "\\data");

                // Peers are every branch except this one, and except any flagged IsRemote. This is
                // a deferred LINQ query, so each enumeration of it, including the foreach below,
                // re-runs BranchRepository.GetAll and the filters.
                IEnumerable<Database> otherBranches = BranchRepository.GetAll()
                    .Where(x => (x.Wid != UserSettings.Instance.BranchId) && !x.IsRemote)
                    .Cast<Database>();

                // An empty BranchesToSync means syncing with every peer, while a non-empty one
                // narrows the peers to the listed Wids. For example, BranchesToSync {3, 7} with
                // peers 3, 5 and 7 leaves 3 and 7.
                if (UserSettings.Instance.BranchesToSync.Count() != 0)
                {
                    otherBranches = otherBranches.Where(x => UserSettings.Instance.BranchesToSync.Contains(x.Wid));
                }

                // The table set depends on both the local database version and ProductSyncMode;
                // the list built here is used only as a template for the peers.
                IDbTablesFactory branchTablesFactory = new BranchDbTablesFactory(WelrinexDbHelper.LocalDatabaseVersion, UserSettings.Instance.ProductSyncMode);
                IEnumerable<Table> branchDbTableList = branchTablesFactory.CreateDbTables();

                // Each peer receives a DeepCopy of every template table rather than the template
                // instance itself.
                foreach (Database otherBranch in otherBranches)
                {
                    foreach (Table dbTable in branchDbTableList)
                    {
                        otherBranch.Tables.Add(dbTable.DeepCopy());
                    }
                }

                // Create instance for branch sync settings
                IWebClient branchRestClient = new HttpClient(UserSettings.Instance.FileServerHostname,
                    new NetworkCredential(UserSettings.Instance.FileServerUsername,
                    UserSettings.Instance.FileServerPassword));
                ITableNodeFactory branchTableNodeFactory = new BranchTableNodeFactory(WelrinexDbHelper.LocalDatabaseVersion);
                // The propagator is given the local Branch, built with the branch table factory,
                // together with a terminal table factory.
                var branchDataPropagator = new BranchToTerminalDataPropagator(
                    new Branch(UserSettings.Instance.BranchId, branchTablesFactory),
                    new TerminalDbTablesFactory(WelrinexDbHelper.LocalDatabaseVersion, UserSettings.Instance.ProductSyncMode));

                // Create Branch Sync Control
                var branchSyncControl = new FileBasedSyncControl(otherBranches, branchRestClient,
                    branchTableNodeFactory, branchDataPropagator, UserSettings.Instance.SyncMode, rootDir, UserSettings.Instance.FileServerRoot,
                    BranchRepository.GetByWid(UserSettings.Instance.BranchId), UserSettings.Instance.ClientNetworkId);

                branchSyncControl.Location = new Point(0, 0);

                // The control takes the tab page's size and is anchored on all four sides, so it
                // resizes with the page.
                branchSyncControl.Size = _branchToBranchSyncTablePage.Size;
                branchSyncControl.Anchor =
                    (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) |
                     AnchorStyles.Right);
                branchSyncControl.Start();

                branchSyncControl.FileBaseName = "BRANCH SYNC CONTROL";
                // Kept in the list so stopSyncingBeforeProcess can stop it before a maintenance
                // job and restart it afterwards.
                fileBasedSyncControlList.Add(branchSyncControl);

                // Add branch sync control to the tab page
                _branchToBranchSyncTablePage.Controls.Add(branchSyncControl);
            }
            #endregion

            #region TERMINAL SYNC SETTINGS
            // Terminal sync needs a database version of at least 3.0 and a non-empty terminal
            // file-server host. The root has no separator between the branch and terminal parts.
            // For example, branch 2 and terminal 1 give "...\CN-5\B-2T-1\data", and the branch
            // itself gives "B-2T-0".
            if ((WelrinexDbHelper.LocalDatabaseVersion >= 3.0M) && 
                UserSettings.Instance.TerminalFileServerHostname != "")
            {
                // Set root directory of file 'drop-off'
                string rootDir = Path.Combine(UserSettings.Instance.DataDirectory,
                    "CN-" + UserSettings.Instance.ClientNetworkId + "\\B-" +
                    UserSettings.Instance.BranchId + "T-" + UserSettings.Instance.TerminalNumber + "\\data");

                IEnumerable<Database> terminals;

                // Stays null on a terminal install and is passed to FileBasedSyncControl as null
                // in that case.
                IDataPropagator terminalDataPropagator = null;

                IDbTablesFactory terminalTablesFactory = new TerminalDbTablesFactory(WelrinexDbHelper.LocalDatabaseVersion, UserSettings.Instance.ProductSyncMode);

                // Create instance for terminal sync settings
                IWebClient terminalRestClient = new HttpClient(UserSettings.Instance.TerminalFileServerHostname,
                    new NetworkCredential(UserSettings.Instance.TerminalFileServerUsername,
                    UserSettings.Instance.TerminalFileServerPassword));
                ITableNodeFactory terminalTableNodeFactory = new TerminalTableNodeFactory(UserSettings.Instance.BranchId,
                    WelrinexDbHelper.LocalDatabaseVersion);
                
                // On the branch, the peers are all terminals whose Wid is not 0, and the tab is
                // titled "Terminal" from the type name.
                if (UserSettings.Instance.TerminalNumber == 0) // Sync terminals
                {
                    terminals = TerminalRepository.GetAll().Cast<Database>()
                        .Where(x => x.Wid != 0);

                    terminalDataPropagator = new TerminalToBranchDataPropagator(
                        new Terminal(UserSettings.Instance.TerminalNumber, UserSettings.Instance.BranchId, terminalTablesFactory),
                        new BranchDbTablesFactory(WelrinexDbHelper.LocalDatabaseVersion, UserSettings.Instance.ProductSyncMode));

                    _branchToTerminalSyncTablePage.Text = typeof(Terminal).Name;
                }
                else // Sync with branch only
                {
                    // On a terminal, the only peer is a Terminal numbered 0 that carries the
                    // branch's Wid and Name. The lookup is dereferenced directly; RunCheckers
                    // refuses to continue when this branch row is missing.
                    Branch branch = BranchRepository.GetByWid(UserSettings.Instance.BranchId);
                    terminals = new Database[] {new Terminal(0, branch.Wid) { Name = branch.Name } };
                    _branchToTerminalSyncTablePage.Text = typeof (Branch).Name;
                    _syncTabControl.Controls.Remove(_branchToBranchSyncTablePage);
                }

                // Every peer gets its own DeepCopy of each terminal template table, as in the
                // branch section.
                IEnumerable<Table> terminalDbTableList = terminalTablesFactory.CreateDbTables();
                foreach (Database terminal in terminals)
                {
                    foreach (Table dbTable in terminalDbTableList)
                    {
                        terminal.Tables.Add(dbTable.DeepCopy());
                    }
                }
                
                // Count enumerates the peers. A branch with no terminals gets no control, so its
                // Terminal tab stays empty, while a terminal install always has exactly one peer.
                if (terminals.Count() != 0)
                {
                    // Create Terminal Sync Control
                    var terminalSyncControl = new FileBasedSyncControl(terminals, terminalRestClient,
                        terminalTableNodeFactory, terminalDataPropagator, UserSettings.Instance.SyncMode, rootDir, UserSettings.Instance.TerminalFileServerRoot,
                        new Terminal(UserSettings.Instance.TerminalNumber, UserSettings.Instance.BranchId),
                        UserSettings.Instance.ClientNetworkId);

                    terminalSyncControl.Location = new Point(0, 0);

                    terminalSyncControl.Size = _branchToTerminalSyncTablePage.Size;
                    terminalSyncControl.Anchor =
                        (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) |
                         AnchorStyles.Right);
                    terminalSyncControl.Start();

                    terminalSyncControl.FileBaseName = "TERMINAL SYNC CONTROL";
                    fileBasedSyncControlList.Add(terminalSyncControl);

                    // Add sync controls to the tab page
                    _branchToTerminalSyncTablePage.Controls.Add(terminalSyncControl);
                }
            }
            else
            {
                // With no terminal sync, the Terminal tab is dropped, and only the Branch tab
                // remains on a branch install.
                _syncTabControl.Controls.Remove(_branchToTerminalSyncTablePage);
            }
            #endregion

            if (UserSettings.Instance.SuperadminMode)
                this.Text += " : SUPERADMIN MODE";

            // The status strip is started last, after all sync controls exist.
            _statusStrip.Start();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Each failure shows a message,
        /// logs it, sets RestartFlag so FormClosing does not just hide the window, closes the form
        /// and returns false. The connection check comes first because every later check queries
        /// the database, and the version is read before the terminal-version check that uses it.
        /// </summary>
        public bool RunCheckers()
        {
            SyncLogger.Instance.Write("[RunCheckers] Start");
            SyncLogger.Instance.Write("[RunCheckers] Checks if MySQL server is running...");
            if (!_checkMySQLConnection())
            {
                MessageBox.Show("Autosync will now exit. Please check your database configuration and start autosync again.", "Autosync Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SyncLogger.Instance.Write("[RunCheckers] Autosync will now exit. Please check your database configuration and start autosync again.");
                RestartFlag = true;
                Close();
                return false;
            }

            var currentBranchId = UserSettings.Instance.BranchId;
            // A false value means the settings were not loaded from the settings file.
            if (!UserSettings.Instance.GetIsFromFile())
            {
                MessageBox.Show("Settings file is either missing or corrupted. Application is now closing.");
                SyncLogger.Instance.Write("[RunCheckers] Settings file is either missing or corrupted. Application is now closing.");
                RestartFlag = true;
                Close();
                return false;
            }

            if (UserSettings.Instance.ClientNetworkId == 0)
            {
                MessageBox.Show("Client Network Id must not be 0. Application is now closing.");
                SyncLogger.Instance.Write("[RunCheckers] Client Network Id must not be 0. Application is now closing.");
                RestartFlag = true;
                Close();
                return false;
            }

            // This value is used by the checks below, by Start when choosing tables and terminal
            // sync, and by the update check.
            WelrinexDbHelper.LocalDatabaseVersion = DatabaseRepository.GetDatabaseVersion(WelrinexDbHelper.LocalDatabase);

            // The BranchId in the settings must equal the branch id stored in the database.
            if (currentBranchId != BranchRepository.GetDbBranchId())
            {
                MessageBox.Show("BranchId in settings and in config does not match!");
                SyncLogger.Instance.Write("[RunCheckers] BranchId in settings and in config does not match!");
                RestartFlag = true;
                Close();
                return false;
            }

            // Terminal installs need a database version of at least 3.0; for example, version 2.5
            // with TerminalNumber 1 fails here.
            if (UserSettings.Instance.TerminalNumber != 0 && WelrinexDbHelper.LocalDatabaseVersion < 3.0M)
            {
                MessageBox.Show("This database only supports Branch " + ProductName + ". Please check your settings.");
                SyncLogger.Instance.Write("[RunCheckers] This database only supports Branch " + ProductName + ". Please check your settings.");
                RestartFlag = true;
                Close();
                return false;
            }

            // A terminal's number must appear among the terminal numbers stored in the database.
            if (UserSettings.Instance.TerminalNumber != 0 && !TerminalRepository.GetDbTerminalNumbers()
                .Contains(UserSettings.Instance.TerminalNumber))
            {
                MessageBox.Show("TerminalNo in settings and in config does not match!");
                SyncLogger.Instance.Write("[RunCheckers] TerminalNo in settings and in config does not match!");
                RestartFlag = true;
                Close();
                return false;
            }

            // Start reads this row both for the branch sync control and for the terminal-side
            // peer, so a missing row stops the application here.
            if(BranchRepository.GetByWid(UserSettings.Instance.BranchId) == null)
            {
                MessageBox.Show("Local branch table row is missing!");
                SyncLogger.Instance.Write("[RunCheckers] Local branch table row is missing!");
                RestartFlag = true;
                Close();
                return false;
            }

            SyncLogger.Instance.Write("[RunCheckers] End");
            return true;
        }

        #region Utilities
        /// <summary>
        /// Polls for a process named mysqld up to timeoutSqlService times, sleeping one second
        /// between polls on the calling thread. Any exception from the process query counts as not
        /// found for that poll. Returns true at the first hit and false after all polls fail.
        /// </summary>
        private bool _checkMySQLService()
        {
            bool foundProcess = false;
            for(int i = 0; i < timeoutSqlService; i++)
            {
                try
                {
                    if (Process.GetProcessesByName("mysqld").Length != 0)
                    {
                        foundProcess = true;
                    }
                }
                catch (Exception)
                {
                    foundProcess = false;
                }

                if(foundProcess)
                {
                    SyncLogger.Instance.Write("MySQL Service found! " + Application.ProductName + " starts!");
                    // redraw notifyicon
                    _notifyIcon.BalloonTipTitle = "MySQL Service is running.";
                    _notifyIcon.BalloonTipText = Application.ProductName + " starts.";
                    _notifyIcon.ShowBalloonTip(500);
                    return true;
                }

                // The countdown shown is timeoutSqlService minus i, so it reads 20 on the first
                // miss and 1 on the last.
                SyncLogger.Instance.Write("MySQL Service is not running! Delaying " + Application.ProductName + " process by " + (timeoutSqlService - i) + " seconds.");
                // redraw notifyicon
                _notifyIcon.BalloonTipTitle = "MySQL Service is not running.";
                _notifyIcon.BalloonTipText = "Delaying " + Application.ProductName + " process by " + (timeoutSqlService - i) + " seconds.";
                _notifyIcon.ShowBalloonTip(500);
                Thread.Sleep(1000);
            }

            return false;
        }

        /// <summary>
        /// Calls DatabaseRepository.IsOnline up to timeoutSqlConnection times, sleeping one second
        /// on the calling thread after each failure, and shows balloon tips with a countdown from
        /// 10 down to 1. Returns true at the first success.
        /// </summary>
        private bool _checkMySQLConnection()
        {
            for(int i = 0; i < timeoutSqlConnection; i++)
            {
                if (DatabaseRepository.IsOnline())
                {
                    SyncLogger.Instance.Write("MySQL connection to host " + UserSettings.Instance.Server + " PORT " + UserSettings.Instance.Port + " database " + UserSettings.Instance.Database + " successful! " + Application.ProductName + " starts!");
                    _notifyIcon.BalloonTipTitle = "MySQL connection to host successful!";
                    _notifyIcon.BalloonTipText = Application.ProductName + " starts.";
                    _notifyIcon.ShowBalloonTip(500);
                    return true;
                }

                SyncLogger.Instance.Write("MySQL connection failure! Delaying " + Application.ProductName + " process by " + (timeoutSqlConnection - i) + " seconds.");
                _notifyIcon.BalloonTipTitle = "MySQL connection failure!";
                _notifyIcon.BalloonTipText = "Delaying " + Application.ProductName + " process by " + (timeoutSqlConnection - i) + " seconds.";
                _notifyIcon.ShowBalloonTip(500);
                Thread.Sleep(1000);
            }

            return false;
        }
        #endregion

        #endregion

        #region Event Handlers

        /// <summary>
        /// RestartFlag lets the close go through at once. With CloseFlag set, a confirmed password
        /// also lets it through, while a cancelled one falls through to the next step. In
        /// superadmin mode, answering Yes turns the mode off, saves that setting and lets the close
        /// proceed as a restart. In every other case the close is cancelled and the window only
        /// hides to the tray.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if(RestartFlag)
                return;

            if (CloseFlag)
            {
                var form = new PasswordConfirmationForm("Exit", "OK", true);
                if (form.ShowDialog() == DialogResult.OK)
                    return;
            }

            if (UserSettings.Instance.SuperadminMode && MessageBox.Show(
                "You are still in Superadmin Mode. Would you like to leave this mode and restart the application?", 
                "Warning!", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var settings = UserSettings.Instance;
                settings.SuperadminMode = false;
                // Save is given the property name produced from the lambda, so only the
                // SuperadminMode setting is passed.
                settings.Save(BindingHelper.Name(()
                    => settings.SuperadminMode));
                RestartFlag = true;
            }
            else
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// VisibleChanged fires on both show and hide, so the warning appears only when the window
        /// becomes visible.
        /// </summary>
        private void MainForm_VisibleChanged(object sender, EventArgs e)
        {
            // check if superadmin mode is enabled
            if (Visible && UserSettings.Instance.SuperadminMode)
                MessageBox.Show("Running in SUPERADMIN MODE!");
        }

        /// <summary>
        /// Restores the window hidden by FormClosing when the tray icon is double-clicked.
        /// </summary>
        private void _notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Show();
            BringToFront();
            Focus();
        }

        /// <summary>
        /// Handles both the tray Exit item and File &gt; Exit. Setting CloseFlag makes FormClosing
        /// ask for the password instead of hiding.
        /// </summary>
        private void _exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Show();
            CloseFlag = true;
            Close();
        }

        private void backupSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The confirmation form is given UserSettings.BackupKey, as the Backup menu is.
            var confirmationForm = new PasswordConfirmationForm("Backup Settings", "OK", true, UserSettings.Instance.BackupKey);
            if (confirmationForm.ShowDialog() == DialogResult.OK)
            {
                var settingsForm = new BackupSettingsForm();
                settingsForm.ShowDialog();
            }
        }

        private void passwordSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var confirmationForm = new PasswordConfirmationForm("Password Settings", "OK", true);
            if (confirmationForm.ShowDialog() == DialogResult.OK)
            {
                var form = new PasswordSettingsForm();
                form.ShowDialog();
            }
        }

        /// <summary>
        /// If the settings dialog reports DoReSync, the product table of the selected tab's sync
        /// control is re-synced from 2000-01-01 until now. The application then restarts whether or
        /// not a control was found, and the re-sync finishes first because ShowDialog blocks.
        /// </summary>
        private void syncSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var confirmationForm = new PasswordConfirmationForm("Sync Settings", "OK", true);
            if (confirmationForm.ShowDialog() == DialogResult.OK)
            {
                using (var form = new SyncSettingsForm())
                {
                    form.ShowDialog();

                    if (form.DoReSync)
                    {
                        FileBasedSyncControl fileBasedSyncControl = null;
                        // Only the currently selected tab is searched, so the tab the user has
                        // open decides which sync control's tables are re-synced.
                        foreach (var control in _syncTabControl.SelectedTab.Controls)
                        {
                            if (control is FileBasedSyncControl)
                            {
                                fileBasedSyncControl = (FileBasedSyncControl)control;
                                break;
                            }
                        }

                        // A tab without a sync control, such as the Terminal tab of a branch
                        // without terminals, has nothing to re-sync.
                        if (fileBasedSyncControl != null)
                        {
                            var tableDictionary = fileBasedSyncControl.GetSpecificTableToReSync("product");

                            _manualResyncBackgroundWorker.FromDate = new DateTime(2000,1,1);
                            _manualResyncBackgroundWorker.ToDate = DateTime.Now;
                            _manualResyncBackgroundWorker.DbTableDictionary = tableDictionary;
                            new ProgressForm("Manual Re-syncing", _manualResyncBackgroundWorker, false)
                                    .ShowDialog(fileBasedSyncControl.TableNodeFactory);
                        }

                        RestartFlag = true;
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// The conditions short-circuit in order: Yes to the warning, then a confirmed password,
        /// then neither inventory worker busy. If a worker is busy, nothing happens after the
        /// password is entered and no message is shown. The confirming user's id is passed to the
        /// worker.
        /// </summary>
        private void resetInventoryToZeroToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var confirmationForm = new PasswordConfirmationForm("Reset Inventory", "OK", false);
            if (MessageBox.Show("Warning 注意: Please run only this when there're no POS online. Continue? 建议无任何收银台在线时、再使用此功能。是否继续？", "Reset Inventory to Zero", MessageBoxButtons.YesNo) == DialogResult.Yes &&
                confirmationForm.ShowDialog() == DialogResult.OK && !_inventoryToZeroBackgroundWorker.IsBusy && !_recomputeInventoryBackgroundWorker.IsBusy)
            {
                _inventoryToZeroBackgroundWorker.UserId = confirmationForm.UserId;
                stopSyncingBeforeProcess(_inventoryToZeroBackgroundWorker, "[INV TO ZERO] Reset Inventory Start", "Resetting Inventory to Zero");
            }
        }

        /// <summary>
        /// e.Result is read as the bool set by the inventory worker; true shows success and false
        /// shows failure.
        /// </summary>
        private void _inventoryToZeroBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                SyncLogger.Instance.Write("[INV TO ZERO] Reset Inventory Successful!");
                MessageBox.Show("Reset inventory value to zero successful!");
            }
            else
            {
                SyncLogger.Instance.Write("[INV TO ZERO] Reset Inventory Failed!");
                MessageBox.Show("Reset inventory value to zero failed!");
            }
        }

        /// <summary>
        /// Uses the same gating as the inventory reset, but no user id is handed to the recompute
        /// worker.
        /// </summary>
        private void recomputeInventoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var confirmationForm = new PasswordConfirmationForm("Reset Inventory", "OK", false);
            if (MessageBox.Show("Warning 注意: Please run only this when there're no POS online. Continue? 建议无任何收银台在线时、再使用此功能。是否继续？", "Recompute Inventory", MessageBoxButtons.YesNo) == DialogResult.Yes &&
                confirmationForm.ShowDialog() == DialogResult.OK && !_inventoryToZeroBackgroundWorker.IsBusy && !_recomputeInventoryBackgroundWorker.IsBusy)
            {
                stopSyncingBeforeProcess(_recomputeInventoryBackgroundWorker, "[RECOMP INV] Recompute Start", "Recomputing Inventory");
            }
        }

        /// <summary>
        /// In Auto mode, the sync controls are stopped under a modal progress form. When that
        /// finishes, the job's worker is shown in a second modal ProgressForm, and afterwards every
        /// control's RunBackgroundWorkers is called. In Manual mode only the job's progress form is
        /// shown. fileBasedSyncControlList must already be filled by Start.
        /// </summary>
        private void stopSyncingBeforeProcess(BackgroundWorker backgroundWorker, string logMessage, string progressMessage)
        {
            if (UserSettings.Instance.SyncMode == SyncMode.Auto)
            {
                this.stopAutoSyncBackgroundWorker = new StopAutoSyncBackgroundWorker();
                var progressForm = new ProgressForm("Stopping Autosync Process..", this.stopAutoSyncBackgroundWorker, false);
                this.stopAutoSyncBackgroundWorker.FileBasedSyncControlList = this.fileBasedSyncControlList;
                // The handler is attached before ShowDialog, and because the worker is new on each
                // call, handlers never pile up across runs.
                this.stopAutoSyncBackgroundWorker.RunWorkerCompleted += (sender2, e2) =>
                {
                    progressForm.Close();
                    SyncLogger.Instance.Write(logMessage);
                    // This ShowDialog blocks inside the completion handler until the job's
                    // progress form closes, so syncing resumes only after the job.
                    new ProgressForm(progressMessage, backgroundWorker, false).ShowDialog(this);

                    // Restarts each sync control that the stop worker halted.
                    this.fileBasedSyncControlList.ForEach(x => x.RunBackgroundWorkers());
                };

                progressForm.ShowDialog(this);
            }
            else
            {
                SyncLogger.Instance.Write(logMessage);
                new ProgressForm(progressMessage, backgroundWorker, false).ShowDialog();
            }
        }

        /// <summary>
        /// As with the other jobs, e.Result carries the recompute worker's bool outcome.
        /// </summary>
        private void _recomputeInventoryBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                SyncLogger.Instance.Write("[RECOMP INV] Recompute Successful!");
                MessageBox.Show("Recompute inventory successful!");
            }
            else
            {
                SyncLogger.Instance.Write("[RECOMP INV] Recompute Failed!");
                MessageBox.Show("Recompute inventory failed!");
            }
        }

        /// <summary>
        /// The timer interval is 30000 ms, so each clock minute normally gets two ticks. The status
        /// line can be logged twice at :00 and :30, and every minute-based check below but the
        /// backup's can match twice.
        /// </summary>
        private void _runningTimer_Tick(object sender, EventArgs e)
        {
            // All checks in this tick use this one captured time, so they agree on the same hour
            // and minute.
            var now = DateTime.Now;

            // Log running every 30 minutes
            if (now.Minute == 0 || now.Minute == 30)
                SyncLogger.Instance.Write("[STATUS] Running");

            // Restart at 1am everyday
            if (now.ToString("HH:mm").Equals("01:00"))
            {
                // Sets RestartFlag before Close so FormClosing closes instead of hiding to the
                // tray.
                SyncLogger.Instance.Write("[STATUS] Scheduled Restart");
                RestartFlag = true;
                Close();
            }

            // When automatic backup is on with no times set, the in-memory setting defaults to
            // 10:00 and 18:00; it is not saved here.
            if (UserSettings.Instance.AutoBackup && UserSettings.Instance.BackupTime == "")
                UserSettings.Instance.BackupTime = "10:00,18:00";

            // BackupTime is a comma list of "H:mm" entries; for example, "10:00,18:30" yields
            // 10:00 and 18:30. An entry that fails to parse, such as "9" or an empty string,
            // throws inside the try and is skipped. Any exception from starting the backup is also
            // caught and the loop moves to the next entry.
            var times = UserSettings.Instance.BackupTime.Split(',').ToList();
            foreach (string time in times)
            {
                try
                {
                    string[] arr = time.Split(':');
                    int hour = Convert.ToInt32(arr[0]);
                    int min = Convert.ToInt32(arr[1]);

                    // The IsBusy check keeps a tick from starting another backup while one runs;
                    // the minute kept below keeps the second tick of the matching minute from
                    // starting another after it, or while the first waits for sync to stop.
                    if (now.Hour == hour && now.Minute == min &&
                        UserSettings.Instance.AutoBackup && !_backupBackgroundWorker.IsBusy &&
                        _lastScheduledBackupMinute != now.ToString("yyyyMMddHHmm"))
                    {
                        // The minute is stored as a 12-digit year-to-minute string before the
                        // modal dialogs open, so a tick that fires during them sees the same
                        // minute and does nothing.
                        _lastScheduledBackupMinute = now.ToString("yyyyMMddHHmm");
                        // Stays disabled until _backupBackgroundWorker_RunWorkerCompleted enables
                        // it again, so a scheduled backup also blocks the manual menu.
                        backupDatabaseToolStripMenuItem.Enabled = false;
                        stopSyncingBeforeProcess(_backupBackgroundWorker, "[BACKUP] Scheduled Backup Database",
                            "Backing Up Database");
                    }
                }
                catch
                {
                    continue;
                }
            }

        }

        /// <summary>
        /// Backup runs only after Yes to the warning, a password confirmed against BackupKey and an
        /// idle backup worker. CheckLastBackup reaches this handler through PerformClick, so the
        /// same prompts apply there.
        /// </summary>
        private void backupDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var backupMessageBoxResult = MessageBox.Show("Warning 注意: Please run only this when there're no POS online. Continue? 建议无任何收银台在线时、再使用此功能。是否继续？", "Backup", System.Windows.Forms.MessageBoxButtons.YesNo);
            if (backupMessageBoxResult == System.Windows.Forms.DialogResult.Yes)
            {
                var form = new PasswordConfirmationForm("Backup", "OK", true, UserSettings.Instance.BackupKey);
                if (form.ShowDialog() == DialogResult.OK && !_backupBackgroundWorker.IsBusy)
                {
                    this._syncTabControl.Focus();
                    this.stopSyncingBeforeProcess(this._backupBackgroundWorker, "[BACKUP] Manual Backup Database",
                                            "Backing Up Database");
                }
            }
        }

        /// <summary>
        /// Re-enables the menu item that a scheduled backup disables, whatever the outcome.
        /// </summary>
        private void _backupBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            backupDatabaseToolStripMenuItem.Enabled = true;

            if ((bool)e.Result)
            {
                SyncLogger.Instance.Write("[BACKUP] Backup Database Successful!");
                MessageBox.Show("Backup database successful!");
            }
            else
            {
                SyncLogger.Instance.Write("[BACKUP] Backup Database Failed!");
                MessageBox.Show("Backup database failed!");
            }
        }

        /// <summary>
        /// The user's checked tables come from the selected tab's sync control, with a password
        /// confirmed against ManualResyncKey. The date range dialog opens only when at least one
        /// checked table has a non-empty ManualSyncDateSource. If none does, the condition
        /// short-circuits and FromDate and ToDate are read from a DateRangeForm that was never
        /// shown. A busy worker makes the handler do nothing.
        /// </summary>
        private void manualReSyncToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var form = new PasswordConfirmationForm("Manual Re-sync", "OK", true, UserSettings.Instance.ManualResyncKey);
            if (form.ShowDialog() != DialogResult.OK)
                return;
            
            FileBasedSyncControl fileBasedSyncControl = null;
            foreach (var control in _syncTabControl.SelectedTab.Controls)
            {
                if (control is FileBasedSyncControl)
                {
                    fileBasedSyncControl = (FileBasedSyncControl)control;
                    break;
                }
            }

            if (fileBasedSyncControl == null)
                return;

            var tableDictionary = fileBasedSyncControl.GetTablesToManualReSync();

            if (tableDictionary.Count == 0)
            {
                MessageBox.Show("Please check at least one item to manually sync.");
                return;
            }

            var dateRangeForm = new DateRangeForm();

            if (tableDictionary.Count(x => x.Value.Count(y => !y.ManualSyncDateSource.Equals("")) != 0) == 0 ||
                dateRangeForm.ShowDialog() == DialogResult.OK)
                if (!_manualResyncBackgroundWorker.IsBusy)
                {
                    _manualResyncBackgroundWorker.FromDate = dateRangeForm.FromDate;
                    _manualResyncBackgroundWorker.ToDate = dateRangeForm.ToDate;
                    _manualResyncBackgroundWorker.DbTableDictionary = tableDictionary;
                    new ProgressForm("Manual Re-syncing", _manualResyncBackgroundWorker, false)
                         .ShowDialog(fileBasedSyncControl.TableNodeFactory);
                }
        }

        private void _manualResyncBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                SyncLogger.Instance.Write("[M SYNC] Manual Re-sync Successful!");
                MessageBox.Show("Manual Re-sync successful!");
            }
            else
            {
                SyncLogger.Instance.Write("[M SYNC] Manual Sync Failed!");
                MessageBox.Show("Manual Re-sync failed!");
            }
        }

        /// <summary>
        /// A confirmed password sets RestartFlag and closes; this item is hidden in Manual sync
        /// mode.
        /// </summary>
        private void forceRestartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var form = new PasswordConfirmationForm("Restart", "OK", true);
            if (form.ShowDialog() == DialogResult.OK)
            {
                RestartFlag = true;
                Close();
            }
        }

        /// <summary>
        /// With no backup on record, the user is offered one. Otherwise, whole elapsed days are
        /// compared with NotifyLastBackupDays. For example, a backup 3 days and 20 hours old counts
        /// as 3 days, which prompts when the setting is 3. Accepting clicks the Backup menu item,
        /// with its warning and password.
        /// </summary>
        private void CheckLastBackup()
        {
            var lastBackupDate = BackupBackgroundWorker.GetLastBackupDate();
            if (!lastBackupDate.HasValue)
            {
                // if there's no backups yet, the alert accordingly
                var okToBackup = MessageBox.Show(
                    "You currently have no existing backup. \n\r\n\rWould you like to backup now?", "Backup",
                    MessageBoxButtons.YesNo);
                if (okToBackup == DialogResult.Yes)
                    this.backupDatabaseToolStripMenuItem.PerformClick();
                return;
            }

            var timeSinceLastBackup = DateTime.Now - lastBackupDate.Value;
            if (timeSinceLastBackup.Days >= UserSettings.Instance.NotifyLastBackupDays)
            {
                var okToBackup = MessageBox.Show(string.Format("You haven't backed up in {0} days. \n\r\n\rWould you like to backup now?", timeSinceLastBackup.Days), "Backup", MessageBoxButtons.YesNo);
                if (okToBackup == DialogResult.Yes)
                    this.backupDatabaseToolStripMenuItem.PerformClick();
            }
        }

        /// <summary>
        /// Shown fires at the first display of the form, so the backup reminder appears then.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            CheckLastBackup();
        }

        /// <summary>
        /// The update check runs in a BackgroundWorker's DoWork under a modal ProgressForm. Its
        /// message boxes use DefaultDesktopOnly because they are shown from that worker's thread.
        /// Progress reaches 100 only when the user accepts an available update, right before
        /// updater.Start.
        /// </summary>
        private void CheckUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var form = new PasswordConfirmationForm("Check Updates", "OK", true);
            if (form.ShowDialog() == DialogResult.OK)
            {
                var checkBackgroundWorker = new BackgroundWorker();
                checkBackgroundWorker.WorkerReportsProgress = true;
                checkBackgroundWorker.DoWork += (sender1, e1) =>
                {
                    using (var updater = new AppUpdater())
                    {
                        checkBackgroundWorker.ReportProgress(50);
                        updater.ManualUpdate = true;
                        updater.Url = UserSettings.Instance.UpdaterUrl;
                        updater.ClientId = UserSettings.Instance.UpdaterClientId;
                        updater.ClientSecret = UserSettings.Instance.UpdaterClientSecret;
                        // The local database version is passed as a System.Version parsed from the
                        // decimal's text, so 3.0M becomes version 3.0.
                        updater.DbVersion = new Version(WelrinexDbHelper.LocalDatabaseVersion.ToString());
                        if(updater.CheckForUpdates())
                        {
                            if (MessageBox.Show("Updates available. Continue?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
                            {
                                checkBackgroundWorker.ReportProgress(100);
                                updater.Start();
                            }
                        }
                        else
                            MessageBox.Show("No Updates available.", "Confirm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                };

                new ProgressForm(Application.ProductName + " Checking for Updates..", checkBackgroundWorker, false)
                    { StartPosition = FormStartPosition.CenterScreen, Width = 300, Height = 100 }
                    .ShowDialog();

            }
        }

        #endregion

        #region DO NOT MODIFY CODE HERE

        /// <summary>
        /// Releases the container holding the notify icon, context menu and timer before the base
        /// form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds all controls and workers and wires every event handler used above. The timer is
        /// enabled here with a 30000 ms interval, and both tab pages get the 662x256 size that
        /// Start copies onto the sync controls. The tray icon and the menu strip share the same
        /// context menu.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this._syncTabControl = new System.Windows.Forms.TabControl();
            this._branchToBranchSyncTablePage = new System.Windows.Forms.TabPage();
            this._branchToTerminalSyncTablePage = new System.Windows.Forms.TabPage();
            this._notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this._contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._runningTimer = new System.Windows.Forms.Timer(this.components);
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.forceRestartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backupDatabaseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manualReSyncToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetInventoryToZeroToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.recomputeInventoryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.backupSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.syncSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.passwordSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._statusStrip = new AutoSync.Views.CustomStatusStrip();
            this._inventoryToZeroBackgroundWorker = new AutoSync.BackgroundWorkers.InventoryToZeroBackgroundWorker();
            this._backupBackgroundWorker = new AutoSync.BackgroundWorkers.BackupBackgroundWorker();
            this._recomputeInventoryBackgroundWorker = new AutoSync.BackgroundWorkers.RecomputeInventoryBackgroundWorker();
            this._manualResyncBackgroundWorker = new AutoSync.BackgroundWorkers.ManualResyncBackgroundWorker();
            this.checkUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._syncTabControl.SuspendLayout();
            this._contextMenuStrip.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _syncTabControl
            // 
            this._syncTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._syncTabControl.Controls.Add(this._branchToBranchSyncTablePage);
            this._syncTabControl.Controls.Add(this._branchToTerminalSyncTablePage);
            this._syncTabControl.Location = new System.Drawing.Point(1, 27);
            this._syncTabControl.Name = "_syncTabControl";
            this._syncTabControl.SelectedIndex = 0;
            this._syncTabControl.Size = new System.Drawing.Size(670, 282);
            this._syncTabControl.TabIndex = 2;
            // 
            // _branchToBranchSyncTablePage
            // 
            this._branchToBranchSyncTablePage.Location = new System.Drawing.Point(4, 22);
            this._branchToBranchSyncTablePage.Name = "_branchToBranchSyncTablePage";
            this._branchToBranchSyncTablePage.Size = new System.Drawing.Size(662, 256);
            this._branchToBranchSyncTablePage.TabIndex = 2;
            this._branchToBranchSyncTablePage.Text = "Branch";
            this._branchToBranchSyncTablePage.UseVisualStyleBackColor = true;
            // 
            // _branchToTerminalSyncTablePage
            // 
            this._branchToTerminalSyncTablePage.Location = new System.Drawing.Point(4, 22);
            this._branchToTerminalSyncTablePage.Name = "_branchToTerminalSyncTablePage";
            this._branchToTerminalSyncTablePage.Size = new System.Drawing.Size(662, 256);
            this._branchToTerminalSyncTablePage.TabIndex = 3;
            this._branchToTerminalSyncTablePage.Text = "Terminal";
            this._branchToTerminalSyncTablePage.UseVisualStyleBackColor = true;
            // 
            // _notifyIcon
            // 
            this._notifyIcon.ContextMenuStrip = this._contextMenuStrip;
            this._notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("_notifyIcon.Icon")));
            this._notifyIcon.Text = "Test";
            this._notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._notifyIcon_MouseDoubleClick);
            // 
            // _contextMenuStrip
            // 
            this._contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this._contextMenuStrip.Name = "contextMenuStrip";
            this._contextMenuStrip.Size = new System.Drawing.Size(93, 26);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(92, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this._exitToolStripMenuItem_Click);
            // 
            // _runningTimer
            // 
            this._runningTimer.Enabled = true;
            this._runningTimer.Interval = 30000;
            this._runningTimer.Tick += new System.EventHandler(this._runningTimer_Tick);
            // 
            // menuStrip1
            // 
            this.menuStrip1.ContextMenuStrip = this._contextMenuStrip;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.settingsToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(672, 24);
            this.menuStrip1.TabIndex = 32;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.forceRestartToolStripMenuItem,
            this.exitToolStripMenuItem1});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // forceRestartToolStripMenuItem
            // 
            this.forceRestartToolStripMenuItem.Name = "forceRestartToolStripMenuItem";
            this.forceRestartToolStripMenuItem.Size = new System.Drawing.Size(145, 34);
            this.forceRestartToolStripMenuItem.Text = "Force Restart \n强制关机";
            this.forceRestartToolStripMenuItem.Click += new System.EventHandler(this.forceRestartToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem1
            // 
            this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            this.exitToolStripMenuItem1.Size = new System.Drawing.Size(145, 34);
            this.exitToolStripMenuItem1.Text = "Exit";
            this.exitToolStripMenuItem1.Click += new System.EventHandler(this._exitToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.backupDatabaseToolStripMenuItem,
            this.manualReSyncToolStripMenuItem,
            this.resetInventoryToZeroToolStripMenuItem,
            this.recomputeInventoryToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(47, 20);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // backupDatabaseToolStripMenuItem
            // 
            this.backupDatabaseToolStripMenuItem.Name = "backupDatabaseToolStripMenuItem";
            this.backupDatabaseToolStripMenuItem.Size = new System.Drawing.Size(272, 22);
            this.backupDatabaseToolStripMenuItem.Text = "Backup Database 数据库备份";
            this.backupDatabaseToolStripMenuItem.Click += new System.EventHandler(this.backupDatabaseToolStripMenuItem_Click);
            // 
            // manualReSyncToolStripMenuItem
            // 
            this.manualReSyncToolStripMenuItem.Name = "manualReSyncToolStripMenuItem";
            this.manualReSyncToolStripMenuItem.Size = new System.Drawing.Size(272, 22);
            this.manualReSyncToolStripMenuItem.Text = "Manual Re-Sync 从新同步";
            this.manualReSyncToolStripMenuItem.Click += new System.EventHandler(this.manualReSyncToolStripMenuItem_Click);
            // 
            // resetInventoryToZeroToolStripMenuItem
            // 
            this.resetInventoryToZeroToolStripMenuItem.Name = "resetInventoryToZeroToolStripMenuItem";
            this.resetInventoryToZeroToolStripMenuItem.Size = new System.Drawing.Size(272, 22);
            this.resetInventoryToZeroToolStripMenuItem.Text = "Reset Inventory to Zero 本地库存清零";
            this.resetInventoryToZeroToolStripMenuItem.Click += new System.EventHandler(this.resetInventoryToZeroToolStripMenuItem_Click);
            // 
            // recomputeInventoryToolStripMenuItem
            // 
            this.recomputeInventoryToolStripMenuItem.Name = "recomputeInventoryToolStripMenuItem";
            this.recomputeInventoryToolStripMenuItem.Size = new System.Drawing.Size(272, 22);
            this.recomputeInventoryToolStripMenuItem.Text = "Recompute Inventory 重算本地库存";
            this.recomputeInventoryToolStripMenuItem.Click += new System.EventHandler(this.recomputeInventoryToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.backupSettingsToolStripMenuItem,
            this.syncSettingsToolStripMenuItem,
            this.passwordSettingsToolStripMenuItem,
            this.checkUpdatesToolStripMenuItem});
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.settingsToolStripMenuItem.Text = "Settings";
            // 
            // backupSettingsToolStripMenuItem
            // 
            this.backupSettingsToolStripMenuItem.Name = "backupSettingsToolStripMenuItem";
            this.backupSettingsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.backupSettingsToolStripMenuItem.Text = "Backup Settings";
            this.backupSettingsToolStripMenuItem.Click += new System.EventHandler(this.backupSettingsToolStripMenuItem_Click);
            // 
            // syncSettingsToolStripMenuItem
            // 
            this.syncSettingsToolStripMenuItem.Name = "syncSettingsToolStripMenuItem";
            this.syncSettingsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.syncSettingsToolStripMenuItem.Text = "Sync Settings";
            this.syncSettingsToolStripMenuItem.Click += new System.EventHandler(this.syncSettingsToolStripMenuItem_Click);
            // 
            // passwordSettingsToolStripMenuItem
            // 
            this.passwordSettingsToolStripMenuItem.Name = "passwordSettingsToolStripMenuItem";
            this.passwordSettingsToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.passwordSettingsToolStripMenuItem.Text = "Password Settings";
            this.passwordSettingsToolStripMenuItem.Click += new System.EventHandler(this.passwordSettingsToolStripMenuItem_Click);
            // 
            // _statusStrip
            // 
            this._statusStrip.BackColor = System.Drawing.SystemColors.Control;
            this._statusStrip.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Bold);
            this._statusStrip.ForeColor = System.Drawing.Color.White;
            this._statusStrip.Location = new System.Drawing.Point(0, 312);
            this._statusStrip.Name = "_statusStrip";
            this._statusStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this._statusStrip.Size = new System.Drawing.Size(672, 22);
            this._statusStrip.SizingGrip = false;
            this._statusStrip.TabIndex = 26;
            this._statusStrip.Text = "customStatusStrip1";
            // 
            // _inventoryToZeroBackgroundWorker
            // 
            this._inventoryToZeroBackgroundWorker.WorkerReportsProgress = true;
            this._inventoryToZeroBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this._inventoryToZeroBackgroundWorker_RunWorkerCompleted);
            // 
            // _backupBackgroundWorker
            // 
            this._backupBackgroundWorker.WorkerReportsProgress = true;
            this._backupBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this._backupBackgroundWorker_RunWorkerCompleted);
            // 
            // _recomputeInventoryBackgroundWorker
            // 
            this._recomputeInventoryBackgroundWorker.WorkerReportsProgress = true;
            this._recomputeInventoryBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this._recomputeInventoryBackgroundWorker_RunWorkerCompleted);
            // 
            // _manualResyncBackgroundWorker
            // 
            this._manualResyncBackgroundWorker.DbTableDictionary = null;
            this._manualResyncBackgroundWorker.FromDate = new System.DateTime(((long)(0)));
            this._manualResyncBackgroundWorker.ToDate = new System.DateTime(((long)(0)));
            this._manualResyncBackgroundWorker.WorkerReportsProgress = true;
            this._manualResyncBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this._manualResyncBackgroundWorker_RunWorkerCompleted);
            // 
            // checkUpdatesToolStripMenuItem
            // 
            this.checkUpdatesToolStripMenuItem.Name = "checkUpdatesToolStripMenuItem";
            this.checkUpdatesToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.checkUpdatesToolStripMenuItem.Text = "Check Updates";
            this.checkUpdatesToolStripMenuItem.Click += new System.EventHandler(this.CheckUpdatesToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(672, 334);
            this.Controls.Add(this._statusStrip);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this._syncTabControl);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(688, 373);
            this.Name = "MainForm";
            this.Text = "AutoSync";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.VisibleChanged += new System.EventHandler(this.MainForm_VisibleChanged);
            this._syncTabControl.ResumeLayout(false);
            this._contextMenuStrip.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
