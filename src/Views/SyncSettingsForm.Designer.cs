namespace AutoSync.Views
{
    partial class SyncSettingsForm
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.syncModeComboBox = new System.Windows.Forms.ComboBox();
            this.syncModeLabel = new System.Windows.Forms.Label();
            this.branchesToSyncTreeListView = new BrightIdeasSoftware.TreeListView();
            this.branchColumn = new BrightIdeasSoftware.OLVColumn();
            this.branchesToSyncCheckBox = new System.Windows.Forms.CheckBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.branchesToSyncPanel = new System.Windows.Forms.Panel();
            this.SyncSettingsTabControl = new System.Windows.Forms.TabControl();
            this.branchesToSyncTabControl = new System.Windows.Forms.TabPage();
            this.branchPricesToSynceTabPage = new System.Windows.Forms.TabPage();
            this.branchPricesToSyncPanel = new System.Windows.Forms.Panel();
            this.branchPricesToSyncTreeListView = new BrightIdeasSoftware.TreeListView();
            this.olvColumn1 = new BrightIdeasSoftware.OLVColumn();
            this.BranchPricesToSyncCheckBox = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.branchesToSyncTreeListView)).BeginInit();
            this.branchesToSyncPanel.SuspendLayout();
            this.SyncSettingsTabControl.SuspendLayout();
            this.branchesToSyncTabControl.SuspendLayout();
            this.branchPricesToSynceTabPage.SuspendLayout();
            this.branchPricesToSyncPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.branchPricesToSyncTreeListView)).BeginInit();
            this.SuspendLayout();
            // 
            // syncModeComboBox
            // 
            this.syncModeComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.syncModeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.syncModeComboBox.Enabled = false;
            this.syncModeComboBox.FormattingEnabled = true;
            this.syncModeComboBox.Location = new System.Drawing.Point(78, 6);
            this.syncModeComboBox.Name = "syncModeComboBox";
            this.syncModeComboBox.Size = new System.Drawing.Size(179, 21);
            this.syncModeComboBox.TabIndex = 0;
            // 
            // syncModeLabel
            // 
            this.syncModeLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.syncModeLabel.AutoSize = true;
            this.syncModeLabel.Enabled = false;
            this.syncModeLabel.Location = new System.Drawing.Point(8, 9);
            this.syncModeLabel.Name = "syncModeLabel";
            this.syncModeLabel.Size = new System.Drawing.Size(64, 13);
            this.syncModeLabel.TabIndex = 1;
            this.syncModeLabel.Text = "Sync Mode:";
            // 
            // branchesToSyncTreeListView
            // 
            this.branchesToSyncTreeListView.AllColumns.Add(this.branchColumn);
            this.branchesToSyncTreeListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.branchesToSyncTreeListView.CellEditUseWholeCell = false;
            this.branchesToSyncTreeListView.CheckBoxes = true;
            this.branchesToSyncTreeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.branchColumn});
            this.branchesToSyncTreeListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.branchesToSyncTreeListView.Location = new System.Drawing.Point(7, 0);
            this.branchesToSyncTreeListView.Name = "branchesToSyncTreeListView";
            this.branchesToSyncTreeListView.ShowGroups = false;
            this.branchesToSyncTreeListView.ShowImagesOnSubItems = true;
            this.branchesToSyncTreeListView.Size = new System.Drawing.Size(271, 232);
            this.branchesToSyncTreeListView.TabIndex = 0;
            this.branchesToSyncTreeListView.UseCompatibleStateImageBehavior = false;
            this.branchesToSyncTreeListView.View = System.Windows.Forms.View.Details;
            this.branchesToSyncTreeListView.VirtualMode = true;
            // 
            // branchColumn
            // 
            this.branchColumn.AspectName = "Name";
            this.branchColumn.CheckBoxes = true;
            this.branchColumn.HeaderCheckBox = true;
            this.branchColumn.Text = "Branch";
            this.branchColumn.Width = 252;
            // 
            // branchesToSyncCheckBox
            // 
            this.branchesToSyncCheckBox.AutoSize = true;
            this.branchesToSyncCheckBox.Location = new System.Drawing.Point(18, 33);
            this.branchesToSyncCheckBox.Name = "branchesToSyncCheckBox";
            this.branchesToSyncCheckBox.Size = new System.Drawing.Size(165, 17);
            this.branchesToSyncCheckBox.TabIndex = 2;
            this.branchesToSyncCheckBox.Text = "Sync only selected branches:";
            this.branchesToSyncCheckBox.UseVisualStyleBackColor = true;
            this.branchesToSyncCheckBox.CheckedChanged += new System.EventHandler(this.branchesToSyncCheckBox_CheckedChanged);
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.Location = new System.Drawing.Point(221, 337);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 6;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // branchesToSyncPanel
            // 
            this.branchesToSyncPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.branchesToSyncPanel.Controls.Add(this.branchesToSyncTreeListView);
            this.branchesToSyncPanel.Location = new System.Drawing.Point(-4, 61);
            this.branchesToSyncPanel.Name = "branchesToSyncPanel";
            this.branchesToSyncPanel.Size = new System.Drawing.Size(284, 236);
            this.branchesToSyncPanel.TabIndex = 7;
            // 
            // SyncSettingsTabControl
            // 
            this.SyncSettingsTabControl.Controls.Add(this.branchesToSyncTabControl);
            this.SyncSettingsTabControl.Controls.Add(this.branchPricesToSynceTabPage);
            this.SyncSettingsTabControl.Location = new System.Drawing.Point(12, 12);
            this.SyncSettingsTabControl.Name = "SyncSettingsTabControl";
            this.SyncSettingsTabControl.SelectedIndex = 0;
            this.SyncSettingsTabControl.Size = new System.Drawing.Size(288, 319);
            this.SyncSettingsTabControl.TabIndex = 8;
            // 
            // branchesToSyncTabControl
            // 
            this.branchesToSyncTabControl.Controls.Add(this.syncModeComboBox);
            this.branchesToSyncTabControl.Controls.Add(this.branchesToSyncPanel);
            this.branchesToSyncTabControl.Controls.Add(this.syncModeLabel);
            this.branchesToSyncTabControl.Controls.Add(this.branchesToSyncCheckBox);
            this.branchesToSyncTabControl.Location = new System.Drawing.Point(4, 22);
            this.branchesToSyncTabControl.Name = "branchesToSyncTabControl";
            this.branchesToSyncTabControl.Padding = new System.Windows.Forms.Padding(3);
            this.branchesToSyncTabControl.Size = new System.Drawing.Size(280, 293);
            this.branchesToSyncTabControl.TabIndex = 0;
            this.branchesToSyncTabControl.Text = "Branches to Sync";
            this.branchesToSyncTabControl.UseVisualStyleBackColor = true;
            // 
            // branchPricesToSynceTabPage
            // 
            this.branchPricesToSynceTabPage.Controls.Add(this.branchPricesToSyncPanel);
            this.branchPricesToSynceTabPage.Controls.Add(this.BranchPricesToSyncCheckBox);
            this.branchPricesToSynceTabPage.Location = new System.Drawing.Point(4, 22);
            this.branchPricesToSynceTabPage.Name = "branchPricesToSynceTabPage";
            this.branchPricesToSynceTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.branchPricesToSynceTabPage.Size = new System.Drawing.Size(280, 293);
            this.branchPricesToSynceTabPage.TabIndex = 1;
            this.branchPricesToSynceTabPage.Text = "Branch Prices";
            this.branchPricesToSynceTabPage.UseVisualStyleBackColor = true;
            // 
            // branchPricesToSyncPanel
            // 
            this.branchPricesToSyncPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.branchPricesToSyncPanel.Controls.Add(this.branchPricesToSyncTreeListView);
            this.branchPricesToSyncPanel.Location = new System.Drawing.Point(-4, 29);
            this.branchPricesToSyncPanel.Name = "branchPricesToSyncPanel";
            this.branchPricesToSyncPanel.Size = new System.Drawing.Size(284, 268);
            this.branchPricesToSyncPanel.TabIndex = 9;
            // 
            // branchPricesToSyncTreeListView
            // 
            this.branchPricesToSyncTreeListView.AllColumns.Add(this.olvColumn1);
            this.branchPricesToSyncTreeListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.branchPricesToSyncTreeListView.CellEditUseWholeCell = false;
            this.branchPricesToSyncTreeListView.CheckBoxes = true;
            this.branchPricesToSyncTreeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.olvColumn1});
            this.branchPricesToSyncTreeListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.branchPricesToSyncTreeListView.Location = new System.Drawing.Point(7, 0);
            this.branchPricesToSyncTreeListView.Name = "branchPricesToSyncTreeListView";
            this.branchPricesToSyncTreeListView.ShowGroups = false;
            this.branchPricesToSyncTreeListView.ShowImagesOnSubItems = true;
            this.branchPricesToSyncTreeListView.Size = new System.Drawing.Size(271, 261);
            this.branchPricesToSyncTreeListView.TabIndex = 0;
            this.branchPricesToSyncTreeListView.UseCompatibleStateImageBehavior = false;
            this.branchPricesToSyncTreeListView.View = System.Windows.Forms.View.Details;
            this.branchPricesToSyncTreeListView.VirtualMode = true;
            // 
            // olvColumn1
            // 
            this.olvColumn1.AspectName = "Name";
            this.olvColumn1.CheckBoxes = true;
            this.olvColumn1.HeaderCheckBox = true;
            this.olvColumn1.Text = "Branch";
            this.olvColumn1.Width = 252;
            // 
            // BranchPricesToSyncCheckBox
            // 
            this.BranchPricesToSyncCheckBox.AutoSize = true;
            this.BranchPricesToSyncCheckBox.Location = new System.Drawing.Point(19, 6);
            this.BranchPricesToSyncCheckBox.Name = "BranchPricesToSyncCheckBox";
            this.BranchPricesToSyncCheckBox.Size = new System.Drawing.Size(231, 17);
            this.BranchPricesToSyncCheckBox.TabIndex = 8;
            this.BranchPricesToSyncCheckBox.Text = "Sync all branch prices in selected branches";
            this.BranchPricesToSyncCheckBox.UseVisualStyleBackColor = true;
            this.BranchPricesToSyncCheckBox.CheckedChanged += new System.EventHandler(this.BranchPricesToSyncCheckBox_CheckedChanged);
            // 
            // SyncSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(304, 372);
            this.Controls.Add(this.SyncSettingsTabControl);
            this.Controls.Add(this.saveButton);
            this.Name = "SyncSettingsForm";
            this.Text = "Sync Settings";
            ((System.ComponentModel.ISupportInitialize)(this.branchesToSyncTreeListView)).EndInit();
            this.branchesToSyncPanel.ResumeLayout(false);
            this.SyncSettingsTabControl.ResumeLayout(false);
            this.branchesToSyncTabControl.ResumeLayout(false);
            this.branchesToSyncTabControl.PerformLayout();
            this.branchPricesToSynceTabPage.ResumeLayout(false);
            this.branchPricesToSynceTabPage.PerformLayout();
            this.branchPricesToSyncPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.branchPricesToSyncTreeListView)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ComboBox syncModeComboBox;
        private System.Windows.Forms.Label syncModeLabel;
        private BrightIdeasSoftware.TreeListView branchesToSyncTreeListView;
        private BrightIdeasSoftware.OLVColumn branchColumn;
        private System.Windows.Forms.CheckBox branchesToSyncCheckBox;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.Panel branchesToSyncPanel;
        private System.Windows.Forms.TabControl SyncSettingsTabControl;
        private System.Windows.Forms.TabPage branchesToSyncTabControl;
        private System.Windows.Forms.TabPage branchPricesToSynceTabPage;
        private System.Windows.Forms.Panel branchPricesToSyncPanel;
        private BrightIdeasSoftware.TreeListView branchPricesToSyncTreeListView;
        private BrightIdeasSoftware.OLVColumn olvColumn1;
        private System.Windows.Forms.CheckBox BranchPricesToSyncCheckBox;
    }
}
