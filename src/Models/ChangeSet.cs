/*
 * Data models for one pushed operation. A ChangeSet holds ChangeEntry rows and records the
 * sequence numbers before and after the push. Its id is built from a local-time timestamp and a
 * cleaned machine name, joined by "__".
 */
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;

namespace AutoSync.Models;

/// <summary>One file change inside a change set.</summary>
public sealed class ChangeEntry
{
    public string Path { get; set; } = "";
    public ChangeType Type { get; set; }
    public long Size { get; set; }
    public long PreviousSize { get; set; }

    /// <summary>The bytes this change transfers (0 for deletes).</summary>
    [JsonIgnore]
    public long TransferBytes => Type == ChangeType.Delete ? 0 : Size;
    public bool PreImageStored { get; set; }
}

/// <summary>
/// Everything pushed in one operation.
/// </summary>
public sealed class ChangeSet
{
    public string Id { get; set; } = "";
    public string Machine { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public long SeqBefore { get; set; }
    public long SeqAfter { get; set; }
    public List<ChangeEntry> Entries { get; set; } = new();

    /// <summary>yyyy-MM-dd-HH-mm-ss__MACHINE; timestamp in local time.</summary>
    public static string BuildId(DateTime utc, string machine) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd-HH-mm-ss") + "__" + Sanitize(machine);

    /// <summary>
    /// The "__" separator in BuildId depends on this cleaning.
    /// </summary>
    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops every character the OS forbids in file names and every underscore, so the machine
        // part can never contain "__". For example, "PC_01" becomes "PC01". Trim runs after the
        // filtering.
        var cleaned = new string(s.Where(c => !invalid.Contains(c) && c != '_').ToArray()).Trim();
        // A name that filters down to nothing, such as "__", yields "unknown", so the id never
        // ends in a bare separator.
        return string.IsNullOrEmpty(cleaned) ? "unknown" : cleaned;
    }
}
