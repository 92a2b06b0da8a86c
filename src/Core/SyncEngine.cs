using AutoSync.Core.Stores;
using AutoSync.Core.Utils;
using AutoSync.Models;
using AutoSync.Utils;

namespace AutoSync.Core;

/// <summary>
/// Orchestrates Push, Pull, Check and commit for the simple repository layout.
///
/// Layout inside the repository
/// root:
///     _live/    the current tree of all machines
///     _incoming/ staging for the atomic commit (transient)
///     _changes/    one folder per commit (change set)
///     manifest.json.gz, repo.json, state.json, .rhglock, commit.journal.json
///
/// Local machine (project root):
///     .autosync-incoming/      download staging for pull (transient)
///     .autosync-changes/    local change sets, when enabled
///
/// Push: _live is replaced exactly by the local project. Every changed file
/// is uploaded to _incoming first; at commit the old version is moved into the
/// change set as pre-image, then the manifest and state are replaced atomically.
///
/// Pull: the local project is replaced exactly by _live. Every changed file is downloaded
/// to the local staging area first. Only when everything is there, the local
/// files are put aside and the staged files are moved into place.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>Staging dir used at the project root during pull.</summary>
    public const string LocalStagingDir = ".autosync-incoming";

    /// <summary>Change log folder used at the project root during pull (when archiving on pull).</summary>
    public const string LocalChangesDir = ".autosync-changes";

    // Hard-wired local safety exclusions (NOT in repo.json deliberately, so a
    // shared configuration can never let one machine stage into another machine's
    // transfer folder).
    private static readonly string[] HardLocalExclusions =
    {
        LocalStagingDir, LocalChangesDir
    };

    private readonly IRemoteStore _store;
    private readonly LocalStateStore _localStore;
    private readonly ManifestScanner _scanner = new();
    /// <summary>Id given to a repository without one whose repo.json could not be written.</summary>
    private string? _fallbackRepoId;

    public SyncEngine(IRemoteStore store, LocalStateStore localStore)
    {
        _store = store;
        _localStore = localStore;
    }

    // ==================================================================
    // Repository management
    // ==================================================================

    public bool RepositoryExists() => _store.FileExists("repo.json");

    public RepoConfig InitializeRepository(RepoConfig config, string machineName)
    {
        if (RepositoryExists())
            throw new InvalidOperationException($"Repository already initialised at {_store.RootDescription}");

        // Fresh random identity. Every machine uses this to key its local
        // sync state, so it must outlive the repository folder.
        if (string.IsNullOrWhiteSpace(config.RepoId))
            config.RepoId = Guid.NewGuid().ToString("N");
        config.LayoutVersion = RepoLayout.CurrentLayoutVersion;
        config.CreatedUtc = DateTime.UtcNow;
        config.CreatedBy = machineName;

        _store.CreateDirectory("_live");
        _store.CreateDirectory("_incoming");
        _store.CreateDirectory("_changes");

        _store.WriteAllBytesAtomic("manifest.json.gz",
            JsonUtil.SerializeGzip(new Manifest { Machine = machineName, Seq = 0 }));

        _store.WriteAllTextAtomic("repo.json", JsonUtil.Serialize(config));
        _store.WriteAllTextAtomic("state.json", JsonUtil.Serialize(new RepoState
        {
            Seq = 0,
            Machine = machineName,
            UtcTimestamp = DateTime.UtcNow
        }));

        return config;
    }

    /// <summary>
    /// Read the repository configuration. Blocks repositories written by a
    /// newer client, and stamps an id onto pre-1.1 repositories so every
    /// machine keys its local sync state by the same value.
    /// </summary>
    public RepoConfig ReadConfig()
    {
        var config = JsonUtil.Deserialize<RepoConfig>(_store.ReadAllText("repo.json"));
        if (config.LayoutVersion > RepoLayout.CurrentLayoutVersion)
        {
            throw new InvalidOperationException(
                $"Repository layout version {config.LayoutVersion} is newer than this client " +
                "(supports 1). Update AutoSync before continuing.");
        }

        if (string.IsNullOrWhiteSpace(config.RepoId))
        {
            config.RepoId = _fallbackRepoId ??= Guid.NewGuid().ToString("N");
            // When the write fails, the new id exists only in this engine, which keeps it for its
            // later reads. Other machines then generate their own id, so the profiles can disagree
            // until the write succeeds.
            try { WriteConfig(config); } catch { /* read-only media: keep the fallback id */ }
        }
        return config;
    }

    /// <summary>
    /// Make sure a profile carries the repository's identity before any of
    /// its local sync state is touched. Profiles written before repository
    /// ids existed get bound to the repository's id, which was stamped above
    /// and therefore matches the one every other machine used. A profile
    /// whose id disagrees with the repository's (a copied profile, or one
    /// following a rebuilt repository) is re-bound and its stale baseline
    /// thrown away, so it cannot cause a sync based on the wrong tree.
    /// </summary>
    public RepoConfig BindProfile(RepoProfile profile)
    {
        var config = ReadConfig();
        if (string.IsNullOrWhiteSpace(profile.RepoId))
        {
            profile.RepoId = config.RepoId;
        }
        else if (!string.Equals(profile.RepoId, config.RepoId, StringComparison.OrdinalIgnoreCase))
        {
            // The old baseline is cleared under the previous id before the profile is re-bound;
            // after the switch, that id could no longer be reached.
            _localStore.ClearBaseline(profile.RepoId);
            profile.RepoId = config.RepoId;
            profile.LastSyncedSeq = -1;
        }

        if (string.IsNullOrWhiteSpace(profile.DisplayName))
        {
            profile.DisplayName = config.DisplayName;
        }

        return config;
    }

    public void WriteConfig(RepoConfig config) =>
        _store.WriteAllTextAtomic("repo.json", JsonUtil.Serialize(config));

    public RepoState ReadState() => JsonUtil.Deserialize<RepoState>(_store.ReadAllText("state.json"));

    public Manifest ReadRemoteManifest()
    {
        if (!_store.FileExists("manifest.json.gz"))
            return new Manifest();
        return JsonUtil.DeserializeGzip<Manifest>(_store.ReadAllBytes("manifest.json.gz"));
    }

    // ==================================================================
    // Locking
    // ==================================================================

    public bool IsLocked() => _store.FileExists(".rhglock");

    /// <summary>
    /// Read the lock file and describe who holds it. Returns null when the
    /// lock does not exist. The machine name tells a dev why their push is
    /// blocked instead of leaving them guessing.
    /// </summary>
    public string? DescribeLock()
    {
        if (!IsLocked()) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(_store.ReadAllText(".rhglock"));
            var root = document.RootElement;
            string Get(string name) =>
                root.TryGetProperty(name, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String
                    ? el.GetString() ?? ""
                    : "";

            // RoundtripKind keeps the UTC kind from the serialized timestamp, so ToLocalTime
            // converts it correctly. Any value that does not parse shows as "?".
            var started = DateTime.TryParse(Get("StartedUtc"), null,
                              System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : "?";
            return $"{Get("Machine")} ({Get("Operation")}, started {started})";
        }
        catch
        {
            // The lock may be truncated or written by another client; the caller still gets a
            // message and the push stays blocked.
            return "unknown machine";
        }
    }

    private string LockedMessage() =>
        "The repository is locked by " + DescribeLock() + ". " +
        "Another machine is syncing right now. " +
        "If that is not the case (a run was killed), remove the lock in Repo Toolbox. " +
        "Nothing was changed.";

    // ==================================================================
    // Interrupted commits
    // ==================================================================

    public bool HasInterruptedCommit() => FindJournalPath() != null;

    private string? FindJournalPath()
    {
        if (_store.FileExists("commit.journal.json")) return "commit.journal.json";
        // Both the root and the _incoming location are checked, because a journal in either place
        // means a commit may have been left half applied.
        if (_store.FileExists("_incoming/commit.journal.json")) return "_incoming/commit.journal.json";
        return null;
    }

    // ==================================================================
    // Prepare: build manifests, plan sync
    // ==================================================================

    /// <summary>
    /// Compare the local project with the repository. Read-only: the
    /// repository is never written here, whatever comes after.
    /// </summary>
    public PreparedSync Prepare(
        SyncDirection direction,
        RepoProfile profile,
        string machineName,
        IProgress<SyncProgressData>? progress,
        CancellationToken ct)
    {
        if (!profile.IsConfigured)
            throw new InvalidOperationException("Profile is missing RepoRoot or ProjectRoot.");

        var config = BindProfile(profile);

        // Refuse to compare against a repository we cannot read. Treating an
        // unreadable repository as empty would make a pull delete the whole
        // project. The state is read before the local tree is scanned, so an
        // unreadable repository cannot produce a plan.
        var repoState = ReadState();

        var exclusions = BuildExclusions(config);

        // Local manifest, checked against the stored baseline.
        var localBaseline = _localStore.LoadBaseline(profile.RepoId);
        var hashMode = profile.SkipHashOnSync ? HashMode.SizeMtimeOnly : HashMode.IfUnverified;
        var scan = _scanner.Scan(profile.ProjectRoot, exclusions, hashMode, localBaseline,
            machineName, profile.MaxParallelTransfers, progress, ct);
        var localManifest = scan.Manifest;

        progress?.Report(new SyncProgressData { Phase = SyncPhase.ReadingRemote });

        // A missing manifest on a repository that once had content is a
        // connection problem, not an empty repository. Comparing an empty
        // tree against the local project would fill every diff with phantom
        // deletes.
        if (repoState.Seq > 0 && !_store.FileExists("manifest.json.gz"))
        {
            throw new InvalidOperationException(
                $"manifest.json.gz is missing, but the repository is at seq {repoState.Seq}. " +
                "Nothing was changed. Check the connection to the repository; if the file is really gone, " +
                "rebuild it with Repo Toolbox > Adopt _live contents.");
        }

        var remoteManifest = ReadRemoteManifest();

        // A manifest is repository content and reaches paths before any file
        // is written, so it is validated the same way the scanner validates
        // the local tree. A bad path here would otherwise surface as a raw
        // exception from the first transfer.
        if (direction == SyncDirection.Pull)
        {
            var unsafePaths = remoteManifest.Entries
                .Select(e => e.Path)
                .Where(p => !PathRules.IsSafeRelative(p))
                .Take(10)
                .ToList();
            if (unsafePaths.Count > 0)
            {
                throw new InvalidDataException(
                    "The repository manifest contains paths that would point outside the project folder. " +
                    "Nothing was changed.\n\n" + string.Join("\n", unsafePaths));
            }
        }

        progress?.Report(new SyncProgressData { Phase = SyncPhase.Diffing });

        SyncPlan plan = direction == SyncDirection.Push
            ? ManifestDiffer.Mirror(localManifest, remoteManifest, SyncDirection.Push)
            : ManifestDiffer.Mirror(remoteManifest, localManifest, SyncDirection.Pull);
        plan.LocalSeq = profile.LastSyncedSeq;
        plan.RemoteSeq = repoState.Seq;
        plan.RemoteMachine = repoState.Machine;
        // Dirty compares against this machine's last baseline. A missing baseline is judged by
        // ManifestDiffer.
        plan.LocalDirty = ManifestDiffer.IsDirty(localManifest, localBaseline);
        plan.InterruptedCommitDetected = HasInterruptedCommit();
        return new PreparedSync
        {
            Plan = plan,
            LocalManifest = localManifest,
            RemoteManifest = remoteManifest,
            Config = config,
            RemoteState = repoState,
            Profile = profile,
            MachineName = machineName,
            Scan = scan
        };
    }

    /// <summary>
    /// Push the local project into the repository.
    /// Every changed file goes to _incoming first, files slated for deletion or
    /// replacement are moved as pre-images into the change set, then the manifest and
    /// state are replaced atomically. A journal makes an interrupted commit
    /// recoverable, and history is written only after the commit succeeds.
    /// </summary>
    public SyncResult ExecutePush(
        PreparedSync prepared, bool force,
        IProgress<SyncProgressData>? progress,
        CancellationToken ct)
    {
        var plan = prepared.Plan;
        var profile = prepared.Profile;
        var machine = prepared.MachineName;
        var result = new SyncResult();

        if (prepared.Scan.CaseCollisions.Count > 0)
        {
            result.Message = "Case-only filename collisions found. Rename one side before syncing:\n" +
                             string.Join("\n", prepared.Scan.CaseCollisions.Take(10));
            return result;
        }

        // Never upload a tree that could not be fully scanned. A push from a
        // partial scan would delete every file the denied folder contains.
        if (prepared.Scan.Skipped.Count > 0)
        {
            result.Message = SkippedMessage(prepared.Scan.Skipped);
            return result;
        }

        if (HasInterruptedCommit())
        {
            result.Message = "A previous commit did not finish. Recover it first (Repo Toolbox > Recover). Nothing was changed.";
            return result;
        }
        if (IsLocked())
        {
            result.Message = LockedMessage();
            return result;
        }

        // Re-read the state immediately before committing. The whole
        // comparison is read-only, so another machine pushing during it may
        // have finished in the meantime. Writing the manifest now would
        // silently destroy that machine's work.
        var freshState = ReadState();
        // Comparing seq catches a push that finished during Prepare. The lock is taken further
        // down, so a push that starts between this check and AcquireLock is caught there.
        if (freshState.Seq != prepared.RemoteState.Seq)
        {
            result.Message = $"The repository changed since the comparison (seq {prepared.RemoteState.Seq} " +
                             $"-> {freshState.Seq}, {freshState.Machine}). Nothing was changed. " +
                             "Run the push again.";
            return result;
        }

        // Safety: an empty local tree shouldn't accidentally wipe out the repository.
        if (prepared.LocalManifest.Entries.Count == 0 && plan.Deletes.Count > 0)
        {
            result.Message = $"The local project at {profile.ProjectRoot} is empty, but the " +
                             $"repository holds {plan.Deletes.Count} file(s). Check the project " +
                             "path before pushing.";
            return result;
        }
        // RemoteAhead only stops the push when force is false. With force, the other machine's
        // newer files are overwritten, although their pre-images still go into the change set.
        if (plan.RemoteAhead && !force)
        {
            result.Message = $"Remote is at seq {plan.RemoteSeq} ({plan.RemoteMachine}), " +
                             $"this machine last synced at {plan.LocalSeq}. Pull first or force.";
            return result;
        }
        if (!plan.HasChanges)
        {
            result.Success = true;
            result.Message = "Nothing to push.";
            return result;
        }

        var limiter = new Legacy.RateLimiter(profile.RateLimitMbps * 1024L * 1024L);
        var changeSetId = Models.ChangeSet.BuildId(DateTime.UtcNow, machine);

        // The lock is taken only after every read-only check has passed, so an early return never
        // leaves a lock behind. The finally block below always removes it.
        if (!AcquireLock(machine, "push"))
        {
            result.Message = LockedMessage();
            return result;
        }
        try
        {
            // A push that committed between the seq check above and the lock changed seq.
            if (ReadState().Seq != freshState.Seq)
            {
                result.Message = "The repository changed since the comparison. Nothing was changed. Run the push again.";
                return result;
            }

            // 1) Upload new/changed files to _incoming. live is not touched.
            var errors = UploadToIncoming(plan, profile, limiter, progress, ct,
                out long bytesTransferred, out int filesTransferred);

            result.BytesTransferred = bytesTransferred;
            result.FilesTransferred = filesTransferred;

            // Cancellation is checked before the error count, so a cancelled run reports as
            // cancelled even if some uploads also failed. In both cases _incoming is wiped and
            // _live is untouched.
            if (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                result.Message = "Cancelled before commit. Repository untouched.";
                CleanIncoming();
                return result;
            }
            if (errors.Count > 0)
            {
                result.Errors.AddRange(errors);
                result.Message = $"{errors.Count} file(s) failed to transfer. Nothing was committed.";
                CleanIncoming();
                return result;
            }

            // 2) Write journal & commit. _live is still the old version.
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Committing });

            var journal = new CommitJournal
            {
                ChangeSetId = changeSetId,
                Machine = machine,
                SeqBefore = freshState.Seq,
                Entries = plan.All.ToList()
            };
            // The journal is written before any live file moves. If the process dies from here on,
            // HasInterruptedCommit blocks further pushes until recovery replays this journal.
            _store.WriteAllTextAtomic("commit.journal.json", JsonUtil.Serialize(journal));

            var commitedSet = CommitFromJournal(journal, profile.MaxParallelTransfers, progress, ct);

            // 3) Manifest and state replaced atomically
            long newSeq = freshState.Seq + 1;
            // The scanned local manifest becomes the repository manifest, because after the commit
            // _live equals the local tree. This modifies the prepared object in place.
            var manifestOut = prepared.LocalManifest;
            manifestOut.Seq = newSeq;
            manifestOut.Machine = machine;
            manifestOut.CreatedUtc = DateTime.UtcNow;

            // The manifest is written before state.json. A crash between the two leaves state at
            // the old seq while the journal still exists, so recovery redoes both writes from the
            // journal.
            _store.WriteAllBytesAtomic("manifest.json.gz", JsonUtil.SerializeGzip(manifestOut));
            // Retention runs before state.json is written, so a failure there leaves the seq
            // unchanged and the journal in place for recovery.
            ChangeSetRetention.Apply(_store, prepared.Config.Retention, progress, ct);
            _store.WriteAllTextAtomic("state.json", JsonUtil.Serialize(new RepoState
            {
                Seq = newSeq,
                Machine = machine,
                UtcTimestamp = DateTime.UtcNow,
                LastChangeSetId = commitedSet.Id,
                FilesChanged = plan.FileCount,
                BytesTransferred = bytesTransferred
            }));

            // The journal is deleted only after the manifest and state are written; deleting it
            // earlier would hide an incomplete commit from recovery.
            _store.DeleteFile("commit.journal.json");

            // History is recorded only after the commit succeeds, so a failed
            // commit leaves no ghost entry that the next commit's seq would
            // then collide with. Recovery writes its own entry the same way.
            ChangeHistory.Append(_store, ChangeHistory.FromChangeSet(commitedSet, HistoryKind.Push, bytesTransferred));

            profile.LastSyncedSeq = newSeq;
            profile.LastSyncUtc = DateTime.UtcNow;
            // The new baseline is the same manifest that was just uploaded, so the next Prepare
            // can trust size and time stamps for these files.
            _localStore.SaveBaseline(profile.RepoId, manifestOut);

            result.Success = true;
            result.NewSeq = newSeq;
            result.ChangeSetId = commitedSet.Id;
            result.Message = $"Pushed {plan.FileCount} change(s), seq {newSeq}.";
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Done, IsComplete = true });
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation here, after the journal exists, leaves the commit partly applied. The
            // journal stays behind, so the next push is refused until recovery has run.
            result.Cancelled = true;
            result.Message = "Cancelled.";
            return result;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Failed, CurrentFile = ex.Message });
            return result;
        }
        finally
        {
            ReleaseLock();
        }
    }

    private List<TransferError> UploadToIncoming(
        SyncPlan plan, RepoProfile profile, Legacy.RateLimiter limiter,
        IProgress<SyncProgressData>? progress, CancellationToken ct,
        out long bytesTransferred, out int filesTransferred)
    {
        // Leftovers from an earlier aborted upload are removed first, so only files of this push
        // can reach _live at commit.
        CleanIncoming();
        _store.CreateDirectory("_incoming");

        var errors = new System.Collections.Concurrent.ConcurrentBag<TransferError>();
        var transfers = OrderForTransfer(plan.Transfers);

        EnsureThreadPool(profile.MaxParallelTransfers);
        var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, profile.MaxParallelTransfers), CancellationToken = ct };

        long bytesTotal = plan.BytesToTransfer;
        long bytesDone = 0;
        int filesDone = 0;
        try
        {
            Parallel.ForEach(transfers, po, entry =>
            {
                var src = PathRules.ToLocal(profile.ProjectRoot, entry.Path);
                try
                {
                    var dest = RepoLayout.Incoming(entry.Path);
                    _store.Upload(src, dest, limiter, ct);
                    // Progress counts the planned entry size, not the bytes actually sent, so
                    // BytesDone sums to BytesToTransfer only when every file succeeds.
                    long done = Interlocked.Add(ref bytesDone, entry.Size);
                    int nd = Interlocked.Increment(ref filesDone);
                    progress?.Report(new SyncProgressData
                    {
                        Phase = SyncPhase.Transferring,
                        CurrentFile = entry.Path,
                        RecentFiles = new List<string> { entry.Path },
                        BytesDone = done, BytesTotal = bytesTotal,
                        FilesDone = nd, FilesTotal = transfers.Count
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    errors.Add(new TransferError { Path = entry.Path, Message = ex.Message });
                }
            });
        }
        catch (OperationCanceledException) { }

        bytesTransferred = bytesDone;
        filesTransferred = filesDone;
        return errors.ToList();
    }

    /// <summary>Replace _live with _incoming, record the change set. Parallelizable renames.</summary>
    private ChangeSet CommitFromJournal(CommitJournal journal, int parallel,
        IProgress<SyncProgressData>? progress, CancellationToken ct)
    {
        var changeSet = new ChangeSet
        {
            Id = journal.ChangeSetId,
            Machine = journal.Machine,
            CreatedUtc = journal.StartedUtc,
            SeqBefore = journal.SeqBefore,
            SeqAfter = journal.SeqBefore + 1
        };

        var entries = journal.Entries;
        var records = new ChangeEntry[entries.Count];
        int done = 0;

        EnsureThreadPool(parallel);
        RunParallel(entries.Count, parallel, ct, i =>
        {
            var e = entries[i];
            var record = new ChangeEntry { Type = e.Type, Path = e.Path, Size = e.Size, PreviousSize = e.PreviousSize };
            if (e.Type != ChangeType.Added)
            {
                var oldLive = RepoLayout.Live(e.Path);
                // The existence checks let a resumed commit skip files whose pre-image was already
                // moved before the interruption, or whose staged file is already live, so running
                // the pass twice neither fails nor puts the new version over the pre-image.
                if (_store.FileExists(oldLive) && (e.Type == ChangeType.Delete || _store.FileExists(RepoLayout.Incoming(e.Path))))
                {
                    var preimg = RepoLayout.ChangeSetFilePath(journal.ChangeSetId, e.Path);
                    // Moving the old live file into the change set before the staged file is moved
                    // in is what keeps a pre-image. Reversing the two passes would overwrite the
                    // old version with no copy left.
                    _store.Move(oldLive, preimg, overwrite: true);
                    record.PreImageStored = true;
                }
            }
            records[i] = record;
        });
        changeSet.Entries.AddRange(records);

        // The second pass starts only after every pre-image move in the first pass has finished,
        // so no new file can land on a live path whose old version has not yet been put aside.
        RunParallel(entries.Count, parallel, ct, i =>
        {
            var e = entries[i];
            if (e.Type == ChangeType.Delete)
                return;

            var staging = RepoLayout.Incoming(e.Path);
            var live = RepoLayout.Live(e.Path);
            // A staged file that is missing is skipped rather than treated as an error. On a
            // resumed commit it has usually been moved into place already, which makes re-running
            // this pass harmless.
            if (_store.FileExists(staging))
                _store.Move(staging, live, overwrite: true);

            progress?.Report(new SyncProgressData
            {
                Phase = SyncPhase.Committing,
                CurrentFile = e.Path,
                FilesDone = Interlocked.Increment(ref done),
                FilesTotal = entries.Count
            });
        });

        _store.WriteAllTextAtomic(RepoLayout.ChangeSetManifest(journal.ChangeSetId), JsonUtil.Serialize(changeSet));

        PruneEmptyParents(entries.Where(e => e.Type == ChangeType.Delete).Select(e => e.Path));
        CleanIncoming();

        return changeSet;
    }

    /// <summary>
    /// Run an index-based loop at the given parallelism. Unwraps a single
    /// AggregateException so the real cause (disk full, access denied) is
    /// reported instead of a generic one.
    /// </summary>
    private static void RunParallel(int count, int parallel, CancellationToken ct, Action<int> body)
    {
        var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = ct };
        try
        {
            // The body's exceptions come back wrapped. The first inner one is rethrown with its
            // original stack trace; the others are dropped.
            Parallel.For(0, count, po, body);
        }
        catch (AggregateException agg)
        {
            var first = agg.Flatten().InnerExceptions.FirstOrDefault();
            if (first != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
            throw;
        }
    }

    /// <summary>
    /// Resume an interrupted commit from its journal. Re-applies the
    /// rename-into-place step (idempotent), then replaces the manifest and
    /// state exactly like a normal push would.
    /// </summary>
    public SyncResult ResumeInterruptedCommit(RepoProfile profile, string machineName,
        IProgress<SyncProgressData>? progress, CancellationToken ct)
    {
        var result = new SyncResult();
        if (!HasInterruptedCommit())
        {
            result.Success = true;
            result.Message = "No interrupted commit.";
            return result;
        }
        // A journal with a lock may be another machine's push still committing.
        if (IsLocked())
        {
            result.Message = LockedMessage();
            return result;
        }

        if (!AcquireLock(machineName, "resume"))
        {
            result.Message = LockedMessage();
            return result;
        }
        try
        {
            var journalPath = FindJournalPath()!;
            var journal = JsonUtil.Deserialize<CommitJournal>(_store.ReadAllText(journalPath));

            // A journal found under _incoming is copied to the root first, because
            // CommitFromJournal ends by wiping _incoming and would otherwise delete the only copy.
            if (journalPath != "commit.journal.json")
            {
                _store.WriteAllTextAtomic("commit.journal.json", JsonUtil.Serialize(journal));
                _store.DeleteFile(journalPath);
            }

            var commitedSet = CommitFromJournal(journal, profile.MaxParallelTransfers, progress, ct);

            long newSeq = journal.SeqBefore + 1;
            // The manifest is rebuilt from _live instead of reusing any local manifest, because
            // after an interruption only the live tree shows what was really committed. Its hashes
            // stay empty.
            var manifest = RebuildManifestFromLive(journal.Machine, newSeq, ct);

            _store.WriteAllBytesAtomic("manifest.json.gz", JsonUtil.SerializeGzip(manifest));

            _store.WriteAllTextAtomic("state.json", JsonUtil.Serialize(new RepoState
            {
                Seq = newSeq,
                Machine = journal.Machine,
                UtcTimestamp = DateTime.UtcNow,
                LastChangeSetId = commitedSet.Id,
                FilesChanged = journal.Entries.Count
            }));
            _store.DeleteFile("commit.journal.json");

            // Recovery has no transfer figures, so zero bytes are recorded.
            var recovered = ChangeHistory.FromChangeSet(commitedSet, HistoryKind.Recovered, 0);
            recovered.Machine = journal.Machine;
            ChangeHistory.Append(_store, recovered);

            // The rebuilt manifest cannot be verified as the exact local
            // tree, so the next push must run a full scan instead of
            // trusting the stored baseline.
            _localStore.ClearBaseline(profile.RepoId);
            // A seq of -1 marks this machine as never synced, so the next Prepare cannot claim it
            // is up to date without doing a full scan.
            profile.LastSyncedSeq = -1;

            result.Success = true;
            result.NewSeq = newSeq;
            result.ChangeSetId = commitedSet.Id;
            result.Message = $"Recovered interrupted commit, seq {newSeq}. " +
                             "Run a full scan before the next push.";
            return result;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            return result;
        }
        finally
        {
            ReleaseLock();
        }
    }

    /// <summary>Build the repository manifest from the actual _live tree (scanning, no hashes).</summary>
    private Manifest RebuildManifestFromLive(string machine, long seq, CancellationToken ct)
    {
        var manifest = new Manifest { Machine = machine, Seq = seq, CreatedUtc = DateTime.UtcNow };
        var prefix = "_live/";

        foreach (var f in _store.EnumerateFiles("_live", recursive: true))
        {
            ct.ThrowIfCancellationRequested();
            var rel = f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? f.Path[prefix.Length..]
                : f.Path;

            manifest.Entries.Add(new ManifestEntry
            {
                Path = rel,
                Size = f.Size,
                MtimeUtc = f.MtimeUtc,
                Hash = ""
            });
        }
        return manifest;
    }

    /// <summary>
    /// Record the baseline for a pair of trees that were compared and found
    /// identical. Lets the next comparison take the size and timestamp
    /// short-circuit instead of rehashing files whose content it already
    /// knows.
    /// </summary>
    public void ConfirmInSync(PreparedSync prepared)
    {
        if (prepared.Plan.HasChanges)
            throw new InvalidOperationException("ConfirmInSync called with pending changes.");

        var profile = prepared.Profile;
        profile.LastSyncedSeq = prepared.RemoteState.Seq;
        profile.LastSyncUtc = DateTime.UtcNow;
        _localStore.SaveBaseline(profile.RepoId, prepared.LocalManifest);
    }

    // ==================================================================
    // Pull
    // ==================================================================

    public SyncResult ExecutePull(
        PreparedSync prepared, bool force,
        IProgress<SyncProgressData>? progress,
        CancellationToken ct)
    {
        var plan = prepared.Plan;
        var profile = prepared.Profile;
        var machine = prepared.MachineName;
        var result = new SyncResult();

        if (prepared.Scan.CaseCollisions.Count > 0)
        {
            result.Message = "Case-only filename collisions found. Rename one side before syncing:\n" +
                             string.Join("\n", prepared.Scan.CaseCollisions.Take(10));
            return result;
        }

        // Pull would delete local files the scan could not read, so the same
        // refusal applies as for push.
        if (prepared.Scan.Skipped.Count > 0)
        {
            result.Message = SkippedMessage(prepared.Scan.Skipped);
            return result;
        }

        // Safety check: uncommitted local changes => stop.
        if (plan.LocalDirty && !force)
        {
            result.Message = "This machine has local changes that were never pushed. " +
                             "Push first, or force the pull and lose them.";
            return result;
        }
        if (!plan.HasChanges)
        {
            // The trees match the comparison but not the baseline, so record
            // it. Otherwise the next comparison finds no baseline and rehashes
            // the project again.
            ConfirmInSync(prepared);
            result.Success = true;
            result.Message = "Already up to date.";
            return result;
        }

        // The comparison above was read-only. Another machine may have
        // finished a push while this one was still diffing, and pulling now
        // would apply the comparison against a tree that no longer exists.
        var blocker = RepositoryChangedSince(prepared);
        if (blocker != null)
        {
            result.Message = blocker;
            return result;
        }

        // Find blocked files before moving anything.
        var blocked = FindBlockedTargets(profile.ProjectRoot, plan);
        if (blocked.Count > 0)
        {
            result.Message = BlockedMessage(blocked);
            return result;
        }

        var limiter = new Legacy.RateLimiter(profile.RateLimitMbps * 1024L * 1024L);

        var stagingRoot = Path.Combine(profile.ProjectRoot, LocalStagingDir);
        var changeSetId = Models.ChangeSet.BuildId(DateTime.UtcNow, machine);

        try
        {
            // Any staging left by an earlier run is wiped, so only the files downloaded now can be
            // moved into the project.
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
            Directory.CreateDirectory(stagingRoot);

            var errors = new System.Collections.Concurrent.ConcurrentBag<TransferError>();
            var transfers = OrderForTransfer(plan.Transfers);

            EnsureThreadPool(profile.MaxParallelTransfers);
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, profile.MaxParallelTransfers), CancellationToken = ct };
            long bytesDone = 0;
            int filesDone = 0;

            try
            {
                // Staged downloads go under the project root but inside a hard exclusion, so a
                // scan never sees them even if a run dies with staging still present.
                Parallel.ForEach(transfers, po, entry =>
                {
                    try
                    {
                        var src = RepoLayout.Live(entry.Path);
                        // Validate the repository-supplied path before it is
                        // joined onto the staging root, so a ".." can never
                        // download outside the staging folder.
                        var dest = PathRules.ToLocalSafe(stagingRoot, entry.Path);
                        _store.Download(src, dest, limiter, ct);
                        long done = Interlocked.Add(ref bytesDone, entry.Size);
                        int nd = Interlocked.Increment(ref filesDone);
                        progress?.Report(new SyncProgressData
                        {
                            Phase = SyncPhase.Transferring,
                            CurrentFile = entry.Path,
                            RecentFiles = new List<string> { entry.Path },
                            BytesDone = done, BytesTotal = plan.BytesToTransfer,
                            FilesDone = nd, FilesTotal = transfers.Count
                        });
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        errors.Add(new TransferError { Path = entry.Path, Message = ex.Message });
                    }
                });
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                result.Message = "Cancelled before anything was applied.";
                TryDelete(stagingRoot);
                return result;
            }

            result.BytesTransferred = bytesDone;
            result.FilesTransferred = filesDone;

            if (errors.Count > 0)
            {
                result.Errors.AddRange(errors);
                result.Message = $"{errors.Count} file(s) failed to download. Project untouched.";
                TryDelete(stagingRoot);
                return result;
            }

            // A push may have finished while the staged files were arriving.
            // The comparison they support is then stale too, and applying it
            // would write a mixture of old and new content into the project.
            blocker = RepositoryChangedSince(prepared);
            if (blocker != null)
            {
                result.Message = blocker;
                TryDelete(stagingRoot);
                return result;
            }

            // Recheck blocked targets right before writing.
            blocked = FindBlockedTargets(profile.ProjectRoot, plan);
            if (blocked.Count > 0)
            {
                result.Message = BlockedMessage(blocked);
                TryDelete(stagingRoot);
                return result;
            }

            progress?.Report(new SyncProgressData { Phase = SyncPhase.Committing });

            var putAside = Path.Combine(profile.ProjectRoot, LocalChangesDir, changeSetId, "files");

            // First: put aside everything that will be deleted or replaced.
            foreach (var entry in plan.Modifies.Concat(plan.Deletes))
            {
                ct.ThrowIfCancellationRequested();
                var target = LongPath.Extend(PathRules.ToLocalSafe(profile.ProjectRoot, entry.Path));
                // A file the plan expects but which is already gone is skipped, not treated as an
                // error.
                if (!File.Exists(target)) continue;

                if (profile.ArchiveOnPull)
                {
                    var archived = LongPath.Extend(PathRules.ToLocalSafe(putAside, entry.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(archived)!);
                    // The same change set id can repeat within one run only through duplicate
                    // paths; deleting first keeps File.Move from throwing on an existing target.
                    if (File.Exists(archived)) File.Delete(archived);
                    File.Move(target, archived);
                }
                else
                {
                    File.Delete(target);
                }
            }

            // Then move everything in from the staging folder.
            foreach (var entry in plan.Transfers)
            {
                ct.ThrowIfCancellationRequested();
                // Both trees were validated when the staging files were
                // written above, so move straight to where they went rather
                // than resolving the same raw path back out of the layout.
                var src = LongPath.Extend(PathRules.ToLocalSafe(stagingRoot, entry.Path));
                var dest = LongPath.Extend(PathRules.ToLocalSafe(profile.ProjectRoot, entry.Path));
                // A missing staged file is skipped silently; every transfer downloaded without
                // error above, so this only matters if staging was changed from outside.
                if (File.Exists(src))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    if (File.Exists(dest)) File.Delete(dest); // defensive
                    File.Move(src, dest);
                }
            }

            TryDelete(stagingRoot);

            if (profile.ArchiveOnPull)
            {
                PruneLocalChangeSets(profile.ProjectRoot, prepared.Config.Retention);
            }

            // Update the local baseline to be exactly the remote manifest.
            var newLocalManifest = prepared.RemoteManifest;
            newLocalManifest.Seq = prepared.RemoteState.Seq;
            profile.LastSyncedSeq = prepared.RemoteState.Seq;
            profile.LastSyncUtc = DateTime.UtcNow;
            _localStore.SaveBaseline(profile.RepoId, newLocalManifest);

            result.Success = true;
            result.NewSeq = prepared.RemoteState.Seq;
            result.ChangeSetId = changeSetId;
            result.Message = $"Pulled {plan.FileCount} change(s), now at seq {result.NewSeq}.";
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Done, IsComplete = true });
            return result;
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            result.Message = "Cancelled.";
            return result;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            progress?.Report(new SyncProgressData { Phase = SyncPhase.Failed, CurrentFile = ex.Message });
            return result;
        }
    }

    /// <summary>
    /// Reasons a read-only comparison can no longer be trusted once file
    /// content has to be staged. Returns null when nothing changed.
    /// </summary>
    private string? RepositoryChangedSince(PreparedSync prepared)
    {
        if (IsLocked()) return LockedMessage();

        var state = ReadState();
        if (state.Seq != prepared.RemoteState.Seq)
        {
            return $"The repository changed since the comparison (seq {prepared.RemoteState.Seq} " +
                   $"-> {state.Seq}, {state.Machine}). Nothing was changed. Pull again.";
        }
        return null;
    }

    private static List<string> FindBlockedTargets(string projectRoot, SyncPlan plan)
    {
        // A file is considered blocked when it exists but cannot be opened
        // for exclusive read/write access. Read-only files or files
        // locked by Unreal Editor both fail here. This costs one open per
        // affected file, so the files are probed in parallel.
        var blocked = new System.Collections.Concurrent.ConcurrentBag<string>();
        Parallel.ForEach(plan.Modifies.Concat(plan.Deletes), entry =>
        {
            string target;
            // A path that cannot be resolved safely is left out here; the apply step resolves it
            // again and throws there.
            try { target = LongPath.Extend(PathRules.ToLocalSafe(projectRoot, entry.Path)); }
            catch { return; }
            if (!File.Exists(target)) return;
            try
            {
                // A zero-share read/write open fails for read-only files as well as files held
                // open, so both count as blocked. The handle is closed straight away.
                using var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                blocked.Add(entry.Path);
            }
        });
        var list = blocked.ToList();
        // Sorting makes the message order stable, because the parallel probes finish in any order.
        list.Sort(PathRules.Comparer);
        return list;
    }

    /// <summary>
    /// Message when the scan could not read some of the tree, so the plan cannot
    /// be trusted. Expects a non-empty list.
    /// </summary>
    private static string SkippedMessage(List<string> skipped) =>
        $"{skipped.Count} folder(s) or file(s) in the project could not be read. " +
        "Syncing now would treat them as deleted. Fix the permissions or add them to the exclusions. " +
        "Nothing was changed.\n\n" + string.Join("\n", skipped.Take(15)) +
        (skipped.Count > 15 ? $"\n... and {skipped.Count - 15} more" : "");

    /// <summary>
    /// Message for a pull blocked by files a running process holds. Expects a non-empty list.
    /// </summary>
    private static string BlockedMessage(List<string> blocked) =>
        $"{blocked.Count} file(s) are in use or read-only and cannot be replaced. " +
        "Close Unreal Editor (or whatever holds them) and pull again. Nothing was changed.\n\n" +
        string.Join("\n", blocked.Take(15)) +
        (blocked.Count > 15 ? $"\n... and {blocked.Count - 15} more" : "");

    // ==================================================================
    // Helpers
    // ==================================================================

    public static ExclusionMatcher BuildExclusions(RepoConfig config)
        => new(config.Exclusions.Concat(HardLocalExclusions));

    /// <summary>Sort transfers by size (larger files first so they start early, smaller ones go last).</summary>
    private static List<ChangeEntry> OrderForTransfer(IEnumerable<ChangeEntry> transfers)
        => transfers.OrderByDescending(e => e.TransferBytes).ToList();

    /// <summary>
    /// Raise the thread pool's minimum worker count so parallel transfers do
    /// not wait for the pool to grow slowly while it is starved.
    /// </summary>
    private static void EnsureThreadPool(int parallel)
    {
        ThreadPool.GetMinThreads(out int workers, out int ports);
        // One extra worker for each core on top of the transfer workers.
        int wanted = Math.Max(1, parallel) + Environment.ProcessorCount;
        if (workers < wanted)
        {
            ThreadPool.SetMinThreads(wanted, ports);
        }
    }

    /// <summary>False when another machine holds the lock.</summary>
    private bool AcquireLock(string machine, string operation) =>
        TryWriteLock(JsonUtil.Serialize(new { Machine = machine, Operation = operation, StartedUtc = DateTime.UtcNow }));

    /// <summary>
    /// Writes <paramref name="payload"/> as the lock; false when another machine holds it. The lock
    /// is written under a name of its own and moved into place without overwrite, so of two
    /// machines that passed the IsLocked checks at once, only one gets it.
    /// </summary>
    internal bool TryWriteLock(string payload)
    {
        var own = ".rhglock." + Guid.NewGuid().ToString("N");
        _store.WriteAllTextAtomic(own, payload);
        try
        {
            _store.Move(own, ".rhglock", false);
            return true;
        }
        catch (IOException)
        {
            _store.DeleteFile(own);
            return false;
        }
    }

    private void ReleaseLock()
    {
        // A failure to delete the lock is ignored, so the operation's own result is not replaced.
        // A lock that remains has to be removed by hand.
        try { _store.DeleteFile(".rhglock"); } catch { /* ignore */ }
    }

    /// <summary>Delete the incoming folder and recreate it empty.</summary>
    private void CleanIncoming()
    {
        try
        {
            if (_store.DirectoryExists("_incoming"))
                _store.DeleteDirectory("_incoming", true);
            // The folder is recreated so later uploads and moves always have a target; a failure
            // is ignored, leaving whatever was there.
            _store.CreateDirectory("_incoming");
        }
        catch { /* ignore */ }
    }

    /// <summary>Delete empty parent folders in the repository's live tree after deleting files.</summary>
    private void PruneEmptyParents(IEnumerable<string> deletedPaths)
    {
        var candidates = new HashSet<string>(PathRules.Comparer);

        foreach (var p in deletedPaths)
        {
            var parent = PathRules.ParentOf(p);
            // The walk stops at a parent that is already a candidate, because its own ancestors
            // were added when it was first seen.
            while (parent.Length > 0 && candidates.Add(parent))
                parent = PathRules.ParentOf(parent);
        }

        // The deepest folders are handled first, so a parent that only becomes empty after its
        // child is removed is deleted in the same pass.
        foreach (var dir in candidates.OrderByDescending(d => d.Count(c => c == '/')))
        {
            var liveDir = RepoLayout.Live(dir);
            try
            {
                if (_store.DirectoryExists(liveDir) &&
                    !_store.EnumerateFiles(liveDir, false).Any() &&
                    !_store.EnumerateDirectories(liveDir).Any())
                {
                    // A non-recursive delete means a folder that gains a file concurrently is kept
                    // rather than deleted along with its contents.
                    _store.DeleteDirectory(liveDir, false);
                }
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>Prune the local change log using the given retention rules.</summary>
    private static void PruneLocalChangeSets(string projectRoot, RetentionSettings settings)
    {
        if (settings == null || !settings.AnyRuleActive) return;

        string root = Path.Combine(projectRoot, LocalChangesDir);
        if (!Directory.Exists(root)) return;

        try
        {
            var sets = Directory.GetDirectories(root)
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();

            // Without an active amount rule the count limit is unlimited, so nothing is pruned.
            // The minimum is never below 1.
            int daily = settings.UseByAmount && settings.KeepChangeSets > 0 ? settings.KeepChangeSets : int.MaxValue;
            int min = Math.Max(1, settings.MinimumKeep);
            int keep = Math.Max(daily, min);
            // Example: 12 sets with KeepChangeSets 10 and MinimumKeep 3 keep 10, and the 2 oldest
            // by ordinal name are deleted. Ordinal order assumes the names sort oldest first.
            if (sets.Count <= keep) return;

            foreach (var dir in sets.Take(sets.Count - keep))
            {
                try { Directory.Delete(Path.Combine(root, dir!), true); } catch { /* ignore */ }
            }
        }
        catch
        {
            // Pruning is a best-effort tidy-up; never let it fail a pull.
        }
    }

    /// <summary>Best-effort removal of a transient folder; never fails.</summary>
    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { /* ignore */ }
    }
}
