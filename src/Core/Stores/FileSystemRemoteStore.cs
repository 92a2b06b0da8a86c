/*
 * Implements the remote store over an ordinary folder path: each relative path is turned into a
 * full path under the trimmed root, passed through LongPath.Extend for direct file calls, then
 * handed to System.IO. Writes go to a sibling .tmp file first and are then swapped into place,
 * with parent folders created as needed. Enumeration results are converted back to root-relative
 * forward-slashed paths, and uploads and downloads delegate to FileTransfer.Copy with the shared
 * rate limiter.
 */
using AutoSync.Core.Legacy;
using AutoSync.Core.Utils;
using AutoSync.Utils;

namespace AutoSync.Core.Stores;

/// <summary>A local or UNC folder as a remote.</summary>
public sealed class FileSystemRemoteStore : IRemoteStore
{
    private readonly string _root;

    public FileSystemRemoteStore(string root)
    {
        // Trailing separators are removed so Path.Combine and relative-path conversion see one
        // consistent root form, e.g. "D:\Sync\Proj\" becomes "D:\Sync\Proj".
        _root = root.TrimEnd('\\', '/');
    }

    public string RootDescription => _root;

    /// <summary>
    /// Stored paths use '/', so they are converted to the platform separator before combining; this
    /// plain form is used for enumeration and transfers, while FullX is used for direct file calls.
    /// </summary>
    private string Full(string relPath) => Path.Combine(_root, relPath.Replace('/', Path.DirectorySeparatorChar));

    private string FullX(string relPath) => LongPath.Extend(Full(relPath));

    public bool FileExists(string relPath) => File.Exists(FullX(relPath));

    public bool DirectoryExists(string relPath) => Directory.Exists(FullX(relPath));

    public void CreateDirectory(string relPath) => Directory.CreateDirectory(FullX(relPath));

    public string ReadAllText(string relPath) => File.ReadAllText(FullX(relPath));

    public byte[] ReadAllBytes(string relPath) => File.ReadAllBytes(FullX(relPath));

    public void WriteAllTextAtomic(string relPath, string content)
    {
        var target = FullX(relPath);
        EnsureParent(target);
        var tmp = target + ".tmp";
        File.WriteAllText(tmp, content);
        ReplaceOrMove(tmp, target);
    }

    public void WriteAllBytesAtomic(string relPath, byte[] content)
    {
        var target = FullX(relPath);
        EnsureParent(target);
        var tmp = target + ".tmp";
        File.WriteAllBytes(tmp, content);
        ReplaceOrMove(tmp, target);
    }

    public void Move(string fromRel, string toRel, bool overwrite)
    {
        var from = FullX(fromRel);
        var to = FullX(toRel);
        EnsureParent(to);
        // File.Move without overwrite fails on an existing target, so an overwrite request deletes
        // it first; the delete and the move are two separate steps.
        if (overwrite && File.Exists(to))
        {
            File.Delete(to);
        }

        File.Move(from, to);
    }

    public void DeleteFile(string relPath)
    {
        var target = FullX(relPath);
        if (File.Exists(target)) File.Delete(target);
    }

    public void DeleteDirectory(string relPath, bool recursive)
    {
        var target = FullX(relPath);
        if (Directory.Exists(target)) Directory.Delete(target, recursive);
    }

    public IEnumerable<string> EnumerateDirectories(string relPath)
    {
        var full = Full(relPath);
        // A missing folder yields nothing instead of throwing, matching the interface's empty-list
        // rule.
        if (!Directory.Exists(full)) yield break;
        foreach (var dir in Directory.EnumerateDirectories(full))
        {
            // LongPath.Strip runs before GetRelativePath so the path is made relative to the plain
            // root.
            yield return PathRules.ToRelative(_root, LongPath.Strip(dir));
        }
    }

    public IEnumerable<RemoteFileInfo> EnumerateFiles(string relPath, bool recursive)
    {
        var full = Full(relPath);
        if (!Directory.Exists(full)) yield break;
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(full, "*", option))
        {
            FileInfo info;
            long size;
            // A file that vanishes or is locked between listing and stat is skipped instead of
            // failing the whole scan; reading Length is the stat.
            try { info = new FileInfo(file); size = info.Length; } catch { continue; } // locked/vanished mid-scan
            yield return new RemoteFileInfo
            {
                Path = PathRules.ToRelative(_root, LongPath.Strip(file)),
                Size = size,
                MtimeUtc = info.LastWriteTimeUtc,
            };
        }
    }

    public long GetDirectorySize(string relPath)
    {
        long total = 0;
        foreach (var file in EnumerateFiles(relPath, true))
        {
            total += file.Size;
        }

        return total;
    }

    public RemoteFileInfo? GetFileInfo(string relPath)
    {
        var full = FullX(relPath);
        if (!File.Exists(full)) return null;
        var info = new FileInfo(full);
        // The caller's relPath is returned as given, not normalized.
        return new RemoteFileInfo { Path = relPath, Size = info.Length, MtimeUtc = info.LastWriteTimeUtc };
    }

    public Stream OpenRead(string relPath) =>
        new FileStream(FullX(relPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024,
            FileOptions.SequentialScan);

    public void Upload(string localFullPath, string relPath, RateLimiter limiter, CancellationToken ct)
    {
        // Both transfer directions pass the plain full path, not the FullX form, to
        // FileTransfer.Copy.
        FileTransfer.Copy(localFullPath, Full(relPath), limiter, ct);
    }

    public void Download(string relPath, string localFullPath, RateLimiter limiter, CancellationToken ct)
    {
        FileTransfer.Copy(Full(relPath), localFullPath, limiter, ct);
    }

    private static void EnsureParent(string fullPath)
    {
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    private static void ReplaceOrMove(string tmp, string target)
    {
        if (File.Exists(target))
        {
            // File.Replace swaps the temp file in over the existing target; where it is
            // unsupported or throws an IOException, the target is deleted and a plain move
            // follows, leaving a short window with no file at the target.
            try { File.Replace(tmp, target, null); return; }
            catch (PlatformNotSupportedException) { /* fall through */ }
            catch (IOException) { /* fall through: e.g. cross-volume */ }
            File.Delete(target);
        }

        File.Move(tmp, target);
    }
}
