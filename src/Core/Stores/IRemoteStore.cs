using AutoSync.Core.Legacy;

namespace AutoSync.Core.Stores;

/// <summary>
/// Path-based remote file store. All paths are forward-slashed and relative to
/// the remote store root; callers never see the underlying storage.
/// </summary>
public interface IRemoteStore
{
    /// <summary>Human-readable root for error messages, e.g. "\\server\share\Project".</summary>
    string RootDescription { get; }

    bool FileExists(string relPath);

    bool DirectoryExists(string relPath);

    void CreateDirectory(string relPath);

    string ReadAllText(string relPath);

    void WriteAllTextAtomic(string relPath, string content);

    byte[] ReadAllBytes(string relPath);

    void WriteAllBytesAtomic(string relPath, byte[] content);

    void Move(string fromRel, string toRel, bool overwrite);

    void DeleteFile(string relPath);

    /// <summary>Immediate child directories only; empty list if the folder does not exist yet.</summary>
    IEnumerable<string> EnumerateDirectories(string relPath);

    /// <summary>Files under <paramref name="relPath"/>, relative to the store root.</summary>
    IEnumerable<RemoteFileInfo> EnumerateFiles(string relPath, bool recursive);

    void DeleteDirectory(string relPath, bool recursive);

    long GetDirectorySize(string relPath);

    RemoteFileInfo? GetFileInfo(string relPath);

    Stream OpenRead(string relPath);

    void Upload(string localFullPath, string relPath, RateLimiter limiter, CancellationToken ct);

    void Download(string relPath, string localFullPath, RateLimiter limiter, CancellationToken ct);
}

/// <summary>
/// Size and last-write time, with a path relative to the store root.
/// </summary>
public sealed class RemoteFileInfo
{
    public string Path { get; set; } = "";

    public long Size { get; set; }

    public DateTime MtimeUtc { get; set; }
}
