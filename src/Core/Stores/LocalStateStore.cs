using AutoSync.Models;
using AutoSync.Utils;

namespace AutoSync.Core.Stores;

/// <summary>
/// Per-computer tool files, kept in LocalApplicationData: the profile list
/// (<c>local.json</c>) and the per-repository baseline manifest. Nothing here is
/// authoritative — losing the whole folder only re-creates profiles and forces one rescan.
/// </summary>
public sealed class LocalStateStore
{
    private readonly string _dir;

    public LocalStateStore(string? directory = null)
    {
        // Defaults to a folder under LocalApplicationData for this user, created on demand along
        // with the baselines folder.
        _dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoSync");
        Directory.CreateDirectory(_dir);
        Directory.CreateDirectory(BaselineDir);
    }

    public string RootDirectory => _dir;

    private string SettingsPath => Path.Combine(_dir, "local.json");
    private string BaselineDir => Path.Combine(_dir, "baselines");
    private string BaselinePath(string repoId) => Path.Combine(BaselineDir, Sanitize(repoId) + ".manifest.gz");

    // The previous known-good copy, kept across local.json rewrites so the profiles can
    // still be loaded when the current file becomes unreadable.
    private string SettingsBackupPath => SettingsPath + ".bak";

    public AppSettings LoadSettings()
    {
        // Order of fallback: current file, then .bak, then defaults.
        if (TryLoad(SettingsPath, out var settings)) return settings;

        // Unreadable settings are preserved, not overwritten blindly: keep the copy aside so
        // the profiles can be recovered by hand, then fall back to the defaults.
        if (File.Exists(SettingsPath))
        {
            // The timestamp in the name keeps earlier corrupt copies from being overwritten by
            // later ones.
            var corrupt = SettingsPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try { File.Copy(SettingsPath, corrupt, true); } catch { /* best effort */ }
            Logger.Error("Settings", $"local.json could not be read, copy kept as {Path.GetFileName(corrupt)}");
        }

        if (TryLoad(SettingsBackupPath, out settings))
        {
            Logger.Warn("Settings", "Loaded profiles from local.json.bak");
            return settings;
        }

        return new AppSettings();
    }

    private static bool TryLoad(string path, out AppSettings settings)
    {
        // On failure the out value is a fresh default, never null.
        settings = new AppSettings();
        if (!File.Exists(path)) return false;
        try
        {
            settings = JsonUtil.Deserialize<AppSettings>(File.ReadAllText(path));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        var tmp = SettingsPath + ".tmp";
        // The new content is written fully to a temporary file before anything else is touched.
        File.WriteAllText(tmp, JsonUtil.Serialize(settings));
        // Only a readable current file is worth demoting to .bak.
        if (File.Exists(SettingsPath) && TryLoad(SettingsPath, out _))
        {
            try { File.Copy(SettingsPath, SettingsBackupPath, true); } catch { /* best effort */ }
        }

        // Moving with overwrite swaps in the new file in one step.
        File.Move(tmp, SettingsPath, true);
    }

    /// <summary>Puts a profile into the list, replacing a profile with the same identity.</summary>
    public void UpsertProfile(AppSettings settings, RepoProfile profile)
    {
        // Profiles without a RepoId can't be matched by identity, so they are only added when that
        // exact instance isn't already in the list.
        if (string.IsNullOrEmpty(profile.RepoId))
        {
            if (!settings.Profiles.Contains(profile))
            {
                settings.Profiles.Add(profile);
            }

            SaveSettings(settings);
            return;
        }

        // Matching on RepoId ignores case; a matching profile is replaced in place, keeping its
        // position in the list.
        var index = settings.Profiles.FindIndex(p =>
            string.Equals(p.RepoId, profile.RepoId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            settings.Profiles[index] = profile;
        }
        else
        {
            settings.Profiles.Add(profile);
        }

        SaveSettings(settings);
    }

    public Manifest? LoadBaseline(string repoId)
    {
        if (string.IsNullOrEmpty(repoId)) return null;
        var path = BaselinePath(repoId);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonUtil.DeserializeGzip<Manifest>(File.ReadAllBytes(path));
        }
        catch
        {
            // Returning null makes IsDirty treat the folder as having no baseline.
            return null; // corrupt baseline: just rescan next time
        }
    }

    public void SaveBaseline(string repoId, Manifest manifest)
    {
        if (string.IsNullOrEmpty(repoId)) return;
        var path = BaselinePath(repoId);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonUtil.SerializeGzip(manifest));
        File.Move(tmp, path, true);
    }

    public void ClearBaseline(string repoId)
    {
        if (string.IsNullOrEmpty(repoId)) return;
        var path = BaselinePath(repoId);
        if (File.Exists(path)) File.Delete(path);
    }

    private static string Sanitize(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid file-name characters are dropped; an id left blank falls back to "unknown", so
        // different ids can share one baseline file.
        var clean = new string(s.Where(c => !bad.Contains(c)).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "unknown" : clean;
    }
}
