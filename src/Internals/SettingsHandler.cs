/*
 * Keeps the application settings in memory and stores them as indented JSON in a roaming AppData
 * folder that has config, data and logs subfolders. Call Load first: it creates the folders, then
 * reads the settings file or falls back to defaults. Save writes Current back and reports failures
 * in a message box instead of throwing.
 */
using System;
using System.IO;

namespace AutoSync.Internals;

public static class SettingsHandler
{
    private static readonly string AppDataRoot =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "AutoSync");

    private static readonly string ConfigDir =
        Path.Combine(AppDataRoot, "config");

    private static readonly string DefaultDataDir =
        Path.Combine(AppDataRoot, "data");

    private static readonly string LogsDir =
        Path.Combine(AppDataRoot, "logs");

    public static AutoSync.Models.Application.AutoSyncSettings Current { get; private set; }
        = new();

    private static readonly string SettingsFile =
        Path.Combine(ConfigDir, "settings.json");

    public static void Load()
    {
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(LogsDir);

        if (File.Exists(SettingsFile))
        {
            try
            {
                var json = File.ReadAllText(SettingsFile);

                // A file holding the JSON literal null deserializes to null, so the fallback keeps
                // Current non-null.
                Current =
                    System.Text.Json.JsonSerializer
                        .Deserialize<AutoSync.Models.Application.AutoSyncSettings>(json)
                    ?? new();
            }
            catch
            {
                // Malformed or unreadable JSON resets to defaults but leaves the bad file on disk.
                Current = new();
            }
        }
        else
        {
            Current = new();
            // Load writes a file only when none exists.
            Save();
        }

        Directory.CreateDirectory(GetDataPath());
    }

    public static void Save()
    {
        try
        {
            // Recreated here so Save also works if Load has not run.
            Directory.CreateDirectory(ConfigDir);

            var json =
                System.Text.Json.JsonSerializer.Serialize(
                    Current,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(
                "Settings could not be saved: " + ex.Message);
        }
    }

    public static string GetConfigPath()
        => ConfigDir;

    public static string GetDataPath()
        => DefaultDataDir;

    public static string GetLogPath()
        => LogsDir;

    public static string GetRootPath()
        => AppDataRoot;
}
