namespace AutoSync.Views
{
    partial class BackupSettingsForm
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
            this.sizeLabel = new System.Windows.Forms.Label();
            this.backupDirectoryLabel = new System.Windows.Forms.Label();
            this.saveButton = new System.Windows.Forms.Button();
            this.backupDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.backupDirectoryBrowseButton = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.autoBackupTimeTextBox = new System.Windows.Forms.TextBox();
            this.autoBackupTimeLabel = new System.Windows.Forms.Label();
            this.autoBackupHintLabel = new System.Windows.Forms.Label();
            this.maxBackupCountTextBox = new IntegerUpDown();
            this.backupDirectory2BrowseButton = new System.Windows.Forms.Button();
            this.backupDirectory2TextBox = new System.Windows.Forms.TextBox();
            this.backupDirectory2Label = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.maxBackupCountTextBox)).BeginInit();
            this.SuspendLayout();
            // 
            // sizeLabel
            // 
            this.sizeLabel.AutoSize = true;
            this.sizeLabel.Location = new System.Drawing.Point(12, 70);
            this.sizeLabel.Name = "sizeLabel";
            this.sizeLabel.Size = new System.Drawing.Size(101, 13);
            this.sizeLabel.TabIndex = 9;
            this.sizeLabel.Text = "Max Backup Count:";
            // 
            // backupDirectoryLabel
            // 
            this.backupDirectoryLabel.AutoSize = true;
            this.backupDirectoryLabel.Location = new System.Drawing.Point(12, 14);
            this.backupDirectoryLabel.Name = "backupDirectoryLabel";
            this.backupDirectoryLabel.Size = new System.Drawing.Size(92, 13);
            this.backupDirectoryLabel.TabIndex = 8;
            this.backupDirectoryLabel.Text = "Backup Directory:";
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.Location = new System.Drawing.Point(436, 93);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // backupDirectoryTextBox
            // 
            this.backupDirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.backupDirectoryTextBox.Location = new System.Drawing.Point(119, 11);
            this.backupDirectoryTextBox.Name = "backupDirectoryTextBox";
            this.backupDirectoryTextBox.Size = new System.Drawing.Size(311, 20);
            this.backupDirectoryTextBox.TabIndex = 10;
            // 
            // backupDirectoryBrowseButton
            // 
            this.backupDirectoryBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.backupDirectoryBrowseButton.Location = new System.Drawing.Point(436, 9);
            this.backupDirectoryBrowseButton.Name = "backupDirectoryBrowseButton";
            this.backupDirectoryBrowseButton.Size = new System.Drawing.Size(75, 23);
            this.backupDirectoryBrowseButton.TabIndex = 11;
            this.backupDirectoryBrowseButton.Text = "Browse";
            this.backupDirectoryBrowseButton.UseVisualStyleBackColor = true;
            this.backupDirectoryBrowseButton.Click += new System.EventHandler(this.backupDirectoryBrowseButton_Click);
            // 
            // autoBackupTimeTextBox
            // 
            this.autoBackupTimeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.autoBackupTimeTextBox.Location = new System.Drawing.Point(351, 67);
            this.autoBackupTimeTextBox.Name = "autoBackupTimeTextBox";
            this.autoBackupTimeTextBox.Size = new System.Drawing.Size(160, 20);
            this.autoBackupTimeTextBox.TabIndex = 13;
            this.autoBackupTimeTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.autoBackupTimeTextBox_KeyPress);
            // 
            // autoBackupTimeLabel
            // 
            this.autoBackupTimeLabel.AutoSize = true;
            this.autoBackupTimeLabel.Location = new System.Drawing.Point(248, 70);
            this.autoBackupTimeLabel.Name = "autoBackupTimeLabel";
            this.autoBackupTimeLabel.Size = new System.Drawing.Size(97, 13);
            this.autoBackupTimeLabel.TabIndex = 12;
            this.autoBackupTimeLabel.Text = "Auto-backup Time:";
            // 
            // autoBackupHintLabel
            // 
            this.autoBackupHintLabel.AutoSize = true;
            this.autoBackupHintLabel.Location = new System.Drawing.Point(12, 106);
            this.autoBackupHintLabel.Name = "autoBackupHintLabel";
            this.autoBackupHintLabel.Size = new System.Drawing.Size(228, 13);
            this.autoBackupHintLabel.TabIndex = 14;
            this.autoBackupHintLabel.Text = "Auto-backup Time Format: 06:00, 18:00, 22:00";
            // 
            // maxBackupCountTextBox
            // 
            this.maxBackupCountTextBox.Location = new System.Drawing.Point(119, 68);
            this.maxBackupCountTextBox.Maximum = new decimal(new int[] {
            1073741824,
            0,
            0,
            0});
            this.maxBackupCountTextBox.Name = "maxBackupCountTextBox";
            this.maxBackupCountTextBox.Size = new System.Drawing.Size(67, 20);
            this.maxBackupCountTextBox.TabIndex = 7;
            // 
            // backupDirectory2BrowseButton
            // 
            this.backupDirectory2BrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.backupDirectory2BrowseButton.Location = new System.Drawing.Point(436, 35);
            this.backupDirectory2BrowseButton.Name = "backupDirectory2BrowseButton";
            this.backupDirectory2BrowseButton.Size = new System.Drawing.Size(75, 23);
            this.backupDirectory2BrowseButton.TabIndex = 17;
            this.backupDirectory2BrowseButton.Text = "Browse";
            this.backupDirectory2BrowseButton.UseVisualStyleBackColor = true;
            this.backupDirectory2BrowseButton.Click += new System.EventHandler(this.backupDirectory2BrowseButton_Click);
            // 
            // backupDirectory2TextBox
            // 
            this.backupDirectory2TextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.backupDirectory2TextBox.Location = new System.Drawing.Point(119, 37);
            this.backupDirectory2TextBox.Name = "backupDirectory2TextBox";
            this.backupDirectory2TextBox.Size = new System.Drawing.Size(311, 20);
            this.backupDirectory2TextBox.TabIndex = 16;
            // 
            // backupDirectory2Label
            // 
            this.backupDirectory2Label.AutoSize = true;
            this.backupDirectory2Label.Location = new System.Drawing.Point(12, 40);
            this.backupDirectory2Label.Name = "backupDirectory2Label";
            this.backupDirectory2Label.Size = new System.Drawing.Size(101, 13);
            this.backupDirectory2Label.TabIndex = 15;
            this.backupDirectory2Label.Text = "Backup Directory 2:";
            // 
            // BackupSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(523, 125);
            this.Controls.Add(this.backupDirectory2BrowseButton);
            this.Controls.Add(this.backupDirectory2TextBox);
            this.Controls.Add(this.backupDirectory2Label);
            this.Controls.Add(this.autoBackupHintLabel);
            this.Controls.Add(this.autoBackupTimeTextBox);
            this.Controls.Add(this.autoBackupTimeLabel);
            this.Controls.Add(this.backupDirectoryBrowseButton);
            this.Controls.Add(this.backupDirectoryTextBox);
            this.Controls.Add(this.sizeLabel);
            this.Controls.Add(this.backupDirectoryLabel);
            this.Controls.Add(this.maxBackupCountTextBox);
            this.Controls.Add(this.saveButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BackupSettingsForm";
            this.Text = "Backup Settings";
            ((System.ComponentModel.ISupportInitialize)(this.maxBackupCountTextBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label sizeLabel;
        private System.Windows.Forms.Label backupDirectoryLabel;
        private IntegerUpDown maxBackupCountTextBox;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.TextBox backupDirectoryTextBox;
        private System.Windows.Forms.Button backupDirectoryBrowseButton;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.TextBox autoBackupTimeTextBox;
        private System.Windows.Forms.Label autoBackupTimeLabel;
        private System.Windows.Forms.Label autoBackupHintLabel;
        private System.Windows.Forms.Button backupDirectory2BrowseButton;
        private System.Windows.Forms.TextBox backupDirectory2TextBox;
        private System.Windows.Forms.Label backupDirectory2Label;
    }
}
