/*
 * Saves, lists, loads and deletes presets on disk under PresetStore.Directory, one JSON file per
 * preset name. Every test starts from an empty directory. A corrupt or missing file gives null,
 * and a failed save or delete returns false with a message.
 */
using Playthru;
using Xunit;

namespace Playthru.Tests;

public class PresetStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the preset directory is wiped before every
    /// test and no test sees presets left by another.
    /// </summary>
    public PresetStoreTests()
    {
        if (Directory.Exists(PresetStore.Directory))
            Directory.Delete(PresetStore.Directory, recursive: true);
    }

    [Fact]
    public void APresetSavedByNameIsListedLoadsBackAndIsGoneAfterADelete()
    {
        Assert.Empty(PresetStore.List());
        var preset = new PicturePreset { Name = "Warm night", Contrast = 0.2, GradeTemperature = 0.35, Saturation = 120, AntiAliasing = "SMAA" };

        Assert.True(PresetStore.Save(preset, out string saveError), saveError);
        Assert.True(PresetStore.Save(new PicturePreset { Name = "Arcade" }, out _));
        // Arcade was saved second but is listed first, so List sorts by name rather than keeping
        // the order of saving.
        Assert.Equal(new[] { "Arcade", "Warm night" }, PresetStore.List());

        var loaded = PresetStore.Load("Warm night");
        Assert.NotNull(loaded);
        Assert.Equal(0.2, loaded.Contrast);
        Assert.Equal(0.35, loaded.GradeTemperature);
        Assert.Equal(120, loaded.Saturation);
        Assert.Equal("SMAA", loaded.AntiAliasing);

        Assert.True(PresetStore.Delete("Warm night", out string deleteError), deleteError);
        Assert.Equal(new[] { "Arcade" }, PresetStore.List());
        Assert.Null(PresetStore.Load("Warm night"));
    }

    [Fact]
    public void AnUnreadablePresetLoadsAsNull()
    {
        Directory.CreateDirectory(PresetStore.Directory);
        // A file named Broken.json is what Load("Broken") reads, and its JSON is cut off
        // mid-object.
        File.WriteAllText(Path.Combine(PresetStore.Directory, "Broken.json"), "{ \"Contrast\": ");

        Assert.Null(PresetStore.Load("Broken"));
        // A name with no file also gives null rather than an exception.
        Assert.Null(PresetStore.Load("Never saved"));
    }

    [Fact]
    public void AFailedSaveOrDeleteReturnsFalseWithTheReason()
    {
        Assert.False(PresetStore.Delete("Never saved", out string deleteError));
        Assert.Contains("Never saved", deleteError);

        // The slashes make the name a path into folders that don't exist, so the write fails; Save
        // must catch that and return its message.
        Assert.False(PresetStore.Save(new PicturePreset { Name = "no/such/folder" }, out string saveError));
        Assert.False(string.IsNullOrEmpty(saveError));
    }
}
