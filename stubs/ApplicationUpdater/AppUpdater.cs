// Replacement for the maker's updater library (ApplicationUpdater) used by AutoSync here:
// checks an update feed over HTTP and fetches the package it names.
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace ApplicationUpdater
{
    /// <summary>
    /// Reads the feed at Url, a text file of two lines: the version on offer, then the package's
    /// file name or URL (relative to the feed or absolute). Start() saves the package into the
    /// Updates folder beside the program.
    /// </summary>
    public class AppUpdater : IDisposable
    {
        private readonly WebClient _client = new WebClient();
        private Version _feedVersion;
        private Uri _packageUri;

        public bool ManualUpdate { get; set; }
        public string Url { get; set; }
        public long ClientId { get; set; }
        public string ClientSecret { get; set; }
        public Version DbVersion { get; set; }

        public bool CheckForUpdates()
        {
            ReadFeed();
            return _feedVersion > RunningVersion();
        }

        public void Start()
        {
            if (_packageUri == null)
                ReadFeed();
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates");
            Directory.CreateDirectory(folder);
            _client.DownloadFile(_packageUri, Path.Combine(folder, Path.GetFileName(_packageUri.LocalPath)));
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private void ReadFeed()
        {
            _client.Headers["X-Client-Id"] = ClientId.ToString();
            _client.Headers["X-Client-Secret"] = ClientSecret ?? "";
            _client.Headers["X-Db-Version"] = DbVersion == null ? "" : DbVersion.ToString();
            var feedUri = new Uri(Url);
            var lines = _client.DownloadString(feedUri).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            _feedVersion = new Version(lines[0].Trim());
            _packageUri = new Uri(feedUri, lines[1].Trim());
        }

        /// <summary>
        /// The entry assembly's version; 0.0 when there is no entry assembly, so that any
        /// published version counts as newer.
        /// </summary>
        private static Version RunningVersion()
        {
            var entry = Assembly.GetEntryAssembly();
            return entry == null ? new Version(0, 0) : entry.GetName().Version;
        }
    }
}
