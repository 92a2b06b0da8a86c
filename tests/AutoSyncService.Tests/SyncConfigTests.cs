/*
 * Tests SyncConfig by writing lines to a temporary file and loading them.
 */
using System.IO;
using AutoSync;
using WinSCP;
using Xunit;

namespace AutoSyncService.Tests
{
    public class SyncConfigTests
    {
        [Fact]
        public void ReadsKeyValueLines()
        {
            // Expects the last Host line to win and values to be trimmed. A key written with
            // spaces ("Host ") is not Host, and a value may contain '='. "//" collapses to one
            // slash, a line without '=' gives "", a missing KeyPath is null and a missing FileMask
            // is "".
            SyncConfig config = Load(
                "Mode=W",
                "DirToSync= /data/in ",
                "Host=first",
                "Host=example.org:2222",
                "Host = the key is not trimmed",
                "HostKeyFingerprint=ssh-ed25519 255 abc=",
                "RemotePath=/srv/out//",
                "RemoteUser");
            Assert.Equal(SynchronizationMode.Remote, config.Mode);
            Assert.Equal("/data/in", config.DirToSync);
            Assert.Equal("example.org:2222", config.Host);
            Assert.Equal("ssh-ed25519 255 abc=", config.HostKeyFingerprint);
            Assert.Equal("/srv/out/", config.RemotePath);
            Assert.Equal("", config.RemoteUser);
            Assert.Null(config.KeyPath);
            Assert.Equal("", config.FileMask);
        }

        [Theory]
        [InlineData("Mode=x")]
        [InlineData("DirToSync=/data")]
        public void AnyModeButWDownloads(string line)
        {
            // A Mode other than W, or no Mode line at all, gives Local.
            Assert.Equal(SynchronizationMode.Local, Load(line).Mode);
        }

        private static SyncConfig Load(params string[] lines)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, lines);
                return new SyncConfig(path);
            }
            finally
            {
                // Runs even if the SyncConfig constructor throws, so the temp file never remains.
                File.Delete(path);
            }
        }
    }
}
