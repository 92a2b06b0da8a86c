namespace AutoSync.Views
{
    partial class TerminalSyncControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._terminalSyncListView = new BrightIdeasSoftware.TreeListView();
            this.terminalColumn = new BrightIdeasSoftware.OLVColumn();
            this.statusColumn = new BrightIdeasSoftware.OLVColumn();
            this.countColumn = new BrightIdeasSoftware.OLVColumn();
            this.progressColumn = new BrightIdeasSoftware.OLVColumn();
            ((System.ComponentModel.ISupportInitialize)(this._terminalSyncListView)).BeginInit();
            this.SuspendLayout();
            // 
            // _terminalSyncListView
            // 
            this._terminalSyncListView.AllColumns.Add(this.terminalColumn);
            this._terminalSyncListView.AllColumns.Add(this.statusColumn);
            this._terminalSyncListView.AllColumns.Add(this.countColumn);
            this._terminalSyncListView.AllColumns.Add(this.progressColumn);
            this._terminalSyncListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._terminalSyncListView.CheckBoxes = true;
            this._terminalSyncListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.terminalColumn,
            this.statusColumn,
            this.countColumn,
            this.progressColumn});
            this._terminalSyncListView.FullRowSelect = true;
            this._terminalSyncListView.GridLines = true;
            this._terminalSyncListView.Location = new System.Drawing.Point(0, 0);
            this._terminalSyncListView.Name = "_terminalSyncListView";
            this._terminalSyncListView.OwnerDraw = true;
            this._terminalSyncListView.ShowGroups = false;
            this._terminalSyncListView.ShowImagesOnSubItems = true;
            this._terminalSyncListView.Size = new System.Drawing.Size(755, 442);
            this._terminalSyncListView.TabIndex = 3;
            this._terminalSyncListView.UseCompatibleStateImageBehavior = false;
            this._terminalSyncListView.UseNotifyPropertyChanged = true;
            this._terminalSyncListView.View = System.Windows.Forms.View.Details;
            this._terminalSyncListView.VirtualMode = true;
            // 
            // terminalColumn
            // 
            this.terminalColumn.AspectName = "display_name";
            this.terminalColumn.CellPadding = null;
            this.terminalColumn.Text = "Terminal";
            this.terminalColumn.Width = 300;
            // 
            // statusColumn
            // 
            this.statusColumn.AspectName = "status";
            this.statusColumn.CellPadding = null;
            this.statusColumn.Text = "Status 状态";
            this.statusColumn.Width = 150;
            // 
            // countColumn
            // 
            this.countColumn.AspectName = "count";
            this.countColumn.CellPadding = null;
            this.countColumn.HeaderTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.countColumn.Text = "Count 数量";
            this.countColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.countColumn.Width = 70;
            // 
            // progressColumn
            // 
            this.progressColumn.AspectName = "percent";
            this.progressColumn.CellPadding = null;
            this.progressColumn.HeaderTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.progressColumn.Text = "%";
            this.progressColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // TerminalSyncControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._terminalSyncListView);
            this.Name = "TerminalSyncControl";
            this.Size = new System.Drawing.Size(755, 442);
            ((System.ComponentModel.ISupportInitialize)(this._terminalSyncListView)).EndInit();
            this.ResumeLayout(false);

        }

        private BrightIdeasSoftware.TreeListView _terminalSyncListView;
        private BrightIdeasSoftware.OLVColumn terminalColumn;
        private BrightIdeasSoftware.OLVColumn statusColumn;
        private BrightIdeasSoftware.OLVColumn countColumn;
        private BrightIdeasSoftware.OLVColumn progressColumn;
    }
}
