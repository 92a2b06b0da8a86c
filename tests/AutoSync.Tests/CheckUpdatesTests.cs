using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
            // The running version is the entry assembly's, as the updater reads it.
            var entry = Assembly.GetEntryAssembly();
            var running = entry == null ? new Version(0, 0) : entry.GetName().Version;
            var package = "AutoSync-" + Guid.NewGuid().ToString("N") + ".zip";
            var feed = (newer ? new Version(running.Major + 1, 0) : running) + "\n" + package + "\n";
            var saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates", package);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            using (var form = new MainForm())
            {
                Assert.True(form.RunCheckers());
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var context = listener.GetContext();
                            var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("feed.txt") ? feed : "package");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (HttpListenerException)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
                typeof(UserSettings).GetProperty("UpdaterUrl").SetValue(UserSettings.Instance, "http://127.0.0.1:" + port + "/feed.txt");

                var texts = Dialogs.Answer(() => Reflect.Click(form, "CheckUpdatesToolStripMenuItem_Click"), x =>
                {
                    if (x is PasswordConfirmationForm)
                    {
                        Reflect.Field<TextBox>(x, "passwordTextBox").Text = "admin";
                        x.BeginInvoke((Action)Reflect.Field<Button>(x, "okButton").PerformClick);
                        return null;
                    }
                    if (x is ProgressForm)
                        return null;
                    // The message boxes come from the worker thread.
                    x.BeginInvoke((Action)(() =>
                    {
                        x.DialogResult = newer ? DialogResult.Yes : DialogResult.OK;
                        x.Close();
                    }));
                    return null;
                });

                Assert.Contains(texts, x => x.Contains(newer ? "Updates available. Continue?" : "No Updates available."));
                Assert.Equal(newer, File.Exists(saved));
            }
        }
    }
}
