/*
 * Loads the backup settings from UserSettings.Instance into the form's controls, checks them when
 * Save is clicked, writes them back and persists the four changed keys before closing. The two
 * Browse buttons share one folder dialog and fill their own text box. The time box gets a key
 * filter, but Save still checks its full contents.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AutoSync.Views
{
    public partial class BackupSettingsForm : Form
    {

        public BackupSettingsForm()
        {
            // InitializeComponent must run first because it creates the controls filled below.
            InitializeComponent();
            this.backupDirectoryTextBox.Text = UserSettings.Instance.InitialBackupDirectory;
            this.backupDirectory2TextBox.Text = UserSettings.Instance.BackupDirectory;
            this.maxBackupCountTextBox.Value = UserSettings.Instance.MaxBackupCount;
            this.autoBackupTimeTextBox.Text = UserSettings.Instance.BackupTime;
            // In Manual sync mode the time controls are only hidden, so their text is still
            // loaded, checked and saved.
            if (UserSettings.Instance.SyncMode == SyncMode.Manual) {
                autoBackupTimeTextBox.Visible = false;
                 autoBackupTimeLabel.Visible = false;
                 autoBackupHintLabel.Visible = false;
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // A path DirectoryInfo rejects makes the constructor throw into the outer catch.
                // Create failures are swallowed, so a well-formed path that cannot be created is
                // still accepted.
                var dir = new DirectoryInfo(this.backupDirectoryTextBox.Text);
                try
                {
                    dir.Create();
                }
                catch { }
                // Stores the absolute path with a trailing backslash, so "D:\backups" becomes
                // "D:\backups\".
                this.backupDirectoryTextBox.Text = dir.FullName + "\\";
            }
            catch
            {
                MessageBox.Show("Invalid backup directory!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The second directory is optional, and when left empty it is saved as empty.
            if (!backupDirectory2TextBox.Text.Equals(""))
            {
                try
                {
                    var dir = new DirectoryInfo(this.backupDirectory2TextBox.Text);
                    try
                    {
                        dir.Create();
                    } catch { }
                    this.backupDirectory2TextBox.Text = dir.FullName + "\\";
                }
                catch
                {
                    MessageBox.Show("Invalid backup directory 2!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            if (autoBackupTimeTextBox.Text.Length!=0) {
                bool timeIsWrongFormat = false;
                // For "06:00, 18:30", each comma piece is trimmed and split on the colon into
                // ["06","00"] and ["18","30"], and both pass. A trailing comma leaves an empty
                // piece with one part, which fails.
                string[] times = autoBackupTimeTextBox.Text.Split(',');
                foreach (string time in times) {
                    string[] hourMinute = time.Trim().Split(':');
                    if (hourMinute.Length != 2) {
                        timeIsWrongFormat = true;
                        break;
                    }

                    int hour = 0;
                    int minute = 0;

                    // A part that is not a number, an hour outside 0-23 or a minute outside 0-59
                    // fails.
                    if (!Int32.TryParse(hourMinute[0], out hour) || !Int32.TryParse(hourMinute[1], out minute) ||
                        hour<0 || hour>23 || minute<0 || minute>59) {
                        timeIsWrongFormat = true;
                    break;
                    }
                }
                if (timeIsWrongFormat) {
                MessageBox.Show("Invalid auto-backup time format!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Nothing is written until every check passes, so an earlier return leaves the stored
            // settings unchanged.
            UserSettings.Instance.InitialBackupDirectory = this.backupDirectoryTextBox.Text;
            UserSettings.Instance.BackupDirectory = this.backupDirectory2TextBox.Text;
            UserSettings.Instance.BackupTime = this.autoBackupTimeTextBox.Text;

            UserSettings.Instance.MaxBackupCount = (int) maxBackupCountTextBox.Value;
            // Save receives the names of the four properties set just above.
            UserSettings.Instance.Save(new String[]{ "InitialBackupDirectory", "BackupDirectory", "MaxBackupCount", "BackupTime" });

            this.Close();
        }

        private void backupDirectoryBrowseButton_Click(object sender, EventArgs e)
        {
            // The dialog opens at the saved directory, not at the text now in the box.
            this.folderBrowserDialog1.SelectedPath = UserSettings.Instance.InitialBackupDirectory;
            // A cancelled dialog leaves the box as it is.
            if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                this.backupDirectoryTextBox.Text = this.folderBrowserDialog1.SelectedPath + "\\";

        }

        private void backupDirectory2BrowseButton_Click(object sender, EventArgs e)
        {
            this.folderBrowserDialog1.SelectedPath = UserSettings.Instance.BackupDirectory;
            if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                this.backupDirectory2TextBox.Text = this.folderBrowserDialog1.SelectedPath + "\\";

        }

        private void autoBackupTimeTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            char number = e.KeyChar;

            if ((number < '0' || number > '9') && number != 44 && number != 8 && number != 32 && number!=58) // digits, comma, backspace, space, colon
            {
                // Handled drops the typed character; pasted text skips this filter, so Save
                // validates again.
                e.Handled = true;
            }
        }
    }
}
