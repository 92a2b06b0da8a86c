// Replacement for WinSCP's .NET assembly (WinSCPnet), used by AutoSync's folder-sync service
// (src/AutoSync.cs, src/SyncConfig.cs): only the members the service calls, doing SFTP through SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp
    }

    /// <summary>
    /// Only Local and Remote here; WinSCP's SynchronizationMode also has Both, which synchronizes
    /// in each direction.
    /// </summary>
    public enum SynchronizationMode
    {
        Local,
        Remote
    }

    [Flags]
    public enum SynchronizationCriteria
    {
        None = 0,
        Time = 1,
        Size = 2
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }

        /// <summary>
        /// Host name, optionally followed by ":port" (22 when absent).
        /// </summary>
        public string HostName { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// As WinSCP shows it, e.g. "ssh-ed25519 255 base64"; its last word is compared with the
        /// base64 SHA-256 of the server's host key (padding ignored).
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }

        public string SshPrivateKeyPath { get; set; }
    }

    public class TransferOptions
    {
        /// <summary>
        /// File name masks to take, then after '|' masks to leave ("*.txt;*.doc|~*"); empty takes all.
        /// </summary>
        public string FileMask { get; set; }
    }

    public class SessionRemoteException : Exception
    {
        internal SessionRemoteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class SynchronizationResult
    {
        public List<SessionRemoteException> Failures { get; } = new List<SessionRemoteException>();

        /// <summary>
        /// Remote paths of the uploaded files.
        /// </summary>
        public List<string> Uploads { get; } = new List<string>();
    }

    public sealed class Session : IDisposable
    {
        private SftpClient _client;

        public void Open(SessionOptions sessionOptions)
        {
            string host = sessionOptions.HostName;
            int port = 22;
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(host.Substring(colon + 1));
                host = host.Substring(0, colon);
            }

            var key = new PrivateKeyFile(sessionOptions.SshPrivateKeyPath);
            var auth = new PrivateKeyAuthenticationMethod(sessionOptions.UserName, key);
            _client = new SftpClient(new ConnectionInfo(host, port, sessionOptions.UserName, auth));

            string expected = (sessionOptions.SshHostKeyFingerprint ?? "").Trim().Split(' ').Last().TrimEnd('=');
            string received = null;
            _client.HostKeyReceived += (sender, e) =>
            {
                received = e.FingerPrintSHA256.TrimEnd('=');
                e.CanTrust = expected.Length > 0 && received == expected;
            };
            try
            {
                _client.Connect();
            }
            catch (Exception e) when (received != null && received != expected)
            {
                throw new SessionRemoteException(
                    "Host key fingerprint " + received + " does not match " + sessionOptions.SshHostKeyFingerprint, e);
            }
        }

        public void MoveFile(string sourcePath, string targetPath)
        {
            _client.RenameFile(sourcePath, targetPath);
        }

        public void CreateDirectory(string path)
        {
            _client.CreateDirectory(path);
        }

        /// <summary>
        /// Remote mode makes remotePath like localPath, Local mode the other way. A file is copied
        /// when the destination lacks it, or by the criteria: Size when sizes differ, Time when the
        /// source is newer (any other time when mirror). removeFiles deletes what the source lacks.
        /// Files outside the mask are left alone; each file that fails is one entry of Failures.
        /// </summary>
        public SynchronizationResult SynchronizeDirectories(
            SynchronizationMode mode, string localPath, string remotePath, bool removeFiles,
            bool mirror = false, SynchronizationCriteria criteria = SynchronizationCriteria.Time,
            TransferOptions options = null)
        {
            var result = new SynchronizationResult();
            _Synchronize(mode, localPath, remotePath.TrimEnd('/'), removeFiles, mirror, criteria, options?.FileMask, result);
            return result;
        }

        private void _Synchronize(
            SynchronizationMode mode, string localPath, string remotePath, bool removeFiles,
            bool mirror, SynchronizationCriteria criteria, string mask, SynchronizationResult result)
        {
            var local = new DirectoryInfo(localPath).EnumerateFileSystemInfos()
                .ToDictionary(f => f.Name, f => new Entry(f is DirectoryInfo, (f as FileInfo)?.Length ?? 0, f.LastWriteTimeUtc));
            var remote = _client.ListDirectory(remotePath)
                .Where(f => f.Name != "." && f.Name != ".." && (f.IsDirectory || f.IsRegularFile))
                .ToDictionary(f => f.Name, f => new Entry(f.IsDirectory, f.Length, f.LastWriteTimeUtc));
            bool upload = mode == SynchronizationMode.Remote;
            var source = upload ? local : remote;
            var target = upload ? remote : local;

            foreach (var pair in source)
            {
                string name = pair.Key;
                Entry s = pair.Value;
                string l = Path.Combine(localPath, name);
                string r = remotePath + "/" + name;
                target.TryGetValue(name, out Entry t);
                try
                {
                    // Folders are created and entered whatever the mask, and the removal pass
                    // below deletes missing folders whatever the mask; WinSCP also matches masks
                    // ending in '/' against folders, so there "|sub/" leaves a folder out.
                    if (s.IsDirectory)
                    {
                        if (t == null && upload)
                        {
                            _client.CreateDirectory(r);
                        }
                        else if (t == null)
                        {
                            Directory.CreateDirectory(l);
                        }
                        _Synchronize(mode, l, r, removeFiles, mirror, criteria, mask, result);
                    }
                    else if (_Matches(mask, name)
                             && (t == null
                                 || ((criteria & SynchronizationCriteria.Size) != 0 && s.Length != t.Length)
                                 || ((criteria & SynchronizationCriteria.Time) != 0 && (mirror ? s.Time != t.Time : s.Time > t.Time))))
                    {
                        if (upload)
                        {
                            // Shared for writing, so the caller may hold the files open meanwhile.
                            using (var stream = new FileStream(l, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                _client.UploadFile(stream, r, true);
                            }
                            _client.SetLastWriteTimeUtc(r, s.Time);
                            result.Uploads.Add(r);
                        }
                        else
                        {
                            // Emptied once held: Mono truncates a file before refusing it to a second opener.
                            using (var stream = new FileStream(l, FileMode.OpenOrCreate, FileAccess.Write))
                            {
                                stream.SetLength(0);
                                _client.DownloadFile(r, stream);
                            }
                            File.SetLastWriteTimeUtc(l, s.Time);
                        }
                    }
                }
                catch (Exception e)
                {
                    result.Failures.Add(new SessionRemoteException("Cannot synchronize " + l + " with " + r + ": " + e.Message, e));
                }
            }

            if (!removeFiles)
            {
                return;
            }
            foreach (var pair in target.Where(p => !source.ContainsKey(p.Key) && (p.Value.IsDirectory || _Matches(mask, p.Key))))
            {
                string l = Path.Combine(localPath, pair.Key);
                string r = remotePath + "/" + pair.Key;
                try
                {
                    if (!upload && pair.Value.IsDirectory)
                    {
                        Directory.Delete(l, true);
                    }
                    else if (!upload)
                    {
                        File.Delete(l);
                    }
                    else
                    {
                        _DeleteRemote(r, pair.Value.IsDirectory);
                    }
                }
                catch (Exception e)
                {
                    result.Failures.Add(new SessionRemoteException("Cannot remove " + (upload ? r : l) + ": " + e.Message, e));
                }
            }
        }

        private void _DeleteRemote(string path, bool isDirectory)
        {
            if (!isDirectory)
            {
                _client.DeleteFile(path);
                return;
            }
            foreach (ISftpFile f in _client.ListDirectory(path).Where(f => f.Name != "." && f.Name != ".."))
            {
                _DeleteRemote(f.FullName, f.IsDirectory);
            }
            _client.DeleteDirectory(path);
        }

        private static bool _Matches(string mask, string name)
        {
            if (string.IsNullOrWhiteSpace(mask))
            {
                return true;
            }
            string[] parts = mask.Split('|');
            return (parts[0].Trim().Length == 0 || _MatchesAny(parts[0], name))
                   && (parts.Length < 2 || !_MatchesAny(parts[1], name));
        }

        private static bool _MatchesAny(string masks, string name)
        {
            // "*.*" takes names without a dot too, as in WinSCP.
            return masks.Split(';', ',')
                .Select(m => m.Trim() == "*.*" ? "*" : m.Trim())
                .Where(m => m.Length > 0)
                .Any(m => Regex.IsMatch(name, "^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        private class Entry
        {
            public readonly bool IsDirectory;
            public readonly long Length;

            /// <summary>
            /// UTC, whole seconds (what SFTP keeps).
            /// </summary>
            public readonly DateTime Time;

            public Entry(bool isDirectory, long length, DateTime time)
            {
                IsDirectory = isDirectory;
                Length = length;
                Time = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            }
        }
    }
}
