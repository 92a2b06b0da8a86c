using AutoSync.Entities;
using AutoSync.Helpers;
using AutoSync.Repositories;
using BrightIdeasSoftware;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AutoSync.Views
{
    partial class BranchSyncControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._branchSyncListView = new BrightIdeasSoftware.TreeListView();
            this.branchColumn = ((BrightIdeasSoftware.OLVColumn)(new BrightIdeasSoftware.OLVColumn()));
            this.statusColumn = ((BrightIdeasSoftware.OLVColumn)(new BrightIdeasSoftware.OLVColumn()));
            this.countColumn = ((BrightIdeasSoftware.OLVColumn)(new BrightIdeasSoftware.OLVColumn()));
            this.progressColumn = ((BrightIdeasSoftware.OLVColumn)(new BrightIdeasSoftware.OLVColumn()));
            ((System.ComponentModel.ISupportInitialize)(this._branchSyncListView)).BeginInit();
            this.SuspendLayout();
            // 
            // _branchSyncListView
            // 
            this._branchSyncListView.AllColumns.Add(this.branchColumn);
            this._branchSyncListView.AllColumns.Add(this.statusColumn);
            this._branchSyncListView.AllColumns.Add(this.countColumn);
            this._branchSyncListView.AllColumns.Add(this.progressColumn);
            this._branchSyncListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._branchSyncListView.CheckBoxes = true;
            this._branchSyncListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.branchColumn,
            this.statusColumn,
            this.countColumn,
            this.progressColumn});
            this._branchSyncListView.FullRowSelect = true;
            this._branchSyncListView.GridLines = true;
            this._branchSyncListView.Location = new System.Drawing.Point(0, 0);
            this._branchSyncListView.Name = "_branchSyncListView";
            this._branchSyncListView.OwnerDraw = true;
            this._branchSyncListView.ShowGroups = false;
            this._branchSyncListView.ShowImagesOnSubItems = true;
            this._branchSyncListView.Size = new System.Drawing.Size(755, 442);
            this._branchSyncListView.TabIndex = 2;
            this._branchSyncListView.UseCompatibleStateImageBehavior = false;
            this._branchSyncListView.UseNotifyPropertyChanged = true;
            this._branchSyncListView.View = System.Windows.Forms.View.Details;
            this._branchSyncListView.VirtualMode = true;
            // 
            // branchColumn
            // 
            this.branchColumn.AspectName = "display_name";
            this.branchColumn.CellPadding = null;
            this.branchColumn.Text = "Branch 地点";
            this.branchColumn.Width = 300;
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
            // BranchSyncControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._branchSyncListView);
            this.Name = "BranchSyncControl";
            this.Size = new System.Drawing.Size(755, 442);
            ((System.ComponentModel.ISupportInitialize)(this._branchSyncListView)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        private TreeListView _branchSyncListView;
        private OLVColumn branchColumn;
        private OLVColumn statusColumn;
        private OLVColumn countColumn;
        private OLVColumn progressColumn;
    }
}
