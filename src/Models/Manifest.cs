/*
 * A snapshot model. A Manifest holds one ManifestEntry per file, with its size, modification time
 * and optional hash. It offers a case-insensitive path lookup and decides whether two entries'
 * contents differ.
 */
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace AutoSync.Models;

public sealed class ManifestEntry
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }

    /// <summary>Hex hash of the file bytes. Empty when unknown — content comparison then
    /// falls back to size + mtime.</summary>
    public string Hash { get; set; } = "";

    [JsonIgnore]
    public bool HasHash => !string.IsNullOrEmpty(Hash);
}

/// <summary>
/// Full snapshot of a project directory.
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// Used only by ContentDiffers, when at least one side has no hash.
    /// </summary>
    public static readonly TimeSpan MtimeTolerance = TimeSpan.FromSeconds(2);

    public int Version { get; set; } = 1;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string Machine { get; set; } = "";

    public long Seq { get; set; } = -1;
    public List<ManifestEntry> Entries { get; set; } = new();

    /// <summary>
    /// The total is recomputed by a full pass over Entries on every read, and JsonIgnore keeps it
    /// out of the saved manifest.
    /// </summary>
    [JsonIgnore]
    public long TotalBytes { get { long t = 0; foreach (var e in Entries) t += e.Size; return t; } }

    public Dictionary<string, ManifestEntry> ToLookup()
    {
        // Keys compare ignoring case, so "A/b.txt" and "a/B.txt" collapse into one entry.
        var d = new Dictionary<string, ManifestEntry>(Entries.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var e in Entries) d[e.Path] = e; // later row wins on duplicate path
        return d;
    }

    /// <summary>
    /// The checks run in a fixed order: size first, then hashes, then modification time.
    /// </summary>
    public static bool ContentDiffers(ManifestEntry a, ManifestEntry b)
    {
        if (a.Size != b.Size) return true;
        // Hashes decide only when both sides have one, and the hex comparison ignores case.
        if (a.HasHash && b.HasHash) return !string.Equals(a.Hash, b.Hash, StringComparison.OrdinalIgnoreCase);
        // Without both hashes, an absolute time gap up to the tolerance counts as equal. For
        // example, 1.5 s apart gives false and 2.5 s apart gives true.
        var delta = a.MtimeUtc - b.MtimeUtc;
        if (delta < TimeSpan.Zero) delta = delta.Negate();
        return delta > MtimeTolerance;
    }
}
