/*
 * Lets the user view and change three keys kept in UserSettings.Instance. The constructor fills
 * the masked text boxes with the stored values, and Save writes the edited text back and closes
 * the form.
 */
using System;
using System.Windows.Forms;

namespace AutoSync.Views
{
    public partial class PasswordSettingsForm : Form
    {
        public PasswordSettingsForm()
        {
            InitializeComponent();
            this.masterKeyTextBox.Text = UserSettings.Instance.MasterKey;
            this.backupKeyTextBox.Text = UserSettings.Instance.BackupKey;
            this.manualResyncKeyTextBox.Text = UserSettings.Instance.ManualResyncKey;
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            UserSettings.Instance.MasterKey = this.masterKeyTextBox.Text;
            UserSettings.Instance.BackupKey = this.backupKeyTextBox.Text;
            UserSettings.Instance.ManualResyncKey = this.manualResyncKeyTextBox.Text;
            // Only the three keys are written; other settings are not saved by this form.
            UserSettings.Instance.Save("MasterKey", "BackupKey", "ManualResyncKey");

            // Closing the window any other way leaves UserSettings as it was, because values are
            // copied back only in this handler.
            this.Close();
        }
    }
}
