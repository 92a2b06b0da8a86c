using System.Collections.Concurrent;
using System.IO.Hashing;
using AutoSync.Core.Utils;
using AutoSync.Models;
using AutoSync.Utils;

namespace AutoSync.Core;

/// <summary>Everything a scan learned, including what it could not put in the manifest.</summary>
public sealed class ScanResult
{
    public Manifest Manifest { get; init; } = new();

    /// <summary>Paths that collide on a case-insensitive filesystem (macOS/Windows peers).</summary>
    public List<string> CaseCollisions { get; init; } = new();

    /// <summary>Relative paths whose full length would exceed the safe limit.</summary>
    public List<string> LongPaths { get; init; } = new();

    /// <summary>Files whose hash could not be computed. They still appear in the manifest.</summary>
    public List<string> Unreadable { get; init; } = new();

    /// <summary>Directories/files skipped because of IO errors while walking.</summary>
    public List<string> Skipped { get; init; } = new();

    /// <summary>
    /// Long paths and unreadable files are reported but do not block.
    /// </summary>
    public bool HasBlockingIssues => CaseCollisions.Count > 0 || Skipped.Count > 0;
}

/// <summary>
/// Walks the project tree and builds a <see cref="Manifest"/>.
///
/// Uses a stack-based walk, filters exclusions during enumeration (so excluded
/// subtrees are never entered), never follows reparse points, and tolerates
/// per-entry IO failure instead of aborting the whole scan.
/// </summary>
public sealed class ManifestScanner
{
    private const int HashBufferSize = 1024 * 1024;
    private const int ChangeSetPrefixBudget = 64;

    public ScanResult Scan(
        string projectRoot,
        ExclusionMatcher exclusions,
        HashMode hashMode,
        Manifest? previous,
        string machineName,
        int maxParallelism,
        IProgress<SyncProgressData>? progress,
        CancellationToken ct)
    {
        if (!Directory.Exists(LongPath.Extend(projectRoot)))
            throw new DirectoryNotFoundException("Project root not found: " + projectRoot);

        progress?.Report(new SyncProgressData { Phase = SyncPhase.Scanning });

        var skipped = new List<string>();
        var files = Walk(projectRoot, exclusions, skipped, ct);

        // Lookup from the previous manifest, used only for the WhenChanged reuse check.
        var previousLookup = previous?.ToLookup();
        // Sizes come from the walk, so bytes done can differ from bytes read if files change
        // during the scan.
        var bytesTotal = files.Sum(f => f.Length);
        var hashing = hashMode != HashMode.Never;

        progress?.Report(new SyncProgressData
        {
            Phase = hashing ? SyncPhase.Hashing : SyncPhase.Scanning,
            FilesTotal = files.Count,
            BytesTotal = hashing ? bytesTotal : 0,
        });

        // Concurrent collections because the loop body runs on several threads; the order they end
        // up in is not fixed.
        var entries = new ConcurrentBag<ManifestEntry>();
        var unreadable = new ConcurrentBag<string>();
        long bytesDone = 0;
        int filesDone = 0;

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, maxParallelism),
            CancellationToken = ct,
        };

        Parallel.ForEach(files, options, fi =>
        {
            var rel = PathRules.ToRelative(projectRoot, LongPath.Strip(fi.FullName));
            var mtime = fi.LastWriteTimeUtc;
            // Empty hash means no hash: either hashing is off or the file could not be read.
            var hash = "";

            if (hashing)
            {
                // Size + mtime reuse: skip IO entirely when the previous manifest
                // already has a hash and (size + mtime) both match. This is what
                // makes re-scans cheap when "WhenChanged" is on.
                bool reuse = false;
                if (hashMode == HashMode.WhenChanged
                    && previousLookup != null
                    && previousLookup.TryGetValue(rel, out var prev)
                    && prev.HasHash
                    && prev.Size == fi.Length
                    && Math.Abs((prev.MtimeUtc - mtime).TotalSeconds) <= Manifest.MtimeTolerance.TotalSeconds)
                {
                    hash = prev.Hash;
                    reuse = true;
                }

                if (!reuse)
                {
                    try
                    {
                        hash = ComputeHash(fi.FullName);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must escape so Parallel.ForEach stops, rather than being
                        // recorded as an unreadable file.
                        throw;
                    }
                    catch
                    {
                        // Unreadable (locked, vanished, permission): included with
                        // no hash so it is visible and retryable instead of silent.
                        unreadable.Add(rel);
                    }
                }
            }

            entries.Add(new ManifestEntry
            {
                Path = rel,
                Size = fi.Length,
                MtimeUtc = mtime,
                Hash = hash,
            });

            // Interlocked keeps these totals exact across threads; the returned values are used
            // for reporting.
            var doneBytes = Interlocked.Add(ref bytesDone, fi.Length);
            var doneFiles = Interlocked.Increment(ref filesDone);
            // Report every 64 files and once more for the last one.
            if (progress != null && (doneFiles % 64 == 0 || doneFiles == files.Count))
            {
                progress.Report(new SyncProgressData
                {
                    Phase = hashing ? SyncPhase.Hashing : SyncPhase.Scanning,
                    CurrentFile = rel,
                    FilesDone = doneFiles,
                    FilesTotal = files.Count,
                    BytesDone = doneBytes,
                    BytesTotal = hashing ? bytesTotal : 0,
                });
            }
        });

        var list = entries.ToList();
        // Sorted case-insensitively so paths differing only by case are next to each other, which
        // FindCaseCollisions depends on.
        list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        var manifest = new Manifest
        {
            CreatedUtc = DateTime.UtcNow,
            Machine = machineName,
            Entries = list,
        };

        return new ScanResult
        {
            Manifest = manifest,
            CaseCollisions = FindCaseCollisions(list),
            LongPaths = FindLongPaths(projectRoot, list),
            Unreadable = unreadable.ToList(),
            Skipped = skipped,
        };
    }

    // ---------- walk ----------

    private static List<FileInfo> Walk(string root, ExclusionMatcher exclusions, List<string> skipped, CancellationToken ct)
    {
        var files = new List<FileInfo>(4096);
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();

            string[] subDirs;
            string[] subFiles;
            try
            {
                subDirs = Directory.GetDirectories(LongPath.Extend(dir));
                subFiles = Directory.GetFiles(LongPath.Extend(dir));
            }
            catch (DirectoryNotFoundException)
            {
                // A folder deleted during the walk is dropped silently rather than reported as
                // skipped.
                continue; // vanished mid-walk
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or PathTooLongException or IOException)
            {
                // A trailing "/" marks a directory in the skipped list; any entry here sets
                // HasBlockingIssues.
                skipped.Add(PathRules.ToRelative(root, dir) + "/  (" + ex.GetType().Name + ")");
                continue;
            }

            foreach (var sub in subDirs)
            {
                var stripped = LongPath.Strip(sub);
                var rel = PathRules.ToRelative(root, stripped);

                // Prune: an excluded directory is never entered, so its contents
                // are not scanned, hashed, or reported at all.
                if (exclusions.IsExcluded(rel)) continue;

                // Never traverse reparse points (symlinks/junctions) out of the tree.
                try
                {
                    var attrs = File.GetAttributes(LongPath.Extend(stripped));
                    // A linked directory is neither entered nor reported, so content reached
                    // through it never appears.
                    if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch (DirectoryNotFoundException) { continue; }
                catch (FileNotFoundException) { continue; }
                catch (Exception ex)
                {
                    skipped.Add(rel + "/  (" + ex.GetType().Name + ")");
                    continue;
                }

                stack.Push(stripped);
            }

            foreach (var f in subFiles)
            {
                var stripped = LongPath.Strip(f);
                var rel = PathRules.ToRelative(root, stripped);
                if (exclusions.IsExcluded(rel)) continue;

                try
                {
                    var info = new FileInfo(LongPath.Extend(stripped));
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    files.Add(info);
                }
                catch (FileNotFoundException) { }
                catch (Exception ex)
                {
                    skipped.Add(rel + "  (" + ex.GetType().Name + ")");
                }
            }
        }

        return files;
    }

    // ---------- hazard detection ----------

    /// <summary>
    /// Two entries that differ only by case are the same file to macOS and
    /// Windows but two files to Linux — a guaranteed cross-platform conflict
    /// loop. Detect it at scan time where both peers can see it.
    /// </summary>
    private static List<string> FindCaseCollisions(List<ManifestEntry> entries)
    {
        var result = new List<string>();
        var seen = new Dictionary<string, string>(entries.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (seen.TryGetValue(e.Path, out var existing))
            {
                // Exact duplicates are not reported; only paths that differ by case alone. Each
                // later variant is paired with the first one seen.
                if (!string.Equals(existing, e.Path, StringComparison.Ordinal))
                    result.Add(existing + "  <->  " + e.Path);
            }
            else
            {
                seen[e.Path] = e.Path;
            }
        }
        return result;
    }

    private static List<string> FindLongPaths(string projectRoot, List<ManifestEntry> entries)
    {
        // Budget = project root + room for a changeset prefix; anything that would
        // reach 240 characters is reported.
        var result = new List<string>();
        var budget = projectRoot.Length + ChangeSetPrefixBudget;
        foreach (var e in entries)
        {
            // For example, a 40-character root gives a budget of 104, so any relative path of 136
            // characters or more is reported.
            if (budget + e.Path.Length >= 240) result.Add(e.Path);
        }
        return result;
    }

    // ---------- hashing ----------

    /// <summary>Streaming XXH3-64 of a file, as 16 lowercase hex digits.</summary>
    public static string ComputeHash(string path)
    {
        using var stream = new FileStream(LongPath.Extend(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, HashBufferSize, FileOptions.SequentialScan);
        var hasher = new XxHash3();
        hasher.Append(stream);
        // "x16" zero-pads, so every hash is exactly 16 hex digits and hashes compare as strings.
        return hasher.GetCurrentHashAsUInt64().ToString("x16");
    }
}
