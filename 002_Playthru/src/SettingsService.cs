using System;
using System.IO;
using System.Text.Json;

namespace Playthru
{
    /// <summary>
    /// Serialized with default System.Text.Json options, so property names are the JSON keys. A key
    /// missing from the file keeps its initializer value.
    /// </summary>
    public class AppSettings
    {
        public string? SelectedVideoDeviceId { get; set; }
        public string? SelectedAudioOutputDeviceId { get; set; }
        public string? SelectedAudioInputDeviceId { get; set; }
        
        // Vision effect settings
        public double BlurSpread { get; set; } = 1.0;
        public double DarkenPercent { get; set; } = 10.0;
    }

    public static class SettingsService
    {
        /// <summary>
        /// The file sits next to the executable. If that folder cannot be written, Save swallows
        /// the error.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // A file holding only "null" yields the defaults. Malformed JSON throws and
                    // ends in the catch below.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch
            {
                // If there's an error reading settings, just return default settings
            }

            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            try
            {
                var json = JsonSerializer.Serialize(settings);
                // Rewrites the whole file on every call.
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // Silently fail if we can't save settings
            }
        }
    }
}
