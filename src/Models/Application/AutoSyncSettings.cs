/*
 * Holds user-adjustable application options: data and log paths plus theme, notification, tray,
 * auto-run and file-logging flags, with only notifications on by default.
 */
namespace AutoSync.Models.Application;

public class AutoSyncSettings
{
    public string DataPath { get; set; } = "";
    public string LogPath { get; set; } = "";
    public bool DarkMode { get; set; }
    public bool ShowNotifications { get; set; } = true;
    public bool StartInTray { get; set; }
    public bool AutoRun { get; set; }
    public bool LogToFile { get; set; }
}
