/*
 * Shows databases and their tables in a checkable tree with status, count and percent columns.
 * Start must run before the other public methods, since it builds _dbList and creates both
 * workers. The same list and tree view go to a DatabaseBackgroundWorker and a
 * SyncBackgroundWorker, so the workers change the objects the view displays. GetTablesToManualSync
 * reads the user's check marks back as copies of the checked tables.
 */
using AutoSync.BackgroundWorkers;
using AutoSync.Entities;
using AutoSync.Helpers;
using AutoSync.Repositories;
using BrightIdeasSoftware;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace AutoSync.Views
{
    public partial class BranchSyncControl : UserControl
    {
        private DatabaseBackgroundWorker _dbBackgroundWorker;
        /// <summary>
        /// Rows shown by the view; the workers hold this same instance, so replacing it after Start
        /// would leave them on the old list.
        /// </summary>
        private BindingList<AutoSync.Entities.Database> _dbList;
        private SyncBackgroundWorker _syncBackgroundWorker;

        public BranchSyncControl()
        {
            InitializeComponent();
        }

        public void Start()
        {
            _dbList = new BindingList<AutoSync.Entities.Database>();

            // A main terminal (number 0) lists every other non-remote branch, unless it is set to
            // terminal-only sync on a local database of version 3.0 or later; then, as on any
            // other terminal, only the own branch is shown.
            if (UserSettings.Instance.TerminalNumber == 0
                && (!UserSettings.Instance.TerminalSyncOnly
                    || WelrinexDbHelper.LocalDatabaseVersion < 3.0M))
            {
                BranchRepository.GetAll()
                    .Where(x => x.Wid != UserSettings.Instance.BranchId
                                && x.IsRemote == false)
                    .ToList()
                    .ForEach(x => _dbList.Add(x));
            }
            else
            {
                var branch = BranchRepository.GetByWid(UserSettings.Instance.BranchId);
                _dbList.Add(branch);

                // The lookup result is added before this check, so a null entry can still stay in
                // the list; only a non-null branch has its tables replaced.
                if (_dbList[0] != null)
                {
                    _dbList[0].Tables.Clear();
                    // Superadmin mode takes every table from TerminalSyncTableList; otherwise
                    // tables with SyncType SubToMain or None are left out.
                    foreach (var table in TerminalSyncTableList.Instance.Where(x => UserSettings.Instance.SuperadminMode || (x.SyncType != SyncType.SubToMain && x.SyncType != SyncType.None)))
                    {
                        _dbList[0].Tables.Add(table);
                    }
                }
            }

            // These delegates read and write check marks on the entity objects, and only Branch
            // rows expand, into their Tables.
            _branchSyncListView.BooleanCheckStateGetter = _checkStateGetter;
            _branchSyncListView.BooleanCheckStatePutter = _checkStateSetter;
            _branchSyncListView.CanExpandGetter = _canExpandGetter;
            _branchSyncListView.ChildrenGetter = _childrenGetter;

            branchColumn.AspectGetter = x =>
                x == null ? "" :
                x is Branch ? (x as Branch).Wid + " - " + (x as Branch).Name + " " + (x as Branch).IpAddress + ":" + (x as Branch).Port :
                x is Table ? (x as Table).DisplayName :
                "";

            // A zero count shows as blank rather than 0; a branch row sums TotalCount over its
            // tables.
            countColumn.AspectGetter = x =>
                x == null ? "" :
                x is Branch ? ((x as Branch).Tables.Sum(y => y.TotalCount) == 0 ? "" : (x as Branch).Tables.Sum(y => y.TotalCount).ToString()) :
                x is Table ? ((x as Table).TotalCount == 0 ? "" : (object)(x as Table).TotalCount) :
                "";

            statusColumn.AspectGetter = x =>
            {
                if (x == null) return "";
                if (x is Branch)
                {
                    var branch = x as Branch;

                    // The enum value becomes text by finding its member by name through reflection
                    // and reading that member's DescriptionAttribute.
                    return (branch.Status.GetType()
                        .GetMember(branch.Status.ToString())
                        .Where(type => type.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).Count() > 0).First()
                        .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true)
                        .Cast<System.ComponentModel.DescriptionAttribute>().Single()).Description;
                }
                else if (x is Table)
                {
                    var table = x as Table;

                    // None shows blank instead of a description.
                    if (table.SyncStatus != TableSyncStatus.None)
                        return (table.SyncStatus.GetType()
                            .GetMember(table.SyncStatus.ToString())
                            .Where(type => type.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).Count() > 0).First()
                            .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true)
                            .Cast<System.ComponentModel.DescriptionAttribute>().Single()).Description;
                }
                return "";
            };

            // Percent is SyncedCount over TotalCount times 100 with two decimals, so 25 of 200
            // gives 12.50; a zero total or any exception leaves the cell blank.
            progressColumn.AspectGetter = x =>
            {
                if (x == null) return "";
                if (x is Branch)
                {
                    var branch = x as Branch;
                    try
                    {
                        long totalCount = branch.Tables.Sum(y => y.TotalCount);
                        if (totalCount != 0)
                        {
                            // The decimal cast keeps the division from truncating to a whole
                            // number.
                            var result = (decimal)branch.Tables.Sum(y => y.SyncedCount) / totalCount * 100;
                            return result.ToString("N2");
                        }
                    }
                    catch { }
                }
                else if (x is Table)
                {
                    var table = x as Table;
                    try
                    {
                        long totalCount = table.TotalCount;
                        if (totalCount != 0)
                        {
                            var result = (decimal)table.SyncedCount / totalCount * 100;
                            return result.ToString("N2");
                        }
                    }
                    catch { }
                }
                return "";

            };

            _branchSyncListView.SetObjects(_dbList);

            _dbBackgroundWorker = new DatabaseBackgroundWorker(_dbList, _branchSyncListView);
            _dbBackgroundWorker.RunWorkerAsync();

            _syncBackgroundWorker = new SyncBackgroundWorker(_dbList, _branchSyncListView);

            // The sync worker is created in every mode but started only at run time, not while the
            // control is hosted in the designer.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
            {
                _syncBackgroundWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only sets the stop flags and returns at once; IsWorkerBusy tells the caller when both
        /// workers have finished.
        /// </summary>
        public void Stop()
        {
            _dbBackgroundWorker.IsWorkerStopped = true;
            _syncBackgroundWorker.IsWorkerStopped = true;
        }

        public bool IsWorkerBusy()
        {
            if (_dbBackgroundWorker.IsBusy || _syncBackgroundWorker.IsBusy)
            {
                return true;
            }
            return false;
        }

        private bool _canExpandGetter(Object x)
        {
            if (x is Branch) return true;
            return false;
        }

        private System.Collections.IEnumerable _childrenGetter(Object x)
        {
            if (x is Branch) return (x as Branch).Tables;
            return null;
        }

        private bool _checkStateGetter(object x)
        {
            if (x is Branch)
            {
                return (x as Branch).IsChecked;
            }
            else if (x is Table)
            {
                return (x as Table).IsChecked;
            }
            return false;
        }

        /// <summary>
        /// Checking a branch copies its state to every one of its tables, but checking a table
        /// never changes its branch.
        /// </summary>
        private bool _checkStateSetter(object x, bool value)
        {
            if (x is Branch)
            {
                var branch = x as Branch;

                branch.IsChecked = value;
                foreach (Table table in branch.Tables)
                {
                    table.IsChecked = branch.IsChecked;
                }
            }
            else if (x is Table)
            {
                (x as Table).IsChecked = value;
            }
            return value;
        }

        /// <summary>
        /// Disables the control while it collects, then enables it again. The result holds DeepCopy
        /// copies of checked tables rather than the live objects, and leaves out databases with
        /// nothing checked, so it can be empty.
        /// </summary>
        public Dictionary<AutoSync.Entities.Database, IList<Table>> GetTablesToManualSync()
        {
            this.Enabled = false;

            var result = new Dictionary<AutoSync.Entities.Database, IList<Table>>();
            foreach (var db in _dbList)
            {
                var tableList = new List<Table>();
                db.Tables.Where(x => x.IsChecked).ToList().ForEach(x => tableList.Add(x.DeepCopy()));

                if (tableList.Count > 0)
                {
                    result.Add(db, tableList);
                }
            }

            this.Enabled = true;

            return result;
        }
    }
}
