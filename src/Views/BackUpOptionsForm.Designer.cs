using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AutoSync.Entities;
using AutoSync.Repositories;
using AutoSync.Helpers;

namespace AutoSync.Views
{
    partial class BackUpOptionsForm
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._backupDatabaseButton = new System.Windows.Forms.Button();
            this.backUpProdPic = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _backupDatabaseButton
            // 
            this._backupDatabaseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this._backupDatabaseButton.Location = new System.Drawing.Point(12, 10);
            this._backupDatabaseButton.Name = "_backupDatabaseButton";
            this._backupDatabaseButton.Size = new System.Drawing.Size(128, 52);
            this._backupDatabaseButton.TabIndex = 29;
            this._backupDatabaseButton.Text = "Database\r\n數據庫";
            this._backupDatabaseButton.UseVisualStyleBackColor = true;
            this._backupDatabaseButton.Click += new System.EventHandler(this._backupDatabaseButton_Click);
            // 
            // backUpProdPic
            // 
            this.backUpProdPic.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.backUpProdPic.Location = new System.Drawing.Point(146, 10);
            this.backUpProdPic.Name = "backUpProdPic";
            this.backUpProdPic.Size = new System.Drawing.Size(128, 52);
            this.backUpProdPic.TabIndex = 30;
            this.backUpProdPic.Text = "Product Pictures\r\n產品圖片";
            this.backUpProdPic.UseVisualStyleBackColor = true;
            this.backUpProdPic.Click += new System.EventHandler(this.backUpProdPic_Click);
            // 
            // BackUpOptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 74);
            this.Controls.Add(this.backUpProdPic);
            this.Controls.Add(this._backupDatabaseButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "BackUpOptionsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Backup";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Clicking either button sets choice (1 database, 2 product pictures) and closes the form;
        /// closing it any other way leaves choice at 0.
        /// </summary>
        private Button _backupDatabaseButton;
        private Button backUpProdPic;
    }
}
