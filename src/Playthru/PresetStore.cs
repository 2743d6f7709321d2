using System.Text.Json;

namespace Playthru;

/// <summary>
/// Named picture presets, one JSON file per preset in a folder beside the settings file.
/// </summary>
internal static class PresetStore
{
    public static string Directory => Path.Combine(AppContext.BaseDirectory, "presets");

    private static string PathOf(string name) => Path.Combine(Directory, name + ".json");

    /// <summary>
    /// The saved names, sorted; an absent folder means none.
    /// </summary>
    public static List<string> List()
    {
        if (!System.IO.Directory.Exists(Directory))
            return new List<string>();
        var names = System.IO.Directory.GetFiles(Directory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .ToList();
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Writes the preset under its name, replacing one of the same name.
    /// </summary>
    public static bool Save(PicturePreset preset, out string error)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(PathOf(preset.Name), JsonSerializer.Serialize(preset, opts));
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Null when the preset is missing or cannot be read.
    /// </summary>
    public static PicturePreset? Load(string name)
    {
        try
        {
            return JsonSerializer.Deserialize<PicturePreset>(File.ReadAllText(PathOf(name)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool Delete(string name, out string error)
    {
        try
        {
            if (!File.Exists(PathOf(name)))
            {
                error = "there is no preset named \"" + name + "\"";
                return false;
            }
            File.Delete(PathOf(name));
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
