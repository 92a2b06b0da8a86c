namespace AutoSync.Views
{
    partial class PasswordSettingsForm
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
            this.masterKeyLabel = new System.Windows.Forms.Label();
            this.masterKeyTextBox = new System.Windows.Forms.TextBox();
            this.backupKeyLabel = new System.Windows.Forms.Label();
            this.backupKeyTextBox = new System.Windows.Forms.TextBox();
            this.manualResyncKeyLabel = new System.Windows.Forms.Label();
            this.manualResyncKeyTextBox = new System.Windows.Forms.TextBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // masterKeyLabel
            // 
            this.masterKeyLabel.AutoSize = true;
            this.masterKeyLabel.Location = new System.Drawing.Point(12, 15);
            this.masterKeyLabel.Name = "masterKeyLabel";
            this.masterKeyLabel.Size = new System.Drawing.Size(63, 13);
            this.masterKeyLabel.TabIndex = 4;
            this.masterKeyLabel.Text = "Master Key:";
            // 
            // masterKeyTextBox
            // 
            this.masterKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.masterKeyTextBox.Location = new System.Drawing.Point(119, 12);
            this.masterKeyTextBox.Name = "masterKeyTextBox";
            this.masterKeyTextBox.Size = new System.Drawing.Size(203, 20);
            this.masterKeyTextBox.TabIndex = 0;
            this.masterKeyTextBox.UseSystemPasswordChar = true;
            // 
            // backupKeyLabel
            // 
            this.backupKeyLabel.AutoSize = true;
            this.backupKeyLabel.Location = new System.Drawing.Point(12, 41);
            this.backupKeyLabel.Name = "backupKeyLabel";
            this.backupKeyLabel.Size = new System.Drawing.Size(68, 13);
            this.backupKeyLabel.TabIndex = 5;
            this.backupKeyLabel.Text = "Backup Key:";
            // 
            // backupKeyTextBox
            // 
            this.backupKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.backupKeyTextBox.Location = new System.Drawing.Point(119, 38);
            this.backupKeyTextBox.Name = "backupKeyTextBox";
            this.backupKeyTextBox.Size = new System.Drawing.Size(203, 20);
            this.backupKeyTextBox.TabIndex = 1;
            this.backupKeyTextBox.UseSystemPasswordChar = true;
            // 
            // manualResyncKeyLabel
            // 
            this.manualResyncKeyLabel.AutoSize = true;
            this.manualResyncKeyLabel.Location = new System.Drawing.Point(12, 67);
            this.manualResyncKeyLabel.Name = "manualResyncKeyLabel";
            this.manualResyncKeyLabel.Size = new System.Drawing.Size(101, 13);
            this.manualResyncKeyLabel.TabIndex = 6;
            this.manualResyncKeyLabel.Text = "Manual Re-sync Key:";
            // 
            // manualResyncKeyTextBox
            // 
            this.manualResyncKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.manualResyncKeyTextBox.Location = new System.Drawing.Point(119, 64);
            this.manualResyncKeyTextBox.Name = "manualResyncKeyTextBox";
            this.manualResyncKeyTextBox.Size = new System.Drawing.Size(203, 20);
            this.manualResyncKeyTextBox.TabIndex = 2;
            this.manualResyncKeyTextBox.UseSystemPasswordChar = true;
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.Location = new System.Drawing.Point(247, 93);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 3;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // PasswordSettingsForm
            // 
            this.AcceptButton = this.saveButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(334, 125);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.manualResyncKeyTextBox);
            this.Controls.Add(this.manualResyncKeyLabel);
            this.Controls.Add(this.backupKeyTextBox);
            this.Controls.Add(this.backupKeyLabel);
            this.Controls.Add(this.masterKeyTextBox);
            this.Controls.Add(this.masterKeyLabel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordSettingsForm";
            this.Text = "Password Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label masterKeyLabel;
        private System.Windows.Forms.TextBox masterKeyTextBox;
        private System.Windows.Forms.Label backupKeyLabel;
        private System.Windows.Forms.TextBox backupKeyTextBox;
        private System.Windows.Forms.Label manualResyncKeyLabel;
        private System.Windows.Forms.TextBox manualResyncKeyTextBox;
        private System.Windows.Forms.Button saveButton;
    }
}
