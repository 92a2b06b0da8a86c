using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AutoSync.Services;
using Xunit;

namespace AutoSync.Tests
{
    /// <summary>
    /// The file server, in-process, over a new folder, and the program folders started as
    /// processes beside it (BranchSyncTests, TerminalSyncTests). Dispose kills the processes.
    /// </summary>
    class SyncServer : IDisposable
    {
        public readonly string Folder = Temp();
        public readonly int Port = FreePort();
        public readonly Stubs.FileServer FileServer;
        public readonly HttpClient Client;
        readonly List<Process> _processes = new List<Process>();

        public SyncServer()
        {
            FileServer = new Stubs.FileServer(Port, Path.Combine(Folder, "server"), "autosync", "autosync");
            FileServer.Start();
            Client = new HttpClient("127.0.0.1:" + Port, new NetworkCredential("autosync", "autosync"));
        }

        /// <summary>The files under files/uploaded or files/downloaded.</summary>
        public string[] ServerFiles(string state)
        {
            var folder = Path.Combine(Folder, "server", "files", state);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.bin", SearchOption.AllDirectories) : new string[0];
        }

        /// <summary>
        /// Starts AutoSync.exe from the program folder Folder/name (made on the first start) in
        /// SyncMode Auto, with this file server as the branches' one; values add settings.
        /// </summary>
        public Process Start(string name, string database, int branchId, IDictionary<string, string> values)
        {
            var folder = Path.Combine(Folder, name);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(TestEnvironment.BaseDirectory).Where(x => x.EndsWith(".dll") || x.Contains("AutoSync.exe")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            var settings = new Dictionary<string, string>
            {
                { "SyncMode", "0" },
                { "FileServerHostname", "127.0.0.1:" + Port },
                { "DataDirectory", Path.Combine(folder, "data") },
                { "BackupDirectory", Path.Combine(folder, "backup") }
            };
            foreach (var pair in values)
                settings[pair.Key] = pair.Value;
            TestEnvironment.WriteSettings(folder, database, branchId, settings);
            // A backup of today, so the start asks nothing.
            Directory.CreateDirectory(Path.Combine(folder, "backup"));
            var terminal = settings.ContainsKey("TerminalNumber") ? "_" + settings["TerminalNumber"] : "";
            File.WriteAllText(Path.Combine(folder, "backup", "AutosyncBackup_" + database + "_" + branchId + terminal + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip"), "");

            var info = new ProcessStartInfo("mono", "AutoSync.exe") { WorkingDirectory = folder, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono's thread pool starts with one thread per CPU and doesn't add enough while the
            // workers wait on sockets, so the Separate layout would stall (see the README).
            info.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "20";
            var process = Process.Start(info);
            _processes.Add(process);
            return process;
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        public virtual void Dispose()
        {
            _processes.ForEach(Stop);
            FileServer.Stop();
            Directory.Delete(Folder, true);
        }

        public static string Temp()
        {
            return Path.Combine(Path.GetTempPath(), "autosync-test", "branchsync-" + Guid.NewGuid().ToString("N"));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Wait(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(90), "Nothing arrived within 90 s");
                Thread.Sleep(1000);
            }
        }
    }
}
