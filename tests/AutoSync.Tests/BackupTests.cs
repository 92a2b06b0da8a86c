/*
 * Drives the backup features of MainForm end to end: Backup Database, the timer-driven scheduled
 * backup, Backup Settings, the reminder offered at start and two helpers of
 * BackupBackgroundWorker. Each test gets a fresh instance. Its constructor snapshots the
 * UserSettings named in Saved and points both backup folders into a new temporary root. Its
 * Dispose restores and saves those settings and deletes that root. Private handlers, fields and
 * methods are reached by reflection through Reflect, Call and Set. Dialogs.Answer runs an action
 * and lets a callback answer each dialog it shows, with a DialogResult or with null to leave the
 * dialog alone, and the message strings it returns are what the tests search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using AutoSync.BackgroundWorkers;
using AutoSync.Views;
using Ionic.Zip;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Backup Database, the scheduled backup, Backup Settings and the backup reminder at start.
    /// Each test backs up into folders of its own and puts the backup settings back.
    /// </summary>
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// Lets reflection find private and static members as well as public ones; used by Call and
        /// to read the BackupFileRegex property.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Every UserSettings property a test sets must be listed here, or its changed value
        /// outlives the test, because only these names are snapshotted and restored.
        /// </summary>
        private static readonly string[] Saved = { "InitialBackupDirectory", "BackupDirectory", "MaxBackupCount", "BackupTime", "AutoBackup", "SyncMode", "NotifyLastBackupDays" };

        private readonly Dictionary<string, object> saved;
        /// <summary>
        /// A new GUID per instance, and xUnit builds one instance per test, so no two tests share
        /// backup folders; Dispose deletes the whole tree.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "autosync-backup-" + Guid.NewGuid().ToString("N"));
        private readonly string initialFolder, copyFolder;
        /// <summary>
        /// Backup names in these tests are this prefix, a yyyyMMddHHmmss stamp and ".zip"; names
        /// with another database part are used to show they are ignored.
        /// </summary>
        private readonly string prefix = "AutosyncBackup_" + TestEnvironment.Database + "_10_";

        public BackupTests()
        {
            TestEnvironment.Init();
            // Read before the two Set calls below, so Dispose puts back the values from before the
            // test rather than the temporary folders.
            saved = Saved.ToDictionary(x => x, x => typeof(UserSettings).GetProperty(x).GetValue(UserSettings.Instance));
            // Folders are kept with a trailing backslash, the form that Settings.xml is asserted
            // to hold; CreateZip trims it before combining.
            initialFolder = Path.Combine(root, "dumps") + "\\";
            copyFolder = Path.Combine(root, "copy") + "\\";
            Directory.CreateDirectory(initialFolder);
            Directory.CreateDirectory(copyFolder);
            Set("InitialBackupDirectory", initialFolder);
            Set("BackupDirectory", copyFolder);
        }

        public void Dispose()
        {
            foreach (var pair in saved)
                Set(pair.Key, pair.Value);
            // The restored values are saved under the same list of names, so later tests start
            // from the saved state rather than from what this test left.
            UserSettings.Instance.Save(Saved);
            Directory.Delete(root, true);
        }

        private static void Set(string setting, object value)
        {
            // The boxed value must match the property's type, e.g. an int for MaxBackupCount, or
            // SetValue throws.
            typeof(UserSettings).GetProperty(setting).SetValue(UserSettings.Instance, value);
        }

        private static object Call(object target, string method, params object[] args)
        {
            // GetMethod by name throws if the name is overloaded, and any exception from the
            // method comes back wrapped in a TargetInvocationException.
            return target.GetType().GetMethod(method, Any).Invoke(target, args);
        }

        /// <summary>Types the BackupKey into a password form and presses its OK button.</summary>
        private static DialogResult? EnterBackupKey(Form form)
        {
            Reflect.Field<TextBox>(form, "passwordTextBox").Text = UserSettings.Instance.BackupKey;
            Reflect.Field<Button>(form, "okButton").PerformClick();
            // Null because clicking OK closes the form itself.
            return null;
        }

        /// <summary>Answers Yes to the warning and the BackupKey to the password, and lets the backup run.</summary>
        private static DialogResult? RunBackup(Form form)
        {
            // The password prompt gets the key, the progress form is left to finish, and every
            // other dialog, the warning as well as the result message, gets Yes.
            if (form is PasswordConfirmationForm)
                return EnterBackupKey(form);
            if (form is ProgressForm)
                return null;
            return DialogResult.Yes;
        }

        private string[] Zips(string folder)
        {
            // Ordinal order puts names with one prefix in date order, which the tests index by
            // position.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        private void CreateZip(string folder, string name)
        {
            // An empty file is enough, as only the file names are examined.
            File.WriteAllText(Path.Combine(folder.TrimEnd('\\'), name), "");
        }

        [Fact]
        public void BackupDatabaseStopsSyncZipsEveryTableAndKeepsMaxBackupCount()
        {
            Set("SyncMode", SyncMode.Auto);
            Set("MaxBackupCount", 2);
            CreateZip(copyFolder, prefix + "20200101100000.zip");
            CreateZip(copyFolder, prefix + "20200102100000.zip");
            CreateZip(copyFolder, "AutosyncBackup_otherdb_10_20190101100000.zip");
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                form.Start();
                var controls = Reflect.Field<List<FileBasedSyncControl>>(form, "fileBasedSyncControlList");
                // Nullable so Assert.True also fails when no "Backing Up Database" progress form
                // was ever seen.
                bool? stoppedDuringBackup = null;
                try
                {
                    var dialogs = Dialogs.Answer(() => Reflect.Click(form, "backupDatabaseToolStripMenuItem_Click"), dialog =>
                    {
                        if (dialog is ProgressForm && dialog.Text == "Backing Up Database")
                            stoppedDuringBackup = controls.All(x => x.TotalStoppedWorker == x.BackgroundWorkers.Count);
                        return RunBackup(dialog);
                    });

                    Assert.Contains(dialogs, x => x.Contains("Backup database successful!"));
                    Assert.True(stoppedDuringBackup);
                    Assert.All(controls, x => Assert.True(Reflect.Field<bool>(x, "reRunBackgroundWorker")));
                }
                finally
                {
                    // Stops the workers started by form.Start, so they do not keep running after
                    // the test.
                    controls.ForEach(x => x.StopBackgroundWorkers());
                }
            }

            var zips = Zips(copyFolder);
            // With MaxBackupCount 2 there are two old zips plus the new one, so the 20200101 zip
            // is pruned; the otherdb zip is not counted and stays, leaving three files.
            Assert.Equal(3, zips.Length);
            Assert.Equal(prefix + "20200102100000.zip", zips[0]);
            // The new backup is the only file in the initial folder and has the same name as the
            // one copied to the second folder.
            Assert.Equal(zips[1], Zips(initialFolder).Single());
            Assert.Equal("AutosyncBackup_otherdb_10_20190101100000.zip", zips[2]);
            // One "<table>.sql" is expected per table; Trim removes any carriage return left by
            // splitting on '\n'.
            var tables = TestEnvironment.Sql(TestEnvironment.Database, "SHOW TABLES").Split('\n').Select(x => x.Trim() + ".sql");
            using (var zip = ZipFile.Read(Path.Combine(copyFolder.TrimEnd('\\'), zips[1])))
            {
                Assert.Equal(tables.Concat(new[] { "_routines_and_events.sql" }).OrderBy(x => x), zip.EntryFileNames.OrderBy(x => x));
                Assert.Contains("INSERT INTO `config`", new StreamReader(zip["config.sql"].OpenReader()).ReadToEnd());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ScheduledBackupStartsAtItsBackupTimeWhenAutoBackupIsOn(bool autoBackup)
        {
            // Both ticks below fall in one minute.
            if (DateTime.Now.Second > 40)
                System.Threading.Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            // Past second 40 the sleep lasts until just after the next minute, e.g. at second 45
            // it waits 16 s, so now and both ticks share one H:mm.
            var now = DateTime.Now;
            Set("AutoBackup", autoBackup);
            // The current minute is the second entry of a comma-separated list, e.g. "3:15,9:05";
            // "H" gives no leading zero for hours below 10.
            Set("BackupTime", "3:15," + now.ToString("H:mm"));
            using (var form = new MainForm())
            {
                // The 30 s timer ticks twice in the minute; the second tick starts no other backup.
                var dialogs = Dialogs.Answer(() =>
                {
                    Reflect.Click(form, "_runningTimer_Tick");
                    Reflect.Click(form, "_runningTimer_Tick");
                }, RunBackup);

                // One success message and one zip when AutoBackup is on, showing the second tick
                // started nothing; none at all when it is off.
                Assert.Equal(autoBackup ? 1 : 0, dialogs.Count(x => x.Contains("Backup database successful!")));
                Assert.Equal(autoBackup ? 1 : 0, Zips(copyFolder).Length);
            }
        }

        [Fact]
        public void BackupWithATableThatFailsToDumpFailsAndPrunesNothing()
        {
            Set("MaxBackupCount", 1);
            CreateZip(copyFolder, prefix + "20200101100000.zip");
            // Dropping the table leaves a view that cannot be read, so dumping it fails.
            TestEnvironment.Sql(TestEnvironment.Database, "CREATE TABLE `gone` (`id` INT); CREATE VIEW `broken` AS SELECT `id` FROM `gone`; DROP TABLE `gone`;");
            try
            {
                using (var form = new MainForm())
                {
                    var dialogs = Dialogs.Answer(() => Reflect.Click(form, "backupDatabaseToolStripMenuItem_Click"), RunBackup);

                    // MaxBackupCount is 1, so a backup that went on to pruning would delete the
                    // existing zip; its survival and the empty initial folder show the failed
                    // backup left nothing behind.
                    Assert.Contains(dialogs, x => x.Contains("Backup database failed!"));
                }
            }
            finally
            {
                // In finally so the broken view cannot make later tests' backups fail.
                TestEnvironment.Sql(TestEnvironment.Database, "DROP VIEW `broken`");
            }
            Assert.Empty(Zips(initialFolder));
            Assert.Equal(new[] { prefix + "20200101100000.zip" }, Zips(copyFolder));
        }

        [Fact]
        public void BackupSettingsAreSavedInSettingsXml()
        {
            // Not created beforehand, so the last assertion shows saving creates the second
            // folder.
            var folder2 = Path.Combine(root, "second");
            using (var form = new MainForm())
            {
                Dialogs.Answer(() => Reflect.Click(form, "backupSettingsToolStripMenuItem_Click"), dialog =>
                {
                    if (dialog is PasswordConfirmationForm)
                        return EnterBackupKey(dialog);
                    // backupDirectoryTextBox is saved as InitialBackupDirectory and
                    // backupDirectory2TextBox as BackupDirectory, as the assertions below check.
                    Reflect.Field<TextBox>(dialog, "backupDirectoryTextBox").Text = Path.Combine(root, "first");
                    Reflect.Field<TextBox>(dialog, "backupDirectory2TextBox").Text = folder2;
                    Reflect.Field<NumericUpDown>(dialog, "maxBackupCountTextBox").Value = 7;
                    Reflect.Field<TextBox>(dialog, "autoBackupTimeTextBox").Text = "06:00,18:30";
                    Reflect.Field<Button>(dialog, "saveButton").PerformClick();
                    return null;
                });
            }

            var settings = XDocument.Load(Path.Combine(TestEnvironment.BaseDirectory, "Settings.xml")).Root.Element("Application");
            Assert.Equal(Path.Combine(root, "first") + "\\", settings.Element("InitialBackupDirectory").Value);
            Assert.Equal(folder2 + "\\", settings.Element("BackupDirectory").Value);
            Assert.Equal("7", settings.Element("MaxBackupCount").Value);
            Assert.Equal("06:00,18:30", settings.Element("BackupTime").Value);
            Assert.True(Directory.Exists(folder2));
        }

        [Fact]
        public void BackupSettingsKeepTheEmptySecondDirectoryWhenItsBrowserIsCancelled()
        {
            Set("BackupDirectory", "");
            using (var form = new MainForm())
            {
                Dialogs.Answer(() => Reflect.Click(form, "backupSettingsToolStripMenuItem_Click"), dialog =>
                {
                    if (dialog is PasswordConfirmationForm)
                        return EnterBackupKey(dialog);
                    // Any other dialog, here the folder browser, is cancelled.
                    if (!(dialog is BackupSettingsForm))
                        return DialogResult.Cancel;
                    // Clicked from the form's own loop, so the folder browser is answered too.
                    dialog.BeginInvoke((Action)(() =>
                    {
                        Reflect.Field<Button>(dialog, "backupDirectory2BrowseButton").PerformClick();
                        Reflect.Field<Button>(dialog, "saveButton").PerformClick();
                    }));
                    return null;
                });
            }

            var settings = XDocument.Load(Path.Combine(TestEnvironment.BaseDirectory, "Settings.xml")).Root.Element("Application");
            // Cancelling the browser leaves the empty value in place instead of filling in a
            // folder.
            Assert.Equal("", settings.Element("BackupDirectory").Value);
        }

        [Theory]
        [InlineData(null, "You currently have no existing backup.")]
        [InlineData(3, "You haven't backed up in 3 days.")]
        [InlineData(1, null)]
        public void CheckLastBackupOffersABackupWhenThereIsNoneOrItIsOld(int? daysAgo, string offer)
        {
            Set("NotifyLastBackupDays", 3);
            // With NotifyLastBackupDays 3, no zip gives the "no existing backup" offer, a zip 3
            // days and 1 minute old is past the limit and gives the "3 days" offer, and one 1 day
            // old gives no dialog.
            if (daysAgo.HasValue)
                CreateZip(copyFolder, prefix + DateTime.Now.AddDays(-daysAgo.Value).AddMinutes(-1).ToString("yyyyMMddHHmmss") + ".zip");
            using (var form = new MainForm())
            {
                // Yes to the offer opens Backup Database, whose warning is answered No.
                var count = 0;
                // The first dialog, the offer, gets Yes; every later one, starting with the Backup
                // Database warning, gets No, so two dialogs appear when an offer is made.
                var dialogs = Dialogs.Answer(() => Call(form, "CheckLastBackup"), dialog => count++ == 0 ? DialogResult.Yes : DialogResult.No);

                if (offer == null)
                {
                    Assert.Empty(dialogs);
                }
                else
                {
                    Assert.Equal(2, dialogs.Count);
                    Assert.Contains(offer, dialogs[0]);
                    Assert.Contains("Please run only this when there're no POS online", dialogs[1]);
                }
            }
        }

        [Fact]
        public void LastBackupDateIsTheNewestDateInTheNamesOfEitherFolder()
        {
            CreateZip(initialFolder, prefix + "20240301080000.zip");
            CreateZip(initialFolder, prefix + "20240101080000.zip");
            CreateZip(copyFolder, prefix + "20240305123456.zip");
            CreateZip(copyFolder, "AutosyncBackup_otherdb_10_20250101080000.zip");
            CreateZip(copyFolder, prefix + "20250101080000.txt");

            // The initial folder's newest is 20240301, but the copy folder's 20240305123456 is
            // newer; the 2025 names belong to another database or are not ".zip", so they are
            // skipped.
            Assert.Equal(new DateTime(2024, 3, 5, 12, 34, 56), BackupBackgroundWorker.GetLastBackupDate());
        }

        [Fact]
        public void MaxBackupCountZeroPrunesNothing()
        {
            var names = new[] { "20240101", "20240102", "20240103" }.Select(x => prefix + x + "000000.zip").ToArray();
            foreach (var name in names)
                CreateZip(copyFolder, name);
            // Read through reflection with Any, so the property may be private; it is static,
            // hence the null target.
            var regex = (string)typeof(BackupBackgroundWorker).GetProperty("BackupFileRegex", Any).GetValue(null);

            // A limit of 0 is passed, and all three dated zips are expected to remain.
            Call(new BackupBackgroundWorker(), "LimitDatedFiles", copyFolder, regex, 0);

            Assert.Equal(names, Zips(copyFolder));
        }
    }
}
