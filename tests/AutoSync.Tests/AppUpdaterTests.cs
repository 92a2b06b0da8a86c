using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ApplicationUpdater;
using Xunit;

namespace AutoSync.Tests
{
    public class AppUpdaterTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CheckForUpdatesIsTrueOnlyForANewerFeedVersion(bool newer)
        {
            // The running version is read as the updater reads it.
            var entry = Assembly.GetEntryAssembly();
            var running = entry == null ? new Version(0, 0) : entry.GetName().Version;
            var feed = (newer ? new Version(running.Major + 1, 0) : running) + "\npackage.zip\n";

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                var server = new Thread(() =>
                {
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes(feed);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                server.Start();

                using (var updater = new AppUpdater())
                {
                    updater.Url = "http://127.0.0.1:" + port + "/feed.txt";
                    Assert.Equal(newer, updater.CheckForUpdates());
                }
                server.Join();
            }
        }
    }
}
