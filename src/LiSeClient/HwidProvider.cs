/*
 * Produces a stable machine fingerprint: the Windows MachineGuid registry value, or the machine
 * name when that is absent, trimmed, upper-cased, SHA-256 hashed as UTF-8 and returned as 64
 * uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AutoSync.LiSeClient;

public static class HwidProvider
{
    public static string GetHwid()
    {
        var machineGuid = (string?)Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null);

        if (machineGuid == null)
            machineGuid = Environment.MachineName;

        var normalized = machineGuid.Trim().ToUpperInvariant();

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
}
