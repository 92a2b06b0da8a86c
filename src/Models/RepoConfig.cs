/*
 * Per-repo configuration. A RepoConfig carries an identity (a random 32-hex-digit id from the Guid
 * "N" format), a list of exclusion patterns and its RetentionSettings. The two factories differ
 * only in whether the default exclusion list is filled in.
 */
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;

namespace AutoSync.Models;

/// <summary>
/// Repo identity and policy.
/// </summary>
public sealed class RepoConfig
{
    public int LayoutVersion { get; set; } = 1;
    public string RepoId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string CreatedBy { get; set; } = "";

    public List<string> Exclusions { get; set; } = new();

    public RetentionSettings Retention { get; set; } = new();

    /// <summary>Fresh project: default exclusions.</summary>
    public static RepoConfig CreateDefault(string displayName, string machine) => new()
    {
        RepoId = Guid.NewGuid().ToString("N"),
        DisplayName = displayName,
        CreatedBy = machine,
        Exclusions = new List<string>
        {
            "DerivedDataCache", "Intermediate", "Build", "Binaries",
            "Saved/Logs", "Saved/Autosaves", "Saved/Crashes",
            ".vs", "obj",
            "*.tmp", "Thumbs.db", "desktop.ini",
        },
    };

    /// <summary>Existing project: no default exclusions.</summary>
    public static RepoConfig CreateEmpty(string displayName, string machine) => new()
    {
        RepoId = Guid.NewGuid().ToString("N"),
        DisplayName = displayName,
        CreatedBy = machine,
    };
}

/// <summary>
/// Rules for pruning old change sets. They cover a count limit, an age limit and a total-size cap.
/// </summary>
public sealed class RetentionSettings
{
    public bool UseByDate { get; set; } = false;

    /// <summary>
    /// Only the amount rule is on by default. With the default of 15, AnyRuleActive is true.
    /// </summary>
    public bool UseByAmount { get; set; } = true;
    public int KeepChangeSets { get; set; } = 15;
    public int KeepLastValue { get; set; } = 14;
    public RetentionUnit KeepLastUnit { get; set; } = RetentionUnit.Days;

    /// <summary>
    /// A value of 0 turns the size cap off, as AnyRuleActive shows.
    /// </summary>
    public long MaxTotalBytes { get; set; } = 0;
    public int MinimumKeep { get; set; } = 3;

    /// <summary>
    /// True when at least one rule can prune: the amount rule with a positive count, the date rule
    /// with a positive span, or any positive size cap. MinimumKeep is not consulted here.
    /// </summary>
    [JsonIgnore]
    public bool AnyRuleActive =>
        (UseByAmount && KeepChangeSets > 0) ||
        (UseByDate && KeepLastValue > 0) ||
        MaxTotalBytes > 0;

    /// <summary>
    /// Subtracts KeepLastValue in the chosen unit. Any unit other than Hours or Months falls back
    /// to days, so the defaults give now minus 14 days.
    /// </summary>
    public DateTime CutoffUtc(DateTime nowUtc) => KeepLastUnit switch
    {
        RetentionUnit.Hours => nowUtc.AddHours(-KeepLastValue),
        RetentionUnit.Months => nowUtc.AddMonths(-KeepLastValue),
        _ => nowUtc.AddDays(-KeepLastValue),
    };
}
