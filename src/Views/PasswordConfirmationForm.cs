using System;
using System.Drawing;
using System.Windows.Forms;
using AutoSync.Helpers;
using MySql.Data.MySqlClient;

namespace AutoSync.Views
{
    /// <summary>
    /// Asks for a password before a protected action. ShowDialog returns OK only for a valid
    /// entry; a wrong entry shows a message and keeps the dialog open.
    /// </summary>
    public partial class PasswordConfirmationForm : Form
    {
        private readonly bool checkKey;
        private readonly string key;

        /// <summary>
        /// The wid of the POS user who confirmed (user name mode only); null until then.
        /// </summary>
        public string UserId { get; private set; }

        /// <param name="checkKey">true: one password checked against key, or against MasterKey
        /// when no key is passed. false: a POS user name and password checked against the
        /// local `user` table.</param>
        public PasswordConfirmationForm(string title, string okText, bool checkKey, string key = null)
        {
            InitializeComponent();
            this.Text = title;
            this.okButton.Text = okText;
            this.checkKey = checkKey;
            this.key = key;

            // A key check needs no user name: its row goes and the password row takes its place.
            if (checkKey)
            {
                int rowHeight = this.passwordTextBox.Top - this.userNameTextBox.Top;
                this.userNameLabel.Visible = false;
                this.userNameTextBox.Visible = false;
                this.passwordLabel.Top -= rowHeight;
                this.passwordTextBox.Top -= rowHeight;
                this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height - rowHeight);
                this.ActiveControl = this.passwordTextBox;
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            bool isValid;
            if (checkKey)
            {
                var expected = key ?? UserSettings.Instance.MasterKey;
                isValid = passwordTextBox.Text == expected;
            }
            else
            {
                UserId = findUserId(userNameTextBox.Text, passwordTextBox.Text);
                isValid = UserId != null;
            }

            if (!isValid)
            {
                MessageBox.Show(checkKey ? "Invalid password!" : "Invalid user name or password!", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                passwordTextBox.Clear();
                passwordTextBox.Focus();
                return;
            }

            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns the wid of the local `user` row with this user name and password, or null. The
        /// password is compared here, case-sensitively, as the POS stores it (plain text).
        /// </summary>
        private static string findUserId(string userName, string password)
        {
            using (var connection = new MySqlConnection(WelrinexDbHelper.GenerateConnectionString()))
            using (var command = new MySqlCommand("SELECT `wid`, `password` FROM `user` WHERE `username` = @username", connection))
            {
                command.Parameters.AddWithValue("@username", userName);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader["password"].ToString() == password)
                        {
                            return reader["wid"].ToString();
                        }
                    }
                }
            }
            return null;
        }
    }
}
