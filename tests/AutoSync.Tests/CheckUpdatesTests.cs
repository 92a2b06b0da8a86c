/*
 * Checks that Check Updates downloads a package only when the feed names a version above the
 * running entry assembly's. A background thread on an HttpListener answers every request with the
 * same two-line feed, a version line and a package name line. The test points
 * UserSettings.UpdaterUrl at that listener and calls the menu handler through reflection. It
 * answers the password, progress and message dialogs, then checks the message text and whether the
 * package reached the Updates folder.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AutoSync.Views;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// Settings > Check Updates through MainForm's handler, against a feed served on 127.0.0.1.
    /// </summary>
    public class CheckUpdatesTests
    {
        public CheckUpdatesTests()
        {
            TestEnvironment.Init();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ANewerFeedVersionLeavesThePackageInUpdatesAndTheRunningOneIsNoUpdate(bool newer)
        {
            var entry = Assembly.GetEntryAssembly();
            // Without an entry assembly the running version is taken as 0.0, so a newer feed says
            // 1.0.
            var running = entry == null ? new Version(0, 0) : entry.GetName().Version;
            // A fresh GUID in the name keeps a file left by an earlier run from passing the
            // File.Exists check.
            var package = "AutoSync-" + Guid.NewGuid().ToString("N") + ".zip";
            // Every request, the package's too, gets the feed.
            var feed = Encoding.UTF8.GetBytes((newer ? new Version(running.Major + 1, 0) : running) + "\n" + package + "\n");
            var url = "http://127.0.0.1:" + SyncServer.FreePort() + "/";

            using (var listener = new HttpListener())
            using (var form = new MainForm())
            {
                // The handler is only used once RunCheckers has returned true on this form.
                Assert.True(form.RunCheckers());
                listener.Prefixes.Add(url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        // Loops until GetContext throws after the listener is disposed at the end
                        // of the using block. The thread is a background one, so it never keeps
                        // the test process alive.
                        while (true)
                        {
                            var context = listener.GetContext();
                            context.Response.OutputStream.Write(feed, 0, feed.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // The listener was closed.
                    }
                }) { IsBackground = true }.Start();
                // The path after the port is arbitrary, since every request gets the feed bytes.
                typeof(UserSettings).GetProperty("UpdaterUrl").SetValue(UserSettings.Instance, url + "feed.txt");

                var texts = Dialogs.Answer(() => Reflect.Click(form, "CheckUpdatesToolStripMenuItem_Click"), x =>
                {
                    // Yes answers the "Continue?" question when the feed is newer; otherwise the
                    // single message box gets OK.
                    if (x is PasswordConfirmationForm)
                    {
                        Reflect.Field<TextBox>(x, "passwordTextBox").Text = "admin";
                        // OK is posted with BeginInvoke so it runs on the dialog's own message
                        // loop. Returning null leaves the dialog to close through that click.
                        x.BeginInvoke((Action)Reflect.Field<Button>(x, "okButton").PerformClick);
                    }
                    else if (!(x is ProgressForm))
                    {
                        // A message box, raised from the worker thread.
                        x.BeginInvoke((Action)(() => x.DialogResult = newer ? DialogResult.Yes : DialogResult.OK));
                    }
                    return null;
                });

                Assert.Contains(texts, x => x.Contains(newer ? "Updates available. Continue?" : "No Updates available."));
                Assert.Equal(newer, File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates", package)));
            }
        }
    }
}
