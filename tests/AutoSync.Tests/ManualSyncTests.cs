using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Tools > Manual Re-Sync (J5), Settings > Sync Settings (J6) and the Manual mode step
    /// buttons (J4).
    /// </summary>
    public class ManualSyncTests
    {
        private static readonly string Db = TestEnvironment.Database;

        public ManualSyncTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Sql(Db, "DELETE FROM `sync`; DELETE FROM `product`; DELETE FROM `purchasereceivehead`;");
        }

        private static T field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>The sync control of a started form's Branch tab.</summary>
        private static FileBasedSyncControl branchControl(MainForm form)
        {
            return field<TabPage>(form, "_branchToBranchSyncTablePage").Controls.OfType<FileBasedSyncControl>().Single();
        }

        /// <summary>Ticks the named tables of every peer in a sync control, as a click on their boxes does.</summary>
        private static void tick(FileBasedSyncControl control, params string[] tables)
        {
            var views = (List<DatabaseView>)typeof(FileBasedSyncControl).GetProperty("DatabaseViewList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
            foreach (var tableView in views.SelectMany(x => x).Where(x => tables.Contains(x.Table.TableName)))
                tableView.IsChecked = true;
        }

        /// <summary>Clicks a menu item of a started form; password forms get the password, a date
        /// range form the given days, message boxes the answer. Returns the dialogs' texts.</summary>
        private static List<string> clickMenu(MainForm form, string handler, string password, DateTime from = default(DateTime), DateTime to = default(DateTime))
        {
            return Dialogs.Answer(() => typeof(MainForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { null, EventArgs.Empty }), dialog =>
            {
                if (dialog is ProgressForm)
                    return null;
                if (dialog is PasswordConfirmationForm)
                {
                    field<TextBox>(dialog, "passwordTextBox").Text = password;
                    field<Button>(dialog, "okButton").PerformClick();
                    return null;
                }
                if (dialog is DateRangeForm)
                {
                    field<DateTimePicker>(dialog, "fromDateTimePicker").Value = from;
                    field<DateTimePicker>(dialog, "toDateTimePicker").Value = to;
                    return DialogResult.OK;
                }
                if (dialog is SyncSettingsForm)
                {
                    field<ComboBox>(dialog, "syncModeComboBox").SelectedItem = SyncMode.Auto;
                    field<CheckBox>(dialog, "branchesToSyncCheckBox").Checked = true;
                    field<List<DatabaseView>>(dialog, "BranchToSyncDbView").Single(x => x.Database.Wid == 11).IsChecked = true;
                    field<CheckBox>(dialog, "BranchPricesToSyncCheckBox").Checked = true;
                    field<List<DatabaseView>>(dialog, "BranchPriceToSyncDbView").Single(x => x.Database.Wid == 11).IsChecked = true;
                    // Save asks about re-syncing in a message box, which would stop the answering
                    // here, so the click runs after this answer.
                    dialog.BeginInvoke((Action)(() => field<Button>(dialog, "saveButton").PerformClick()));
                    return null;
                }
                return DialogResult.Yes;
            });
        }

        [Fact]
        public void ManualReSyncQueuesTheTickedTablesRowsDatedInTheRangeForTheirBranch()
        {
            TestEnvironment.Sql(Db, @"
                INSERT INTO `purchasereceivehead` (`wid`, `branchid`, `receivedate`) VALUES
                    (1, 10, '2024-03-01 00:00:00'), (2, 10, '2024-03-05 23:59:59'), (3, 10, '2024-02-29 23:59:59'),
                    (4, 10, '2024-03-06 00:00:00'), (5, 11, '2024-03-03 00:00:00');");
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                form.Start();

                var dialogs = clickMenu(form, "manualReSyncToolStripMenuItem_Click", "resync");
                Assert.Contains(dialogs, x => x.Contains("Please check at least one item to manually sync."));

                tick(branchControl(form), "purchasereceivehead");
                dialogs = clickMenu(form, "manualReSyncToolStripMenuItem_Click", "resync", new DateTime(2024, 3, 1), new DateTime(2024, 3, 5));

                Assert.Contains(dialogs, x => x.Contains("Manual Re-sync successful!"));
                Assert.Equal("purchasereceivehead\t1\t11\npurchasereceivehead\t2\t11",
                    TestEnvironment.Sql(Db, "SELECT `tablename`, `wid`, `branchid` FROM `sync` ORDER BY `wid`"));
            }
        }

        [Fact]
        public void ManualReSyncWithAWrongPasswordQueuesNothing()
        {
            TestEnvironment.Sql(Db, "INSERT INTO `product` (`wid`, `lastmodifieddate`) VALUES (101, NOW())");
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                form.Start();
                tick(branchControl(form), "product");

                var dialogs = Dialogs.Answer(() => typeof(MainForm).GetMethod("manualReSyncToolStripMenuItem_Click", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { null, EventArgs.Empty }), dialog =>
                {
                    if (!(dialog is PasswordConfirmationForm))
                        return DialogResult.OK;
                    // The master key is not the re-sync key; the click runs after this answer, as
                    // its message box would stop the answering here.
                    field<TextBox>(dialog, "passwordTextBox").Text = "admin";
                    dialog.BeginInvoke((Action)(() =>
                    {
                        field<Button>(dialog, "okButton").PerformClick();
                        dialog.DialogResult = DialogResult.Cancel;
                    }));
                    return null;
                });

                Assert.Contains(dialogs, x => x.Contains("Invalid password!"));
                Assert.Equal(0, TestEnvironment.Count(Db, "sync"));
            }
        }

        [Fact]
        public void SyncSettingsSavesItsThreeValuesAndReQueuesProductsWhenBranchPricesChange()
        {
            TestEnvironment.Sql(Db, "INSERT INTO `product` (`wid`, `lastmodifieddate`) VALUES (101, '2001-01-01'), (102, NOW())");
            var settingsFile = Path.Combine(TestEnvironment.BaseDirectory, "Settings.xml");
            try
            {
                using (var form = new MainForm())
                {
                    Assert.True(form.RunCheckers());
                    form.Start();

                    var dialogs = clickMenu(form, "syncSettingsToolStripMenuItem_Click", "admin");

                    Assert.Contains(dialogs, x => x.Contains("Re-sync products to all branches"));
                    Assert.Contains(dialogs, x => x.Contains("Manual Re-sync successful!"));
                    Assert.True(form.RestartFlag);
                }
                var application = XDocument.Load(settingsFile).Root.Element("Application");
                Assert.Equal(new[] { "0", "11", "11" }, new[] { "SyncMode", "BranchesToSync", "BranchPricesToSync" }.Select(x => application.Element(x).Value));
                Assert.Equal("product\t101\t11\nproduct\t102\t11", TestEnvironment.Sql(Db, "SELECT `tablename`, `wid`, `branchid` FROM `sync` ORDER BY `wid`"));
            }
            finally
            {
                // Back to the test settings, in memory and in the file.
                UserSettings.Instance.SyncMode = SyncMode.Manual;
                UserSettings.Instance.BranchesToSync = new int[0];
                UserSettings.Instance.BranchPricesToSync = new int[0];
                UserSettings.Instance.Save("SyncMode", "BranchesToSync", "BranchPricesToSync");
            }
        }
    }
}
