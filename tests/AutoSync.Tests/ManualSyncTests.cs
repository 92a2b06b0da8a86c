using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Tools > Manual Re-Sync, Settings > Sync Settings and the Manual mode step buttons
    /// (FileBasedSyncControl).
    /// </summary>
    public class ManualSyncTests
    {
        // A property, not a field: BranchProgram runs in other AppDomains, where this class must
        // not set up the test database.
        private static string Db => TestEnvironment.Database;

        public ManualSyncTests()
        {
            TestEnvironment.Init();
            TestEnvironment.Sql(Db, "DELETE FROM `sync`; DELETE FROM `product`; DELETE FROM `purchasereceivehead`;");
        }

        /// <summary>The sync control of a started form's Branch tab.</summary>
        private static FileBasedSyncControl branchControl(MainForm form)
        {
            return Reflect.Field<TabPage>(form, "_branchToBranchSyncTablePage").Controls.OfType<FileBasedSyncControl>().Single();
        }

        /// <summary>Ticks the named tables of every peer in a sync control, as a click on their boxes does.</summary>
        private static void tick(FileBasedSyncControl control, params string[] tables)
        {
            foreach (var tableView in views(control).SelectMany(x => x).Where(x => tables.Contains(x.Table.TableName)))
                tableView.IsChecked = true;
        }

        /// <summary>The rows of a sync control: one per peer, with its tables under it.</summary>
        private static List<DatabaseView> views(FileBasedSyncControl control)
        {
            return (List<DatabaseView>)typeof(FileBasedSyncControl).GetProperty("DatabaseViewList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
        }

        /// <summary>Clicks a menu item of a started form; password forms get the password, a date
        /// range form the given days, message boxes the answer. Returns the dialogs' texts.</summary>
        private static List<string> clickMenu(MainForm form, string handler, string password, DateTime from = default(DateTime), DateTime to = default(DateTime))
        {
            return Dialogs.Answer(() => Reflect.Click(form, handler), dialog =>
            {
                if (dialog is ProgressForm)
                    return null;
                if (dialog is PasswordConfirmationForm)
                {
                    Reflect.Field<TextBox>(dialog, "passwordTextBox").Text = password;
                    Reflect.Field<Button>(dialog, "okButton").PerformClick();
                    return null;
                }
                if (dialog is DateRangeForm)
                {
                    Reflect.Field<DateTimePicker>(dialog, "fromDateTimePicker").Value = from;
                    Reflect.Field<DateTimePicker>(dialog, "toDateTimePicker").Value = to;
                    return DialogResult.OK;
                }
                if (dialog is SyncSettingsForm)
                {
                    // The designer keeps the Sync Mode box disabled, so a user can't change it;
                    // what it holds is what Save writes.
                    Reflect.Field<ComboBox>(dialog, "syncModeComboBox").SelectedItem = SyncMode.Auto;
                    Reflect.Field<CheckBox>(dialog, "branchesToSyncCheckBox").Checked = true;
                    Reflect.Field<List<DatabaseView>>(dialog, "BranchToSyncDbView").Single(x => x.Database.Wid == 11).IsChecked = true;
                    Reflect.Field<CheckBox>(dialog, "BranchPricesToSyncCheckBox").Checked = true;
                    Reflect.Field<List<DatabaseView>>(dialog, "BranchPriceToSyncDbView").Single(x => x.Database.Wid == 11).IsChecked = true;
                    // Save asks about re-syncing in a message box, which would stop the answering
                    // here, so the click runs after this answer.
                    dialog.BeginInvoke((Action)(() => Reflect.Field<Button>(dialog, "saveButton").PerformClick()));
                    return null;
                }
                return DialogResult.Yes;
            });
        }

        [Fact]
        public void ManualReSyncQueuesTheTickedTablesRowsDatedInTheRangeForTheirBranch()
        {
            // Products carry no branch: only their date picks them.
            TestEnvironment.Sql(Db, @"
                INSERT INTO `purchasereceivehead` (`wid`, `branchid`, `receivedate`) VALUES
                    (1, 10, '2024-03-01 00:00:00'), (2, 10, '2024-03-05 23:59:59'), (3, 10, '2024-02-29 23:59:59'),
                    (4, 10, '2024-03-06 00:00:00'), (5, 11, '2024-03-03 00:00:00');
                INSERT INTO `product` (`wid`, `lastmodifieddate`) VALUES (101, '2024-03-02'), (102, '2024-03-07');");
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                form.Start();

                var dialogs = clickMenu(form, "manualReSyncToolStripMenuItem_Click", "resync");
                Assert.Contains(dialogs, x => x.Contains("Please check at least one item to manually sync."));

                tick(branchControl(form), "purchasereceivehead", "product");
                dialogs = clickMenu(form, "manualReSyncToolStripMenuItem_Click", "resync", new DateTime(2024, 3, 1), new DateTime(2024, 3, 5));

                Assert.Contains(dialogs, x => x.Contains("Manual Re-sync successful!"));
                Assert.Equal("purchasereceivehead\t1\t11\npurchasereceivehead\t2\t11\nproduct\t101\t11",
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

                var dialogs = Dialogs.Answer(() => Reflect.Click(form, "manualReSyncToolStripMenuItem_Click"), dialog =>
                {
                    if (!(dialog is PasswordConfirmationForm))
                        return DialogResult.OK;
                    // The master key is not the re-sync key; the click runs after this answer, as
                    // its message box would stop the answering here.
                    Reflect.Field<TextBox>(dialog, "passwordTextBox").Text = "admin";
                    dialog.BeginInvoke((Action)(() =>
                    {
                        Reflect.Field<Button>(dialog, "okButton").PerformClick();
                        dialog.DialogResult = DialogResult.Cancel;
                    }));
                    return null;
                });

                Assert.Contains(dialogs, x => x.Contains("Invalid password!"));
                Assert.Equal(0, TestEnvironment.Count(Db, "sync"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SyncSettingsSavesItsThreeValuesAndReQueuesProductsWhenBranchPricesChange(bool onAnEmptyTerminalTab)
        {
            TestEnvironment.Sql(Db, "INSERT INTO `product` (`wid`, `lastmodifieddate`) VALUES (101, '2001-01-01'), (102, NOW())");
            // A branch without terminals keeps an empty Terminal tab: nothing there to re-sync.
            var terminalHostname = typeof(UserSettings).GetProperty("TerminalFileServerHostname");
            if (onAnEmptyTerminalTab)
            {
                TestEnvironment.Sql(Db, "DELETE FROM `terminal`");
                terminalHostname.SetValue(UserSettings.Instance, "127.0.0.1:" + SyncServer.FreePort());
            }
            var settingsFile = Path.Combine(TestEnvironment.BaseDirectory, "Settings.xml");
            try
            {
                using (var form = new MainForm())
                {
                    Assert.True(form.RunCheckers());
                    form.Start();
                    if (onAnEmptyTerminalTab)
                        Reflect.Field<TabControl>(form, "_syncTabControl").SelectedTab = Reflect.Field<TabPage>(form, "_branchToTerminalSyncTablePage");

                    var dialogs = clickMenu(form, "syncSettingsToolStripMenuItem_Click", "admin");

                    Assert.Contains(dialogs, x => x.Contains("Re-sync products to all branches"));
                    Assert.Equal(!onAnEmptyTerminalTab, dialogs.Any(x => x.Contains("Manual Re-sync successful!")));
                    Assert.True(form.RestartFlag);
                }
                var application = XDocument.Load(settingsFile).Root.Element("Application");
                Assert.Equal(new[] { "0", "11", "11" }, new[] { "SyncMode", "BranchesToSync", "BranchPricesToSync" }.Select(x => application.Element(x).Value));
                Assert.Equal(onAnEmptyTerminalTab ? "" : "product\t101\t11\nproduct\t102\t11", TestEnvironment.Sql(Db, "SELECT `tablename`, `wid`, `branchid` FROM `sync` ORDER BY `wid`"));
            }
            finally
            {
                terminalHostname.SetValue(UserSettings.Instance, "");
                if (onAnEmptyTerminalTab)
                    TestEnvironment.Sql(Db, "INSERT INTO `terminal` (`wid`, `terminalno`, `branchid`, `sqlserver`, `sqlport`, `sqldatabase`, `sqlusername`, `sqlpassword`) " +
                        "VALUES (1, 1, 10, '127.0.0.1', '3306', 'autosyncpos1', 'autosync', 'autosync')");
                // Back to the test settings, in memory and in the file.
                UserSettings.Instance.SyncMode = SyncMode.Manual;
                UserSettings.Instance.BranchesToSync = new int[0];
                UserSettings.Instance.BranchPricesToSync = new int[0];
                UserSettings.Instance.Save("SyncMode", "BranchesToSync", "BranchPricesToSync");
            }
        }

        /// <summary>
        /// A branch install started in an AppDomain of its own, whose folder holds the program
        /// and its Settings.xml: the settings and the local database are statics of the program.
        /// </summary>
        public class BranchProgram : MarshalByRefObject
        {
            private MainForm form;

            public BranchProgram()
            {
                form = new MainForm();
                if (!form.RunCheckers())
                    throw new InvalidOperationException("RunCheckers failed");
                form.Start();
            }

            /// <summary>Shows the form, ticks a table of the peer in its Branch tab and presses the
            /// buttons in turn, answering message boxes with No. Returns the table's Generate, Upload,
            /// Download and Patch status cells after each press.</summary>
            public List<string> Press(string table, params string[] buttons)
            {
                var control = branchControl(form);
                tick(control, table);
                var row = views(control).SelectMany(x => x).Single(x => x.Table.TableName == table);
                var statuses = new List<string>();
                Dialogs.Answer(() =>
                {
                    form.Show();
                    foreach (var button in buttons)
                    {
                        Reflect.Field<Button>(control, button).PerformClick();
                        statuses.Add(string.Join("|", row.FetcherStatus, row.UploaderStatus, row.DownloaderStatus, row.PatcherStatus));
                    }
                }, dialog => dialog is MainForm || dialog is ProgressForm ? (DialogResult?)null : DialogResult.No);
                return statuses;
            }
        }

        /// <summary>
        /// Branches 10 and 11, each started in an AppDomain of its own on its own database, with
        /// a file server between them; two purchase receipts of branch 10 are queued for 11.
        /// Presses the buttons at 10, then at 11, with purchasereceivehead ticked; returns each
        /// press's status cells of that row.
        /// </summary>
        private static List<string> pressAt10And11(string manualSyncMode, string[] at10, string[] at11)
        {
            var port = SyncServer.FreePort();
            var root = Path.Combine(Path.GetTempPath(), Db + "-manual-sync");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            var server = new AutoSync.Stubs.FileServer(port, Path.Combine(root, "fileserver"), "autosync", "autosync");
            server.Start();
            var domains = new List<AppDomain>();
            try
            {
                BranchProgram start(int id)
                {
                    var folder = Path.Combine(root, "b" + id);
                    Directory.CreateDirectory(folder);
                    foreach (var file in Directory.GetFiles(TestEnvironment.BaseDirectory).Where(x => x.EndsWith(".dll") || x.EndsWith(".exe") || x.EndsWith(".config")))
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                    TestEnvironment.CreateDatabase(Db + "_b" + id, id);
                    TestEnvironment.WriteSettings(folder, Db + "_b" + id, id, new Dictionary<string, string>
                    {
                        { "SyncMode", "1" },
                        { "ManualSyncMode", manualSyncMode },
                        { "DataDirectory", Path.Combine(folder, "data") },
                        { "FileServerHostname", "127.0.0.1:" + port }
                    });
                    var domain = AppDomain.CreateDomain("branch " + id, null, new AppDomainSetup
                        { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "AutoSync.Tests.dll.config") });
                    domains.Add(domain);
                    return (BranchProgram)domain.CreateInstanceAndUnwrap(typeof(BranchProgram).Assembly.FullName, typeof(BranchProgram).FullName);
                }

                var branch10 = start(10);
                var branch11 = start(11);
                TestEnvironment.Sql(Db + "_b10", @"
                    INSERT INTO `purchasereceivehead` (`wid`, `branchid`, `receivedate`) VALUES (1, 10, '2024-03-01'), (2, 10, '2024-03-02');
                    INSERT INTO `purchasereceivedetail` (`wid`, `headid`, `productid`, `quantity`) VALUES (1, 1, 101, 5), (2, 2, 102, 7);
                    INSERT INTO `sync` (`tablename`, `wid`, `branchid`) VALUES ('purchasereceivehead', 1, 11), ('purchasereceivehead', 2, 11);");

                var statuses = branch10.Press("purchasereceivehead", at10);
                Assert.Equal(0, TestEnvironment.Count(Db + "_b10", "sync"));
                statuses.AddRange(branch11.Press("purchasereceivehead", at11));
                Assert.Equal("1\t10\t2024-03-01 00:00:00\n2\t10\t2024-03-02 00:00:00",
                    TestEnvironment.Sql(Db + "_b11", "SELECT `wid`, `branchid`, `receivedate` FROM `purchasereceivehead` ORDER BY `wid`"));
                Assert.Equal("1\t101\t5.0000\n2\t102\t7.0000",
                    TestEnvironment.Sql(Db + "_b11", "SELECT `headid`, `productid`, `quantity` FROM `purchasereceivedetail` ORDER BY `headid`"));
                return statuses;
            }
            finally
            {
                domains.ForEach(AppDomain.Unload);
                server.Stop();
            }
        }

        [Fact]
        public void GenerateAndUploadAtOneBranchThenDownloadAndPatchAtTheOtherMoveTheTickedTablesQueuedRows()
        {
            var statuses = pressAt10And11("0", new[] { "fetchButton", "uploadButton" }, new[] { "downloadButton", "patchButton" });

            // Generate | Upload | Download | Patch, as Refresh fills them after each step: the
            // generated package waits for upload, the downloaded one for patching.
            Assert.Matches(@"^\|\d+ B \|\|$", statuses[0]);
            Assert.Equal("|||", statuses[1]);
            Assert.Matches(@"^\|\|\|\d+ B $", statuses[2]);
            Assert.Equal("|||", statuses[3]);
        }

        [Fact]
        public void SendAtOneBranchThenReceiveAtTheOtherMoveTheTickedTablesQueuedRows()
        {
            pressAt10And11("1", new[] { "sendButton" }, new[] { "receiveButton" });
        }
    }
}
