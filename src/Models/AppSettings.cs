/*
 * Stores machine-wide settings and repo profiles; the active profile is found by looking up
 * ActiveRepoId among the profiles.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AutoSync.Models;

public sealed class AppSettings
{
    public int Version { get; set; } = 1;
    /// Machine-wide identity (NOT per-profile).
    public string MachineName { get; set; } = Environment.MachineName;
    public List<RepoProfile> Profiles { get; set; } = new();
    public string ActiveRepoId { get; set; } = "";

    /// <summary>
    /// Null when ActiveRepoId is empty or no RepoId matches ignoring case; with duplicate ids the
    /// first match wins.
    /// </summary>
    [JsonIgnore] public RepoProfile? Active => string.IsNullOrEmpty(ActiveRepoId) ? null : FindById(ActiveRepoId);
    public RepoProfile? FindById(string repoId) =>
        Profiles.FirstOrDefault(p => string.Equals(p.RepoId, repoId, StringComparison.OrdinalIgnoreCase));
}
