using System;
using System.IO;
using System.Text.Json;

namespace Playthru
{
    public static class SettingsService
    {
        /// <summary>
        /// The file sits next to the executable. If that folder cannot be written, Save drops the
        /// change without notice.
        /// </summary>
        private static string SettingsPath =>
            Path.Combine(AppContext.BaseDirectory, "settings.json");

        /// <summary>
        /// Whether the settings file is there; read before Load, which never tells a missing file apart.
        /// </summary>
        public static bool Exists => File.Exists(SettingsPath);

        public static AppSettings Load()
        {
            try
            {
                // A missing or unreadable file, invalid JSON, or a literal null all yield a fresh
                // default object.
                if (File.Exists(SettingsPath))
                {
                    var result = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
                    if (result != null)
                        return result;
                }
            }
            catch
            {
                // fallthrough to default below
            }

            return new AppSettings();
        }

        /// <summary>
        /// The whole file is overwritten. Callers Load, change one field, then Save, so the other
        /// fields are kept.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, opts));
            }
            catch
            {
                // ignore save errors
            }
        }
    }
}
