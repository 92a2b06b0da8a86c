// Replacement for ObjectListView (BrightIdeasSoftware), used by AutoSync's sync screens
// (src/Views/FileBasedSyncControl.cs, SyncSettingsForm and the legacy Branch/TerminalSyncControl):
// only the members they call. A ListView in Details view whose rows are model objects: cell texts
// come from each column's AspectGetter or AspectName, a TreeListView shows child rows expanded and
// indented under their parent, ticks are read and written through the check-state getter/putter or
// CheckedAspectName, and with UseNotifyPropertyChanged a row is refreshed when its object raises
// PropertyChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public class OLVColumn : ColumnHeader
    {
        /// <summary>
        /// Name of the row object's property shown in this column, used when AspectGetter is null.
        /// </summary>
        public string AspectName { get; set; }

        public Func<object, object> AspectGetter { get; set; }

        /// <summary>
        /// Clicking the header of such a column ticks every row, or clears them all when all are
        /// ticked.
        /// </summary>
        public bool HeaderCheckBox { get; set; }

        // Set by the designers only: cells keep the ListView's padding, headers follow TextAlign,
        // the ticks are the ListView's own in the first column, and cells are never edited or
        // sorted.
        public Rectangle? CellPadding { get; set; }
        public HorizontalAlignment HeaderTextAlign { get; set; }
        public bool CheckBoxes { get; set; }
        public bool IsEditable { get; set; }
        public bool Sortable { get; set; }

        public string GetStringValue(object rowObject)
        {
            object value = null;
            if (AspectGetter != null)
            {
                value = AspectGetter(rowObject);
            }
            else if (!string.IsNullOrEmpty(AspectName) && rowObject != null)
            {
                var property = rowObject.GetType().GetProperty(AspectName);
                if (property != null)
                {
                    value = property.GetValue(rowObject, null);
                }
            }
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// A disposed column leaves its list view (Mono's ColumnHeader does not do it itself).
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            var listView = ListView as ObjectListView;
            if (disposing && listView != null)
            {
                listView.RemoveColumn(this);
            }
            base.Dispose(disposing);
        }
    }

    public class ObjectListView : ListView, ISupportInitialize
    {
        private readonly List<object> roots = new List<object>();
        private readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();
        private string checkedAspectName;
        private bool settingChecks;

        public ObjectListView()
        {
            View = View.Details;
            FullRowSelect = true;
        }

        public List<OLVColumn> AllColumns { get; } = new List<OLVColumn>();

        /// <summary>
        /// Name of the row objects' bool property that holds the tick; setting one shows check boxes.
        /// </summary>
        public string CheckedAspectName
        {
            get { return checkedAspectName; }
            set
            {
                checkedAspectName = value;
                if (!string.IsNullOrEmpty(value))
                {
                    CheckBoxes = true;
                }
            }
        }

        public Func<object, bool> BooleanCheckStateGetter { get; set; }

        public Func<object, bool, bool> BooleanCheckStatePutter { get; set; }

        public bool UseNotifyPropertyChanged { get; set; }

        // Set by the designers only: cells are never edited and no images are shown.
        public bool CellEditUseWholeCell { get; set; }
        public bool ShowImagesOnSubItems { get; set; }

        /// <summary>
        /// Rows are always real ListViewItems, so the ListView's own virtual mode stays off.
        /// </summary>
        public new bool VirtualMode { get; set; }

        public void SetObjects(IEnumerable objects)
        {
            roots.Clear();
            if (objects != null)
            {
                roots.AddRange(objects.Cast<object>());
            }

            foreach (var o in watched)
            {
                o.PropertyChanged -= RowObject_PropertyChanged;
            }
            watched.Clear();

            BeginUpdate();
            settingChecks = true;
            Items.Clear();
            foreach (var o in roots)
            {
                AddRow(o, 0);
            }
            settingChecks = false;
            EndUpdate();
        }

        /// <summary>
        /// Rows that have none return null.
        /// </summary>
        protected virtual IEnumerable GetChildren(object rowObject)
        {
            return null;
        }

        private void AddRow(object rowObject, int level)
        {
            var item = new ListViewItem { Tag = rowObject, IndentCount = level };
            FillRow(item);
            Items.Add(item);

            var notifier = rowObject as INotifyPropertyChanged;
            if (UseNotifyPropertyChanged && notifier != null)
            {
                notifier.PropertyChanged += RowObject_PropertyChanged;
                watched.Add(notifier);
            }

            var children = GetChildren(rowObject);
            if (children != null)
            {
                foreach (var child in children)
                {
                    AddRow(child, level + 1);
                }
            }
        }

        /// <summary>
        /// One subitem per shown column, so a column removed since the last fill drops out of the row.
        /// </summary>
        private void FillRow(ListViewItem item)
        {
            for (int i = 0; i < Math.Max(Columns.Count, 1); i++)
            {
                var column = i < Columns.Count ? Columns[i] as OLVColumn : null;
                var text = column == null ? "" : column.GetStringValue(item.Tag);
                if (i == 0)
                {
                    item.Text = new string(' ', 4 * item.IndentCount) + text;
                }
                else if (i < item.SubItems.Count)
                {
                    item.SubItems[i].Text = text;
                }
                else
                {
                    item.SubItems.Add(text);
                }
            }
            while (item.SubItems.Count > Math.Max(Columns.Count, 1))
            {
                item.SubItems.RemoveAt(item.SubItems.Count - 1);
            }

            if (CheckBoxes)
            {
                item.Checked = GetCheckState(item.Tag);
            }
        }

        private bool GetCheckState(object rowObject)
        {
            if (BooleanCheckStateGetter != null)
            {
                return BooleanCheckStateGetter(rowObject);
            }
            if (!string.IsNullOrEmpty(CheckedAspectName) && rowObject != null)
            {
                var property = rowObject.GetType().GetProperty(CheckedAspectName);
                return property != null && (bool)property.GetValue(rowObject, null);
            }
            return false;
        }

        private void PutCheckState(object rowObject, bool value)
        {
            if (BooleanCheckStatePutter != null)
            {
                BooleanCheckStatePutter(rowObject, value);
            }
            else if (!string.IsNullOrEmpty(CheckedAspectName) && rowObject != null)
            {
                var property = rowObject.GetType().GetProperty(CheckedAspectName);
                if (property != null)
                {
                    property.SetValue(rowObject, value, null);
                }
            }
        }

        /// <summary>
        /// A putter may tick other rows too (a database ticks its tables), so every row is read
        /// back after a write.
        /// </summary>
        private void RefreshCheckStates()
        {
            settingChecks = true;
            foreach (ListViewItem item in Items)
            {
                item.Checked = GetCheckState(item.Tag);
            }
            settingChecks = false;
        }

        /// <summary>
        /// Only a tick that differs from the object's state is written, so the ItemChecked events
        /// the ListView raises itself (when its handle is made again) change nothing.
        /// </summary>
        protected override void OnItemChecked(ItemCheckedEventArgs e)
        {
            if (!settingChecks && e.Item.Tag != null && GetCheckState(e.Item.Tag) != e.Item.Checked)
            {
                PutCheckState(e.Item.Tag, e.Item.Checked);
                RefreshCheckStates();
            }
            base.OnItemChecked(e);
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            var column = Columns[e.Column] as OLVColumn;
            if (CheckBoxes && column != null && column.HeaderCheckBox)
            {
                var value = !Items.Cast<ListViewItem>().All(x => x.Checked);
                foreach (ListViewItem item in Items)
                {
                    PutCheckState(item.Tag, value);
                }
                RefreshCheckStates();
            }
            base.OnColumnClick(e);
        }

        /// <summary>
        /// Workers raise PropertyChanged from their own threads; the row is refreshed on the UI
        /// thread.
        /// </summary>
        private void RowObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object>(RefreshObject), sender);
                return;
            }
            RefreshObject(sender);
        }

        private void RefreshObject(object rowObject)
        {
            settingChecks = true;
            foreach (ListViewItem item in Items)
            {
                if (item.Tag == rowObject)
                {
                    FillRow(item);
                }
            }
            settingChecks = false;
        }

        internal void RemoveColumn(OLVColumn column)
        {
            Columns.Remove(column);
            settingChecks = true;
            foreach (ListViewItem item in Items)
            {
                FillRow(item);
            }
            settingChecks = false;
        }

        // The designers bracket their settings with these; nothing waits for EndInit.
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    public class TreeListView : ObjectListView
    {
        public Func<object, bool> CanExpandGetter { get; set; }

        public Func<object, IEnumerable> ChildrenGetter { get; set; }

        protected override IEnumerable GetChildren(object rowObject)
        {
            if (CanExpandGetter == null || ChildrenGetter == null || !CanExpandGetter(rowObject))
            {
                return null;
            }
            return ChildrenGetter(rowObject);
        }
    }
}
