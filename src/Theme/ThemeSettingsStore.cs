/*
 * Persists the theme mode as indented JSON in theme.json under the user's roaming application-data
 * folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AutoSync.Theme
{
    public static class ThemeSettingsStore
    {
        private static string BaseDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NameofProject");
        private static string FilePath => Path.Combine(BaseDir, "theme.json");

        private sealed class Dto { public ThemeMode Mode { get; set; } }

        public static ThemeMode Load()
        {
            try
            {
                // A missing file, unreadable or malformed JSON, and a null result all fall back to
                // Light. The catch swallows any exception.
                if (!File.Exists(FilePath)) return ThemeMode.Light;
                var json = File.ReadAllText(FilePath);
                // Without a string enum converter, Mode is read and written as its numeric value.
                var dto = JsonSerializer.Deserialize<Dto>(json);
                return dto?.Mode ?? ThemeMode.Light;
            }
            catch
            {
                return ThemeMode.Light;
            }
        }

        public static void Save(ThemeMode mode)
        {
            // Save has no try/catch, so IO errors propagate up through SetMode to its caller.
            Directory.CreateDirectory(BaseDir);
            var dto = new Dto { Mode = mode };
            var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
    }
}
