/*
 * Holds the application's settings as mutable properties with starting values, and PicturePreset,
 * a named, timestamped record of the picture adjustments alone; neither type checks ranges or
 * values.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Playthru
{
    public class AppSettings
    {
        public string? SelectedVideoDeviceId { get; set; }
        public string? SelectedAudioOutputDeviceId { get; set; }
        public string? SelectedAudioInputDeviceId { get; set; }
        /// <summary>
        /// Vibrance through GradeBlue start at 0, unlike Saturation, which starts at 100;
        /// PicturePreset uses the same starting values for the fields it shares.
        /// </summary>
        public double Vibrance { get; set; } = 0;
        public double Contrast { get; set; } = 0;
        public double NoiseReduction { get; set; } = 0;
        public double Sharpen { get; set; } = 0;
        public double GradeShadows { get; set; } = 0;
        public double GradeMidtones { get; set; } = 0;
        public double GradeHighlights { get; set; } = 0;
        public double GradeTemperature { get; set; } = 0;
        public double GradeTint { get; set; } = 0;
        public double GradeSaturation { get; set; } = 0;
        public double GradeRed { get; set; } = 0;
        public double GradeGreen { get; set; } = 0;
        public double GradeBlue { get; set; } = 0;
        public double BlurSpread { get; set; } = 12.0;
        public double DarkenPercent { get; set; } = 85.0;
        public double Saturation { get; set; } = 100.0;
        /// <summary>
        /// Stored as a free string, so a value such as "smaa" is kept as written;
        /// AntiAliasingModes.Normalise would turn it into Off because its match is case-sensitive.
        /// </summary>
        public string AntiAliasing { get; set; } = AntiAliasingModes.Off;
        public double SmaaStrength { get; set; } = 150;
        public double Volume { get; set; } = 100.0;
        public bool HasCompletedSetup { get; set; } = false;
        public bool SkipStartupIntro { get; set; } = false;
        public bool HideMenuOnAutoStart { get; set; } = false;
        public bool DiscordRichPresence { get; set; } = true;
        public string DismissedUpdateVersion { get; set; } = "";
        /// <summary>
        /// Null until a check time is assigned; no default date is set.
        /// </summary>
        public DateTime? LastUpdateCheckUtc { get; set; }
        public string LastRunVersion { get; set; } = "";
        /// <summary>
        /// ColorRange and ColorMatrix start as "Auto", and CaptureSubtype as an empty string;
        /// nothing here restricts them to known values.
        /// </summary>
        public string ColorRange { get; set; } = "Auto";
        public string ColorMatrix { get; set; } = "Auto";
        public string CaptureSubtype { get; set; } = "";
    }

    /// <summary>
    /// Carries a subset of AppSettings: the picture adjustments, Saturation and AntiAliasing, but
    /// not devices, volume, BlurSpread, DarkenPercent or SmaaStrength.
    /// </summary>
    public class PicturePreset
    {
        public string Name { get; set; } = "";
        public DateTime SavedUtc { get; set; }
        public string SavedWithVersion { get; set; } = "";

        public double Vibrance { get; set; }
        public double Contrast { get; set; }
        public double NoiseReduction { get; set; }
        public double Sharpen { get; set; }
        public double GradeShadows { get; set; }
        public double GradeMidtones { get; set; }
        public double GradeHighlights { get; set; }
        public double GradeTemperature { get; set; }
        public double GradeTint { get; set; }
        public double GradeSaturation { get; set; }
        public double GradeRed { get; set; }
        public double GradeGreen { get; set; }
        public double GradeBlue { get; set; }
        public double Saturation { get; set; } = 100;
        public string AntiAliasing { get; set; } = AntiAliasingModes.Off;
        /// <summary>
        /// SupersampleFactor has no counterpart in AppSettings and starts at 1.
        /// </summary>
        public int SupersampleFactor { get; set; } = 1;
    }
}
