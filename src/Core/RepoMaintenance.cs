/*
 * Provides maintenance and diagnostics over a repository reached through an IRemoteStore, working
 * on the same root files that the SyncEngine built in the constructor uses: repo.json, state.json,
 * manifest.json.gz, .rhglock and the _live, _incoming and _changes directories. Inspect and Verify
 * only read: Inspect gathers config, state, lock, manifest and folder totals into one snapshot,
 * and Verify compares each _live file with the manifest by size and optionally by XxHash3.
 * AdoptLiveContents is the only method here that writes a new manifest and state, and it does so
 * under the .rhglock lock. ForceReleaseLock, ClearIncoming and RunRetention are single direct
 * store operations.
 */
using System.IO.Hashing;
using System.IO.Compression;
using System.Text.Json;
using AutoSync.Core.Stores;
using AutoSync.Core.Utils;
using AutoSync.Models;
using AutoSync.Utils;

namespace AutoSync.Core;

/// <summary>
/// Repository-level maintenance and diagnostics: inspecting the repository's state, verifying
/// the live folder against the manifest, rebuilding the manifest from the live folder,
/// clearing incoming content, releasing a stale lock and applying change-set retention.
/// </summary>
public sealed class RepoMaintenance
{
    private readonly IRemoteStore _store;
    private readonly SyncEngine _engine;

    /// <summary>
    /// The engine is built over the same store passed in, so the engine and the direct _store calls
    /// in this class read and write the same repository files.
    /// </summary>
    public RepoMaintenance(IRemoteStore store, LocalStateStore localStore)
    {
        _store = store;
        _engine = new SyncEngine(store, localStore);
    }

    /// <summary>
    /// Exposes the internal engine so callers can run sync operations against the same store and
    /// local state this instance was built with.
    /// </summary>
    public SyncEngine Engine => _engine;

    // ---------------------------------------------------------- diagnostics ----

    /// <summary>A read-only snapshot of the repository's health.</summary>
    public sealed class RepoDiagnostics
    {
        public bool RepositoryFound { get; set; }
        public string Error { get; set; } = "";
        public int LayoutVersion { get; set; }
        public string RepoId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public string CreatedBy { get; set; } = "";

        public long Seq { get; set; }
        public string StateMachine { get; set; } = "";
        public DateTime StateUtc { get; set; }
        public string LastChangeSetId { get; set; } = "";

        public bool Locked { get; set; }
        public string LockContent { get; set; } = "";
        /// <summary>
        /// Measured from the lock file's modification time on the store against this machine's
        /// clock, so clock skew between machines shifts the age.
        /// </summary>
        public TimeSpan LockAge { get; set; }

        public bool InterruptedCommit { get; set; }

        public int ManifestEntries { get; set; }
        public long ManifestBytes { get; set; }
        public long ManifestSeq { get; set; }
        public int ManifestHashed { get; set; }

        public int LiveFiles { get; set; }
        public long LiveBytes { get; set; }
        public int IncomingFiles { get; set; }

        public int ChangeSets { get; set; }
        public long ChangesBytes { get; set; }

        /// <summary>
        /// Both mismatch flags are false when no repository was found, so a missing repository's
        /// zeroed fields never count as a mismatch.
        /// </summary>
        public bool CountMismatch => RepositoryFound && ManifestEntries != LiveFiles;
        public bool SeqMismatch => RepositoryFound && ManifestSeq != Seq;
    }

    /// <summary>
    /// Fills the snapshot step by step. Any failure other than cancellation ends the scan and
    /// stores its message in Error. Fields filled before the failure are kept, so RepositoryFound
    /// can be true while later counts stay zero.
    /// </summary>
    public RepoDiagnostics Inspect(CancellationToken ct)
    {
        var d = new RepoDiagnostics();
        try
        {
            if (!_engine.RepositoryExists())
            {
                d.Error = "No repo.json at " + _store.RootDescription;
                return d;
            }

            d.RepositoryFound = true;
            RepoConfig cfg = _engine.ReadConfig();
            d.LayoutVersion = cfg.LayoutVersion;
            d.RepoId = cfg.RepoId;
            d.DisplayName = cfg.DisplayName;
            d.CreatedUtc = cfg.CreatedUtc;
            d.CreatedBy = cfg.CreatedBy;

            RepoState state = _engine.ReadState();
            d.Seq = state.Seq;
            d.StateMachine = state.Machine;
            d.StateUtc = state.UtcTimestamp;
            d.LastChangeSetId = state.LastChangeSetId;

            d.Locked = _engine.IsLocked();
            if (d.Locked)
            {
                // An unreadable lock file leaves LockContent empty rather than failing the whole
                // inspection.
                try { d.LockContent = _store.ReadAllText(".rhglock"); } catch { }
                RemoteFileInfo? lockInfo = _store.GetFileInfo(".rhglock");
                if (lockInfo != null)
                {
                    d.LockAge = DateTime.UtcNow - lockInfo.MtimeUtc;
                }
            }

            d.InterruptedCommit = _engine.HasInterruptedCommit();

            Manifest manifest = _engine.ReadRemoteManifest();
            d.ManifestEntries = manifest.Entries.Count;
            d.ManifestBytes = manifest.TotalBytes;
            d.ManifestSeq = manifest.Seq;
            d.ManifestHashed = manifest.Entries.Count(e => e.HasHash);

            // Cancellation is checked per file here, while the _incoming count below is taken in
            // one pass without checks.
            foreach (RemoteFileInfo f in _store.EnumerateFiles("_live", recursive: true))
            {
                ct.ThrowIfCancellationRequested();
                d.LiveFiles++;
                d.LiveBytes += f.Size;
            }

            d.IncomingFiles = _store.EnumerateFiles("_incoming", recursive: true).Count();

            if (_store.DirectoryExists("_changes"))
            {
                foreach (string p in _store.EnumerateDirectories("_changes"))
                {
                    ct.ThrowIfCancellationRequested();
                    d.ChangeSets++;
                    // A change-set whose size cannot be read is still counted, so ChangesBytes can
                    // be lower than the true total.
                    try { d.ChangesBytes += _store.GetDirectorySize(p); } catch { }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            d.Error = ex.Message;
        }
        return d;
    }

    // ------------------------------------------------------------ verify ----

    public sealed class VerifyReport
    {
        public int Checked { get; set; }
        public bool HashesUsed { get; set; }
        public List<string> Missing { get; } = new();
        public List<string> Untracked { get; } = new();
        public List<string> Differing { get; } = new();
        /// <summary>
        /// Checked counts every live file visited, including untracked ones, and has no effect on
        /// Clean.
        /// </summary>
        public bool Clean => Missing.Count == 0 && Untracked.Count == 0 && Differing.Count == 0;
    }

    /// <summary>
    /// Compares the live folder with the authoritative manifest. When <paramref name="computeHashes"/>
    /// is true every file is read in full and hashed — this is the slow, trustworthy check.
    /// Otherwise only sizes are compared.
    /// </summary>
    public VerifyReport Verify(bool computeHashes, IProgress<SyncProgressData>? progress, CancellationToken ct)
    {
        var report = new VerifyReport { HashesUsed = computeHashes };
        // Keyed by manifest path relative to _live, so live paths must have their "_live/" prefix
        // stripped before lookup.
        Dictionary<string, ManifestEntry> byPath = _engine.ReadRemoteManifest().ToLookup();

        string prefix = "_live/";
        progress?.Report(new SyncProgressData { Phase = SyncPhase.Scanning });

        var live = _store.EnumerateFiles("_live", recursive: true).ToList();
        long totalBytes = live.Sum(f => f.Size);
        long done = 0;
        var seenPaths = new HashSet<string>(PathRules.Comparer);

        foreach (RemoteFileInfo f in live)
        {
            ct.ThrowIfCancellationRequested();
            // For example "_live/docs/a.txt" becomes "docs/a.txt"; a path without the prefix is
            // used unchanged.
            string rel = f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? f.Path.Substring(prefix.Length)
                : f.Path;
            seenPaths.Add(rel);
            report.Checked++;
            done += f.Size;

            if (!byPath.TryGetValue(rel, out ManifestEntry? entry))
            {
                report.Untracked.Add(rel);
                continue;
            }

            // Size is compared first; a file is hashed only when sizes match, hashing was
            // requested and the manifest entry carries a hash. A size mismatch alone marks the
            // file as differing without reading it.
            bool differs = entry.Size != f.Size;
            if (!differs && computeHashes && entry.HasHash)
            {
                try
                {
                    using Stream s = _store.OpenRead(f.Path);
                    // The comparison ignores case, so a stored hash in upper-case hex still
                    // matches the lower-case output of HashStream.
                    differs = !string.Equals(HashStream(s), entry.Hash, StringComparison.OrdinalIgnoreCase);
                }
                catch (OperationCanceledException) { throw; }
                catch { differs = true; }
            }
            if (differs) report.Differing.Add(rel);

            // Reports after every 64th file and after the last one; with 130 files, reports go out
            // at 64, 128 and 130. BytesTotal is zero when not hashing.
            if (progress != null && (report.Checked % 64 == 0 || report.Checked == live.Count))
            {
                progress.Report(new SyncProgressData
                {
                    Phase = computeHashes ? SyncPhase.Hashing : SyncPhase.Scanning,
                    CurrentFile = rel,
                    FilesDone = report.Checked,
                    FilesTotal = live.Count,
                    BytesDone = done,
                    BytesTotal = computeHashes ? totalBytes : 0
                });
            }
        }

        // A manifest path counts as missing when no live file mapped to it during the scan above,
        // so this loop must run after that scan.
        foreach (string p in byPath.Keys)
        {
            if (!seenPaths.Contains(p))
            {
                report.Missing.Add(p);
            }
        }

        // Sorting makes the report order stable regardless of the order the store enumerated files
        // in.
        report.Missing.Sort(StringComparer.OrdinalIgnoreCase);
        report.Untracked.Sort(StringComparer.OrdinalIgnoreCase);
        report.Differing.Sort(StringComparer.OrdinalIgnoreCase);
        progress?.Report(new SyncProgressData { Phase = SyncPhase.Done, IsComplete = true });
        return report;
    }

    // ------------------------------------------------- recovery operations ----

    /// <summary>
    /// Builds a fresh manifest from whatever happens to be in <c>_live</c> and commits it as seq+1.
    /// This is the recovery path when the manifest itself is lost or known to be wrong.
    /// It never deletes anything: files that vanished simply do not appear.
    /// </summary>
    public SyncResult AdoptLiveContents(string machineName, bool computeHashes,
        IProgress<SyncProgressData>? progress, CancellationToken ct)
    {
        var result = new SyncResult();
        // Refuses in this order: no repository, an unfinished earlier commit, then a held lock.
        // Each early return happens before the try block, so the finally never deletes a lock this
        // call did not take.
        if (!_engine.RepositoryExists())
        {
            result.Message = "No repository at " + _store.RootDescription;
            return result;
        }
        if (_engine.HasInterruptedCommit())
        {
            result.Message = "A previous commit did not finish. Recover it first.";
            return result;
        }
        // The lock is checked and then taken as two separate steps; of two callers passing the
        // check at the same time, only one takes the lock.
        if (_engine.IsLocked() || !AcquireLock(machineName, "adopt"))
        {
            result.Message = "The repository is locked by another operation.";
            return result;
        }

        try
        {
            // The new manifest always takes the next sequence number; with a current seq of 41 it
            // is written as 42.
            long newSeq = _engine.ReadState().Seq + 1;
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Scanning });

            var newManifest = new Manifest
            {
                Machine = machineName,
                Seq = newSeq,
                CreatedUtc = DateTime.UtcNow
            };

            string prefix = "_live/";
            var live = _store.EnumerateFiles("_live", recursive: true).ToList();
            long total = live.Sum(f => f.Size);
            long done = 0;
            int index = 0;

            foreach (RemoteFileInfo f in live)
            {
                ct.ThrowIfCancellationRequested();
                string rel = f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? f.Path.Substring(prefix.Length)
                    : f.Path;

                // Without hashing, entries are stored with an empty hash, so a later Verify of
                // them can only compare sizes.
                string hash = "";
                if (computeHashes)
                {
                    try
                    {
                        using Stream s = _store.OpenRead(f.Path);
                        hash = HashStream(s);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A read failure is recorded and the scan goes on, so every unreadable
                        // file is listed before the method gives up.
                        result.Errors.Add(new TransferError { Path = rel, Message = ex.Message });
                    }
                }

                newManifest.Entries.Add(new ManifestEntry
                {
                    Path = rel,
                    Size = f.Size,
                    MtimeUtc = f.MtimeUtc,
                    Hash = hash
                });

                done += f.Size;
                index++;
                if (progress != null && (index % 64 == 0 || index == live.Count))
                {
                    progress.Report(new SyncProgressData
                    {
                        Phase = computeHashes ? SyncPhase.Hashing : SyncPhase.Scanning,
                        CurrentFile = rel,
                        FilesDone = index,
                        FilesTotal = live.Count,
                        BytesDone = done,
                        BytesTotal = computeHashes ? total : 0
                    });
                }
            }

            // This check runs before any write, so a failed adopt leaves manifest.json.gz and
            // state.json as they were.
            if (result.Errors.Count > 0)
            {
                // Do not publish a manifest that silently dropped files nobody noticed.
                result.Message = $"{result.Errors.Count} file(s) in _live could not be read. " +
                                 "Nothing was written.";
                return result;
            }

            // Entries are stored ordered by path ignoring case, independent of enumeration order.
            newManifest.Entries.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

            progress?.Report(new SyncProgressData { Phase = SyncPhase.Committing });
            // The manifest is written before state.json, so state never names a seq whose manifest
            // has not been written yet. History is appended only after both.
            _store.WriteAllBytesAtomic("manifest.json.gz", JsonUtil.SerializeGzip(newManifest));
            _store.WriteAllTextAtomic("state.json", JsonUtil.Serialize(new RepoState
            {
                Seq = newSeq,
                Machine = machineName,
                UtcTimestamp = DateTime.UtcNow,
                LastChangeSetId = "",
                FilesChanged = newManifest.Entries.Count
            }));
            ChangeHistory.Append(_store, new HistoryEntry
            {
                Seq = newSeq,
                Kind = HistoryKind.Adopt,
                Machine = machineName,
                Utc = DateTime.UtcNow
            });

            result.Success = true;
            result.NewSeq = newSeq;
            result.FilesTransferred = newManifest.Entries.Count;
            result.Message = $"Adopted {newManifest.Entries.Count} file(s) from _live, seq {newSeq}.";
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Done, IsComplete = true });
            return result;
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            result.Message = "Cancelled. Nothing was written.";
            return result;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            return result;
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the lock taken above is always
            // removed once the try block is entered.
            ReleaseLock();
        }
    }

    /// <summary>Removes <c>.rhglock</c> unconditionally. For use after a crash left it behind.</summary>
    public void ForceReleaseLock()
    {
        // The lock's content is not checked, so a lock held by a running operation elsewhere is
        // removed just the same.
        _store.DeleteFile(".rhglock");
        Logger.Warn("Maintenance", "Lock file removed manually");
    }

    /// <summary>
    /// Deletes the contents of <c>_incoming</c> and recreates the directory empty.
    /// </summary>
    public int ClearIncoming()
    {
        // The count is taken before deletion and is the value returned and logged.
        int count = _store.EnumerateFiles("_incoming", recursive: true).Count();
        if (_store.DirectoryExists("_incoming"))
        {
            _store.DeleteDirectory("_incoming", recursive: true);
        }
        // Recreated whether or not it existed, so _incoming is present and empty afterwards.
        _store.CreateDirectory("_incoming");
        Logger.Warn("Maintenance", $"Cleared _incoming ({count} file(s))");
        return count;
    }

    public ChangeSetRetention.RetentionReport RunRetention(IProgress<SyncProgressData>? progress, CancellationToken ct)
    {
        // The retention settings are read from repo.json on every call, so a changed policy
        // applies on the next run.
        RepoConfig cfg = _engine.ReadConfig();
        return ChangeSetRetention.Apply(_store, cfg.Retention, progress, ct);
    }

    // ------------------------------------------------------------ internals ----

    private static string HashStream(Stream stream)
    {
        // XxHash3 yields a 64-bit value; the "x16" format renders it as exactly 16 lower-case hex
        // digits, with leading zeros kept.
        var xx = new XxHash3();
        xx.Append(stream);
        return xx.GetCurrentHashAsUInt64().ToString("x16");
    }

    /// <summary>False when another caller holds the lock.</summary>
    private bool AcquireLock(string machine, string operation)
    {
        // The lock content is JSON naming the machine, the operation and the UTC time, and Inspect
        // later reports it as LockContent.
        return _engine.TryWriteLock(JsonUtil.Serialize(new { machine, operation, utc = DateTime.UtcNow }));
    }

    private void ReleaseLock()
    {
        // Failure to delete is swallowed so it cannot replace the result or exception of the
        // operation being finished.
        try { _store.DeleteFile(".rhglock"); }
        catch { }
    }
}
