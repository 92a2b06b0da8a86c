/*
 * Shows terminals and their tables as a two-level checkable tree, with columns for name, sync
 * status, row count and percent synced. Start must run first: it fills the shared list, wires the
 * tree and column delegates, binds the list to the view and launches two background workers that
 * both get the same list and view. Until Start runs, the worker fields and the list are null, so
 * Stop, IsWorkerBusy and GetTablesToManualSync would throw. Check boxes write straight to the
 * model objects' IsChecked, and GetTablesToManualSync later reads those flags.
 */
using AutoSync.BackgroundWorkers;
using AutoSync.Entities;
using AutoSync.Helpers;
using AutoSync.Repositories;
using BrightIdeasSoftware;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace AutoSync.Views
{
    public partial class TerminalSyncControl : UserControl
    {
        private DatabaseBackgroundWorker _dbBackgroundWorker;
        /// <summary>
        /// The view and both workers are handed this same list instance, so they all work on one
        /// collection.
        /// </summary>
        private BindingList<Database> _dbList;
        private SyncBackgroundWorker _syncBackgroundWorker;

        public TerminalSyncControl()
        {
            InitializeComponent();
        }

        public void Start()
        {
            _dbList = new BindingList<Database>();

            // The list is filled only when the local database version is at least 3.0 and
            // TerminalNumber is 0; otherwise the tree starts empty.
            if (WelrinexDbHelper.LocalDatabaseVersion >= 3.0m && UserSettings.Instance.TerminalNumber == 0)
            {
                TerminalRepository.GetAll().ForEach(x => _dbList.Add(x));
            }

            // Check state is not kept by the view; it is read from and written to the IsChecked
            // property of each terminal or table.
            _terminalSyncListView.BooleanCheckStateGetter = _checkStateGetter;
            _terminalSyncListView.BooleanCheckStatePutter = _checkStateSetter;
            _terminalSyncListView.CanExpandGetter = _canExpandGetter;
            _terminalSyncListView.ChildrenGetter = _childrenGetter;

            // A terminal row reads as Wid, a dash, then IpAddress and Port joined by a colon; a
            // table row shows its DisplayName.
            terminalColumn.AspectGetter = (delegate (object x)
            {
                if (x == null)
                    return "";

                if (x is Terminal)
                {
                    Terminal terminal = x as Terminal;

                    return terminal.Wid + " - " + terminal.IpAddress + ":" + terminal.Port;
                }
                else if (x is Table)
                {
                    return (x as Table).DisplayName;
                }

                return "";
            });

            // A terminal shows the sum of its tables' TotalCount as a string, while a table
            // returns its count as a number; a total of zero leaves the cell blank.
            countColumn.AspectGetter = (delegate (object x)
            {
                if (x == null)
                    return "";

                if (x is Terminal)
                {
                    long terminalTableCount = (x as Terminal).Tables.Sum(y => y.TotalCount);

                    if (terminalTableCount != 0)
                        return terminalTableCount.ToString();

                }
                else if (x is Table)
                {
                    Table table = x as Table;

                    if (table.TotalCount != 0)
                        return table.TotalCount;
                }

                return "";
            });

            statusColumn.AspectGetter = (delegate (object x)
            {
                if (x == null)
                    return "";

                if (x is Terminal)
                {
                    Terminal terminal = x as Terminal;

                    // Reflection finds the enum member named by the status value and returns the
                    // text of its DescriptionAttribute; First throws if that member has no such
                    // attribute.
                    return (((terminal.Status.GetType()).GetMember(terminal.Status.ToString()).Where
                        (type => type.GetCustomAttributes(typeof(DescriptionAttribute), false).Count() != 0)
                        .First().GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().Single())).Description;
                }
                else if (x is Table)
                {
                    Table table = x as Table;

                    // Tables with status None show a blank status cell rather than its description.
                    if (table.SyncStatus != TableSyncStatus.None)
                    {
                        return (((table.SyncStatus.GetType()).GetMember(table.SyncStatus.ToString()).Where
                            (type => type.GetCustomAttributes(typeof(DescriptionAttribute), false).Count() != 0)
                            .First().GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().Single())).Description;
                    }
                }

                return "";
            });

            progressColumn.AspectGetter = (delegate (object x)
            {
                if (x == null)
                    return "";

                if (x is Terminal)
                {
                    Terminal terminal = x as Terminal;

                    // The try block leaves the cell blank if the sum or division throws, for
                    // example when Tables is null.
                    try
                    {
                        long terminalTotalCount = terminal.Tables.Sum(y => y.TotalCount);

                        if (terminalTotalCount != 0)
                        {
                            // Casting to decimal before dividing keeps the fraction: 250 synced of
                            // 1000 gives 0.25, times 100 is 25, shown as "25.00".
                            decimal percent = (decimal)terminal.Tables.Sum(y => y.SyncedCount)
                                            / terminalTotalCount * 100;

                            return percent.ToString("N2");
                        }
                    }
                    catch { }
                }
                else if (x is Table)
                {
                    Table table = x as Table;

                    try
                    {
                        long tableCount = table.TotalCount;

                        if (tableCount != 0)
                        {
                            decimal percent = (decimal)table.SyncedCount
                                    / tableCount * 100;

                            return percent.ToString("N2");
                        }
                    }
                    catch { }
                }

                return "";
            });

            // Objects are bound only after every getter and delegate is set, so the first paint
            // already uses them.
            _terminalSyncListView.SetObjects(_dbList);

            _dbBackgroundWorker = new DatabaseBackgroundWorker(_dbList, _terminalSyncListView);
            _dbBackgroundWorker.RunWorkerAsync();

            _syncBackgroundWorker = new SyncBackgroundWorker(_dbList, _terminalSyncListView);

            // The sync worker starts only at run time, not in the designer, while the database
            // worker starts in both cases.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
                _syncBackgroundWorker.RunWorkerAsync();

        }

        public void Stop()
        {
            // Stop only raises the flags and does not wait; callers can poll IsWorkerBusy to see
            // whether either worker is still running.
            _dbBackgroundWorker.IsWorkerStopped = true;
            _syncBackgroundWorker.IsWorkerStopped = true;
        }

        public bool IsWorkerBusy()
        {
            return _dbBackgroundWorker.IsBusy || _syncBackgroundWorker.IsBusy;
        }

        /// <summary>
        /// Only terminals expand; tables are always leaves, so _childrenGetter is never asked for a
        /// table's children.
        /// </summary>
        private bool _canExpandGetter(object x)
        {
            if (x is Terminal)
                return true;

            return false;
        }

        private IEnumerable _childrenGetter(object x)
        {
            if (x is Terminal)
                return (x as Terminal).Tables;

            return null;
        }

        private bool _checkStateGetter(object x)
        {
            if (x is Terminal)
                return (x as Terminal).IsChecked;
            else if (x is Table)
                return (x as Table).IsChecked;

            return false;
        }

        /// <summary>
        /// Checking or unchecking a terminal sets the same state on every one of its tables, but
        /// toggling a single table leaves its terminal's flag as it was.
        /// </summary>
        private bool _checkStateSetter(object x, bool value)
        {
            if (x is Terminal)
            {
                Terminal terminal = x as Terminal;

                terminal.IsChecked = value;

                foreach (var table in terminal.Tables)
                {
                    table.IsChecked = terminal.IsChecked;
                }
            }
            else if (x is Table)
                    (x as Table).IsChecked = value;
           
            return value;
        }

        public Dictionary<Database, IList<Table>> GetTablesToManualSync()
        {
            // The control is disabled while the checked tables are collected, so check boxes
            // cannot change partway through the loop.
            this.Enabled = false;

            var databaseDictionary = new Dictionary<Database, IList<Table>>();

            foreach (var database in _dbList)
            {
                var tableList = new List<Table>();

                // Each checked table goes into the result as its DeepCopy, not as the instance
                // shown in the tree.
                database.Tables.Where(x => x.IsChecked)
                                 .ToList()
                                 .ForEach(x => tableList.Add(x.DeepCopy()));

                // Databases with no checked tables are left out, so the dictionary is empty when
                // nothing is checked.
                if (tableList.Count != 0)
                        databaseDictionary.Add(database, tableList);

            }

            this.Enabled = true;

            return databaseDictionary;
        }
    }
}
