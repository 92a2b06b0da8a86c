/*
 * Reads the running assembly's version string and strips semantic-version build metadata from it.
 */
using System.Reflection;

namespace AutoSync.Updater;

internal static class VersionUtil
{
    public static string GetInstalledVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The informational version is preferred, then the file version, then "0.0.0". Either
        // found value is trimmed.
        string? informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)) return informational.Trim();
        string? fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (!string.IsNullOrWhiteSpace(fileVersion)) return fileVersion.Trim();
        return "0.0.0";
    }

    public static string StripBuildMeta(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
        string trimmed = v.Trim();
        // Cuts at the first '+', so "1.4.2+build.7" becomes "1.4.2". A blank input yields "0.0.0".
        int plus = trimmed.IndexOf('+');
        return plus < 0 ? trimmed : trimmed.Substring(0, plus);
    }
}
