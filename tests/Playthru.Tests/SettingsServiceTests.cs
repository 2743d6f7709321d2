/*
 * Saves settings to the settings.json file next to the test binary and loads them back. It also
 * checks that a missing, malformed or null file gives the defaults, and that keys left out of a
 * partial file keep their default values.
 */
using Playthru;
using Xunit;

namespace Playthru.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// SettingsService is expected to read and write this exact file, which is why the tests delete
    /// or overwrite it directly.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");

    [Fact]
    public void SavedSettingsComeBackOnTheNextLoad()
    {
        File.Delete(SettingsFile);
        Assert.False(SettingsService.Exists);

        // With no file present, Load still returns a full settings object holding the defaults.
        var settings = SettingsService.Load();
        settings.SelectedVideoDeviceId = "video-7";
        settings.Contrast = 0.25;
        settings.AntiAliasing = AntiAliasingModes.Smaa;
        settings.HasCompletedSetup = true;
        settings.LastUpdateCheckUtc = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        SettingsService.Save(settings);

        Assert.True(SettingsService.Exists);
        var loaded = SettingsService.Load();
        Assert.Equal("video-7", loaded.SelectedVideoDeviceId);
        Assert.Equal(0.25, loaded.Contrast);
        Assert.Equal("SMAA", loaded.AntiAliasing);
        Assert.True(loaded.HasCompletedSetup);
        // The DateTime was built with DateTimeKind.Utc, and the round trip has to keep it equal to
        // what was saved.
        Assert.Equal(settings.LastUpdateCheckUtc, loaded.LastUpdateCheckUtc);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrMalformedFileLoadsTheDefaults(string? content)
    {
        File.Delete(SettingsFile);
        if (content is not null)
            File.WriteAllText(SettingsFile, content);

        var loaded = SettingsService.Load();

        // Exists only reports whether the file is there, so it is true even when the content is
        // malformed.
        Assert.Equal(content is not null, SettingsService.Exists);
        Assert.Equal(85.0, loaded.DarkenPercent);
        Assert.Equal("Auto", loaded.ColorRange);
        Assert.False(loaded.HasCompletedSetup);
        File.Delete(SettingsFile);
    }

    [Fact]
    public void KeysMissingFromTheFileKeepTheirDefaults()
    {
        // Only Volume is in the file; WriteAllText replaces whatever a previous test left there.
        File.WriteAllText(SettingsFile, "{\"Volume\": 40}");

        var loaded = SettingsService.Load();

        Assert.Equal(40, loaded.Volume);
        // Saturation and DiscordRichPresence are absent from the file, so they keep the values the
        // settings type starts with.
        Assert.Equal(100.0, loaded.Saturation);
        Assert.True(loaded.DiscordRichPresence);
        File.Delete(SettingsFile);
    }
}
