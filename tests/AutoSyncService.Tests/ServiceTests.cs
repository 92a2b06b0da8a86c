/*
 * Runs the sync service against the SshServer class fixture, each test using fresh local and
 * remote folders under the fixture's Dir. Conf builds a configuration from a mode, the two folders
 * and optionally a host key fingerprint; "w" drives the upload tests and "r" the download ones.
 * ServiceRun starts the service with that configuration and gives the tests its log and custom
 * commands. Since the service works on its own threads, checks poll files or count log messages
 * through Wait and Count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AutoSyncService.Tests
{
    public class ServiceTests : IClassFixture<SshServer>
    {
        private readonly SshServer _server;
        private readonly string _local;
        private readonly string _remote;

        public ServiceTests(SshServer server)
        {
            _server = server;
            // A GUID subfolder per test keeps each test's files apart inside the shared fixture
            // folder.
            string dir = Path.Combine(server.Dir, Guid.NewGuid().ToString("N"));
            _local = Directory.CreateDirectory(Path.Combine(dir, "local")).FullName;
            _remote = Directory.CreateDirectory(Path.Combine(dir, "remote")).FullName;
        }

        [Fact]
        public void UploadModePushesNewChangedAndRenamedFiles()
        {
            File.WriteAllText(Path.Combine(_local, "before.txt"), "made while stopped");
            File.WriteAllText(Path.Combine(_local, "viewed.txt"), "open in a viewer");
            // viewed.txt stays open with read sharing throughout, so the upload must read a file
            // another program holds.
            using (new FileStream(Path.Combine(_local, "viewed.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var run = new ServiceRun(_server.Conf("w", _local, _remote)))
            {
                // Files made before the start are sent by the startup pass.
                Wait(() => Read(_remote, "before.txt") == "made while stopped", "startup upload");
                Wait(() => Read(_remote, "viewed.txt") == "open in a viewer", "upload of a file open in a viewer");
                Shell("echo new > new.txt");
                // echo adds a newline, which the expected content includes.
                Wait(() => Read(_remote, "new.txt") == "new\n", "new file");
                Shell("echo changed, longer > new.txt");
                Wait(() => Read(_remote, "new.txt") == "changed, longer\n", "changed file");
                // Only the rename event may carry the rename: no upload pass is left to do it.
                run.WaitForUploads();
                // The rename must remove new.txt remotely and bring renamed.txt with the latest
                // content.
                Shell("mv new.txt renamed.txt");
                Wait(() => !File.Exists(Path.Combine(_remote, "new.txt")) && Read(_remote, "renamed.txt") == "changed, longer\n", "renamed file");
                // The service logs in French, and the text is matched exactly.
                Assert.Contains("Propagation terminée avec succès", run.Log);
            }
        }

        [Fact]
        public void DownloadModePullsServerFilesAndRemovesWhatServerLacks()
        {
            File.WriteAllText(Path.Combine(_remote, "a.txt"), "from server");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_remote, "sub")).FullName, "b.txt"), "nested");
            File.WriteAllText(Path.Combine(_local, "stale.txt"), "not on server");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_local, "gone")).FullName, "old.txt"), "old");
            using (var run = new ServiceRun(_server.Conf("r", _local, _remote)))
            {
                // OnStart starts one pull on a thread and one from the timer, one after the other.
                Wait(() => Count(run.Log, "Synchronisation terminée avec succès") == 2, "startup pulls");
                // Neither startup pull may log an error.
                Assert.DoesNotContain("Erreur", run.Log);
                Assert.Equal("from server", Read(_local, "a.txt"));
                Assert.Equal("nested", Read(_local, "sub/b.txt"));
                // Local files and folders the server lacks are deleted, including a folder and its
                // contents.
                Assert.False(File.Exists(Path.Combine(_local, "stale.txt")));
                Assert.False(Directory.Exists(Path.Combine(_local, "gone")));
            }
        }

        [Fact]
        public void StopWaitsForTheUploadRetryPause()
        {
            using (var run = new ServiceRun(_server.Conf("w", _local, _remote, _server.OtherFingerprint)))
            {
                // The other fingerprint makes the upload fail, which begins the retry pause.
                Wait(() => run.Log.Contains("Erreur lors de l'envoi des fichiers"), "refused upload");
                // Command 128 during the pause only asks for a rerun, which the stop then drops.
                run.CustomCommand(128);
                // A single upload error shows the command started no attempt of its own during the
                // pause.
                Assert.Equal(1, Count(run.Log, "Erreur lors de l'envoi des fichiers"));
            }
        }

        [Fact]
        public void WithoutConfigStopAndCommandDoNothing()
        {
            // Null means the service starts with no configuration.
            using (var run = new ServiceRun(null))
            {
                run.CustomCommand(128);
                // An empty log means neither the command nor the stop wrote anything.
                Assert.Equal("", run.Log);
            }
        }

        [Fact]
        public void CustomCommand128SyncsAtOnce()
        {
            using (var run = new ServiceRun(_server.Conf("r", _local, _remote)))
            {
                // The startup pulls finish first, so late.txt can only arrive through the command.
                Wait(() => Count(run.Log, "Synchronisation terminée avec succès") == 2, "startup pulls");
                File.WriteAllText(Path.Combine(_remote, "late.txt"), "late");
                run.CustomCommand(128);
                // Read straight after CustomCommand returns, so that command's pull must already
                // be complete.
                Assert.Equal("late", Read(_local, "late.txt"));
            }
        }

        [Fact]
        public void DownloadModeLogsTheFilesThatFailed()
        {
            File.WriteAllText(Path.Combine(_remote, "a.txt"), "from server");
            // A local folder named a.txt blocks the server's a.txt, so each pull logs a failure.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_local, "a.txt")).FullName, "b.txt"), "a folder here");
            using (var run = new ServiceRun(_server.Conf("r", _local, _remote)))
            {
                Wait(() => Count(run.Log, "Erreur à la récupération des fichiers") == 2, "failed pulls");
                Assert.DoesNotContain("Synchronisation terminée avec succès", run.Log);
            }
        }

        [Fact]
        public void RefusesAnotherHostKey()
        {
            File.WriteAllText(Path.Combine(_remote, "a.txt"), "from server");
            using (var run = new ServiceRun(_server.Conf("r", _local, _remote, _server.OtherFingerprint)))
            {
                Wait(() => Count(run.Log, "Erreur à la récupération des fichiers") == 2, "refused pulls");
                // The log names the host key mismatch, and nothing is pulled.
                Assert.Contains("does not match", run.Log);
                Assert.False(File.Exists(Path.Combine(_local, "a.txt")));
            }
        }

        private static void Wait(Func<bool> condition, string what)
        {
            // Polls every 200 ms up to 200 times, about 40 s. It then asserts once more, so a late
            // success still passes and a failure names what was awaited.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition(), what);
        }

        /// <summary>
        /// Changes the local folder from another process, as a user would: the service holds the
        /// files open while it uploads, and Mono refuses this process's own writes meanwhile.
        /// </summary>
        private void Shell(string command)
        {
            // The command is placed inside double quotes for sh -c, and a nonzero exit fails the
            // test.
            using (Process p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { WorkingDirectory = _local, UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        private static string Read(string dir, string name)
        {
            try
            {
                // Any IOException, a missing file included, reads as null so Wait simply tries
                // again.
                return File.ReadAllText(Path.Combine(dir, name));
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static int Count(string text, string pattern)
        {
            // The pattern is escaped so log messages are counted as literal text.
            return Regex.Matches(text, Regex.Escape(pattern)).Count;
        }
    }
}
