/*
 * Copies one file into place, creating its parent folder first. Without a limiter, or with an
 * unlimited one, it uses File.Copy and returns -1 because no bytes are counted; otherwise it
 * streams 1 MiB chunks through the limiter and returns the bytes written.
 */
using AutoSync.Core.Legacy;
using AutoSync.Utils;

namespace AutoSync.Core;

/// <summary>
/// Copies one file to its local destination, throttled when a rate limit is
/// set, and keeps the source's modification time on the throttled path.
/// </summary>
public static class FileTransfer
{
    private const int BufferSize = 1024 * 1024; // 1 MiB

    public static long Copy(string source, string dest, RateLimiter? limiter, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(LongPath.Extend(dir));

        var srcLong = LongPath.Extend(source);
        var dstLong = LongPath.Extend(dest);

        if (limiter == null || limiter.IsUnlimited)
        {
            File.Copy(srcLong, dstLong, overwrite: true);
            return -1; // not observed
        }

        // Taken before the streamed copy, because writing the destination gives it a new write
        // time; this value is put back afterwards.
        var modified = new FileInfo(srcLong).LastWriteTimeUtc;
        var buffer = new byte[BufferSize];
        long total = 0;

        // ReadWrite sharing lets a source that another process still has open for writing be
        // copied.
        using (var input = new FileStream(srcLong, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufferSize, FileOptions.SequentialScan))
        using (var output = new FileStream(dstLong, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
        {
            int read;
            while ((read = input.Read(buffer, 0, BufferSize)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                limiter.Throttle(read, ct);
                output.Write(buffer, 0, read);
                total += read;
            }
        }

        TrySetMtime(dstLong, modified);
        return total;
    }

    private static void TrySetMtime(string path, DateTime utc)
    {
        // A failed timestamp update is ignored, so it never fails a copy whose data already
        // arrived.
        try { File.SetLastWriteTimeUtc(path, utc); } catch { }
    }
}
