/*
 * Runs a throwaway OpenSSH server that SFTP tests can connect to and sync against. The constructor
 * makes a unique temp directory and two ed25519 key pairs, authorizes the client key, and computes
 * fingerprints in the form the sync config expects. It then picks a free loopback port, writes an
 * sshd_config, starts sshd and waits until the port accepts connections. Conf turns the server's
 * port, client key and fingerprint into sync.conf text, and Dispose stops sshd and deletes the
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace AutoSyncService.Tests
{
    /// <summary>
    /// OpenSSH's sshd on a free port of 127.0.0.1, with a host key and a client key made by
    /// ssh-keygen; the current user (root in CI) logs in with the client key over internal-sftp.
    /// </summary>
    public sealed class SshServer : IDisposable
    {
        /// <summary>
        /// Unique per instance because the GUID's "N" format gives 32 hex digits, so parallel
        /// servers never share key or config files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "autosync-sftp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly string Fingerprint;
        /// <summary>Fingerprint of a key the server does not have.</summary>
        public readonly string OtherFingerprint;
        private readonly Process _sshd;

        public SshServer()
        {
            Directory.CreateDirectory(Dir);
            // Fixed system path outside Dir, so Dispose leaves it in place.
            Directory.CreateDirectory("/run/sshd");
            foreach (string key in new[] { "host_key", "client_key" })
            {
                Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + Path.Combine(Dir, key));
            }
            // Authorizes the client public key for whichever user runs the tests, which is the
            // user that Conf writes into RemoteUser.
            File.Copy(Path.Combine(Dir, "client_key.pub"), Path.Combine(Dir, "authorized_keys"));
            Fingerprint = _Fingerprint("host_key.pub");
            // The client key is never a host key, so this fingerprint can never match the server.
            OtherFingerprint = _Fingerprint("client_key.pub");

            // Binding to port 0 makes the OS pick a free port; the listener is stopped so that
            // sshd can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Dir, "sshd_config"), string.Join("\n",
                "Port " + Port,
                "ListenAddress 127.0.0.1",
                "HostKey " + Path.Combine(Dir, "host_key"),
                "PidFile " + Path.Combine(Dir, "sshd.pid"),
                "AuthorizedKeysFile " + Path.Combine(Dir, "authorized_keys"),
                "StrictModes no",
                "PasswordAuthentication no",
                "UsePAM no",
                "Subsystem sftp internal-sftp") + "\n");
            // -D keeps sshd in the foreground, so this Process is the daemon itself and Dispose
            // can kill it; -E sends its log to a file in Dir.
            _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd",
                "-D -f " + Path.Combine(Dir, "sshd_config") + " -E " + Path.Combine(Dir, "sshd.log")) { UseShellExecute = false });
            // Polls every 200 ms; once i reaches 50 or sshd has exited, the filter no longer
            // matches and the SocketException escapes the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    break;
                }
                catch (SocketException) when (i < 50 && !_sshd.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// sync.conf for a folder synchronized with a folder of this server.
        /// </summary>
        public string Conf(string mode, string localDir, string remoteDir, string fingerprint = null)
        {
            // A null fingerprint falls back to the server's own; a slash is appended to remoteDir,
            // so "/tmp/x" becomes "RemotePath=/tmp/x/".
            return string.Join("\n",
                "Mode=" + mode,
                "DirToSync=" + localDir,
                "Host=127.0.0.1:" + Port,
                "RemoteUser=" + Environment.UserName,
                "KeyPath=" + Path.Combine(Dir, "client_key"),
                "HostKeyFingerprint=" + (fingerprint ?? Fingerprint),
                "RemotePath=" + remoteDir + "/") + "\n";
        }

        private string _Fingerprint(string publicKeyFile)
        {
            // The second space-separated field of a .pub file is the base64 key blob; its SHA-256
            // is base64-encoded with the '=' padding trimmed.
            string blob = File.ReadAllText(Path.Combine(Dir, publicKeyFile)).Split(' ')[1];
            using (var sha = SHA256.Create())
            {
                return "ssh-ed25519 255 " + Convert.ToBase64String(sha.ComputeHash(Convert.FromBase64String(blob))).TrimEnd('=');
            }
        }

        private static void Run(string program, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    // The message carries the full command line and exit code.
                    throw new InvalidOperationException(program + " " + arguments + " exited with " + p.ExitCode);
                }
            }
        }

        public void Dispose()
        {
            // Waiting after Kill lets sshd release its files before Dir is deleted recursively.
            if (!_sshd.HasExited)
            {
                _sshd.Kill();
                _sshd.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
