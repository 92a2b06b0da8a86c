/*
 * Tests the password-guarded settings, tray, Exit and Force Restart paths. In-process tests answer
 * dialogs with Fill, which keeps two pieces of static state. One is the open confirmation form, so
 * a later message box can cancel it; the other records whether the settings form appeared. The
 * process tests copy the program into a throwaway folder and start it under Mono. They send
 * keystrokes, then read /proc to see which processes of that copy remain. Fixed sleeps give the UI
 * time between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ApplicationUpdater.Config;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Settings > Password Settings and File > Exit, hide to tray and Force Restart: in-process
    /// through MainForm's handlers, and as separate program processes driven with xdotool.
    /// </summary>
    public class PasswordAndExitTests
    {
        public PasswordAndExitTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void ANewMasterKeyIsSavedEncryptedAndIsTheOneTheNextDialogAsksFor()
        {
            try
            {
                using (var form = new MainForm())
                {
                    Dialogs.Answer(() => Reflect.Click(form, "passwordSettingsToolStripMenuItem_Click"), x =>
                        Fill(x, "admin", settings => Reflect.Field<TextBox>(settings, "masterKeyTextBox").Text = "newkey"));

                    // The key is read back from Settings.xml on disk, under Application/MasterKey,
                    // so the check covers what was saved.
                    var stored = XDocument.Load(Path.Combine(TestEnvironment.BaseDirectory, "Settings.xml"))
                        .Root.Element("Application").Element("MasterKey").Value;
                    Assert.NotEqual("newkey", stored);
                    // Decrypt returning the typed key shows the stored value is its encrypted
                    // form.
                    Assert.Equal("newkey", EncryptionHelper.Decrypt(stored));

                    // The old key is refused; the new one opens the settings.
                    settingsShown = false;
                    // With the old key, Fill answers the error box with OK and cancels the
                    // confirmation, so the settings form must not appear.
                    var refused = Dialogs.Answer(() => Reflect.Click(form, "passwordSettingsToolStripMenuItem_Click"), x => Fill(x, "admin"));
                    Assert.Contains(refused, x => x.Contains("Invalid password!"));
                    Assert.False(settingsShown);
                    Dialogs.Answer(() => Reflect.Click(form, "passwordSettingsToolStripMenuItem_Click"), x => Fill(x, "newkey"));
                    Assert.True(settingsShown);
                }
            }
            finally
            {
                // Restores the key the other tests type, both in memory and in Settings.xml.
                UserSettings.Instance.MasterKey = "admin";
                UserSettings.Instance.Save("MasterKey");
            }
        }

        [Fact]
        public void ACloseOtherThanExitWithThePasswordHidesToTheTrayAndADoubleClickBringsItBack()
        {
            using (var form = new MainForm())
            {
                // Every dialog raised inside this block, such as the Exit password prompt, is
                // answered with Cancel.
                Dialogs.Answer(() =>
                {
                    form.Show();
                    // DoEvents lets the form finish showing before Close, which must only hide it.
                    Application.DoEvents();
                    form.Close();
                    Assert.False(form.Visible);
                    Assert.False(form.IsDisposed);

                    // Exit, then Cancel on the password.
                    Reflect.Click(form, "_exitToolStripMenuItem_Click");
                    Assert.False(form.Visible);
                    Assert.False(form.IsDisposed);

                    // The private tray handler is called directly, with a null sender and a left
                    // double-click.
                    typeof(MainForm).GetMethod("_notifyIcon_MouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                    Assert.True(form.Visible);
                }, DialogResult.Cancel);
            }
        }

        [Fact]
        public void ExitEndsTheProgramWithTheRightPasswordOnly()
        {
            using (var program = new ProgramFolder())
            {
                var process = program.Start();
                // Up from the opened File menu reaches the item whose password dialog is titled
                // Exit.
                program.OpenFileMenuItem("Up", "Exit");

                // 50 ms between keystrokes while typing into the focused password box.
                Xdo("type", "--delay", "50", "wrong");
                Xdo("key", "Return");
                // A wrong password raises a window titled Error; Return closes it, and the program
                // must still run a second later.
                program.WaitForWindow("Error");
                Xdo("key", "Return");
                Thread.Sleep(1000);
                Assert.False(process.HasExited);

                Xdo("type", "--delay", "50", "admin");
                Xdo("key", "Return");
                // The right password ends the process within 15 s, and no other process of the
                // copy may remain.
                Assert.True(process.WaitForExit(15000));
                Assert.Empty(program.Processes());
            }
        }

        [Fact]
        public void ForceRestartEndsTheProgramAndLeavesOneNewProcessOfIt()
        {
            using (var program = new ProgramFolder())
            {
                var process = program.Start();
                // Down from the opened File menu reaches the item whose password dialog is titled
                // Restart.
                program.OpenFileMenuItem("Down", "Restart");

                Xdo("type", "--delay", "50", "admin");
                Xdo("key", "Return");
                Assert.True(process.WaitForExit(15000));
                // Gives the new instance time to appear in /proc before it is looked for.
                Thread.Sleep(3000);
                var restarted = program.Processes();
                Assert.Single(restarted);
                // The only remaining process must have a new id, so the program was started again.
                Assert.NotEqual(process.Id, restarted[0].Id);
                Assert.False(restarted[0].HasExited);
            }
        }

        /// <summary>
        /// Set by Fill so a later message box can cancel the confirmation that caused it.
        /// </summary>
        private static PasswordConfirmationForm confirmation;
        /// <summary>
        /// Becomes true once PasswordSettingsForm is shown; a test clears it before a click it
        /// checks.
        /// </summary>
        private static bool settingsShown;

        /// <summary>
        /// Answers a dialog as a user would: the password and OK on the confirmation, edit and Save
        /// on PasswordSettingsForm (Cancel when no edit is given), and any message box with OK,
        /// which after "Invalid password!" also cancels the confirmation.
        /// </summary>
        private static DialogResult? Fill(Form form, string password, Action<PasswordSettingsForm> edit = null)
        {
            if (form is PasswordConfirmationForm)
            {
                confirmation = (PasswordConfirmationForm)form;
                Reflect.Field<TextBox>(form, "passwordTextBox").Text = password;
                // OK is posted so it runs on the dialog's message loop after this callback
                // returns.
                form.BeginInvoke((Action)Reflect.Field<Button>(form, "okButton").PerformClick);
                return null;
            }
            if (form is PasswordSettingsForm)
            {
                settingsShown = true;
                // Without an edit, the settings form is only recorded as shown and then cancelled.
                if (edit == null)
                    return DialogResult.Cancel;
                edit((PasswordSettingsForm)form);
                form.BeginInvoke((Action)Reflect.Field<Button>(form, "saveButton").PerformClick);
                return null;
            }
            // Any other form is treated as the message box after a refused password. The
            // remembered confirmation is cancelled on its own thread and the box gets OK. This
            // path expects a confirmation to have been seen first.
            var open = confirmation;
            open.BeginInvoke((Action)(() => open.DialogResult = DialogResult.Cancel));
            return DialogResult.OK;
        }

        private static string Xdo(params string[] args)
        {
            // Each argument is wrapped in double quotes so the anchored window names reach xdotool
            // as single words.
            var info = new ProcessStartInfo("xdotool", string.Join(" ", args.Select(x => "\"" + x + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit so a full pipe cannot stall the
                // child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// A copy of the program in a temp folder, as branch 10 on the test database in SyncMode
        /// Auto (Force Restart shows only there), with no backup on record. Disposing kills every
        /// process running the copy.
        /// </summary>
        private class ProgramFolder : IDisposable
        {
            /// <summary>
            /// A fresh GUID keeps copies apart, which matters because Processes matches by this exe
            /// path.
            /// </summary>
            private readonly string folder = Path.Combine(Path.GetTempPath(), "autosync-t9-" + Guid.NewGuid().ToString("N"));
            private string Exe => Path.Combine(folder, "AutoSync.exe");

            public ProgramFolder()
            {
                Directory.CreateDirectory(folder);
                // Only .dll, .exe and .config files are copied; the settings are written fresh
                // below.
                foreach (var file in Directory.GetFiles(TestEnvironment.BaseDirectory).Where(x => x.EndsWith(".dll") || x.EndsWith(".exe") || x.EndsWith(".config")))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                // The data, backup and dump folders all lie inside the copy, so Dispose removes
                // them with it.
                TestEnvironment.WriteSettings(folder, TestEnvironment.Database, 10, new Dictionary<string, string>
                {
                    { "SyncMode", "0" },
                    { "DataDirectory", Path.Combine(folder, "data") },
                    { "BackupDirectory", Path.Combine(folder, "backup") },
                    { "InitialBackupDirectory", Path.Combine(folder, "dumps") }
                });
            }

            public Process Start()
            {
                var info = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false, WorkingDirectory = folder };
                // MONO_IOMAP=all lets Mono resolve paths regardless of case and slash direction.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                var process = Process.Start(info);
                // The start offers a first backup; No.
                Click(WaitForWindow("No"));
                return process;
            }

            /// <summary>Opens File and picks the item that the key reaches, then waits for its password dialog.</summary>
            public void OpenFileMenuItem(string key, string dialog)
            {
                // Clicks at 25,10 inside the window named menuStrip1 to open File, then moves with
                // the key and confirms with Return.
                Xdo("mousemove", "--window", WaitForWindow("menuStrip1"), "25", "10", "click", "1");
                Thread.Sleep(1000);
                Xdo("key", key);
                Xdo("key", "Return");
                WaitForWindow(dialog);
                // A short pause lets the dialog take focus before typing starts.
                Thread.Sleep(500);
            }

            public string WaitForWindow(string name)
            {
                // Polls every 500 ms for up to 60 tries, about 30 s, and returns the first
                // matching window id.
                for (var i = 0; i < 60; i++)
                {
                    // The ^ and $ anchors accept only an exact title, and --onlyvisible skips
                    // hidden windows.
                    var found = Xdo("search", "--onlyvisible", "--name", "^" + name + "$");
                    if (found != "")
                        return found.Split('\n')[0];
                    Thread.Sleep(500);
                }
                throw new TimeoutException("No window " + name);
            }

            private static void Click(string window)
            {
                Xdo("mousemove", "--window", window, "5", "5", "click", "1");
                Thread.Sleep(1000);
            }

            /// <summary>The running processes of this copy (mono, or mono-sgen after a restart).</summary>
            public List<Process> Processes()
            {
                var list = new List<Process>();
                // Each numeric /proc folder is one process. A process is kept when one whole
                // argument of its NUL-separated command line equals the copy's exe path, whatever
                // runtime binary runs it.
                foreach (var dir in Directory.GetDirectories("/proc").Where(x => Path.GetFileName(x).All(char.IsDigit)))
                {
                    try
                    {
                        var command = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                        if (command.Contains(Exe))
                            list.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
                    }
                    catch (Exception)
                    {
                        // gone meanwhile
                    }
                }
                return list;
            }

            /// <summary>
            /// Kills each remaining process and waits up to 5 s before deleting the folder it runs
            /// from.
            /// </summary>
            public void Dispose()
            {
                foreach (var process in Processes())
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                Directory.Delete(folder, true);
            }
        }
    }
}
