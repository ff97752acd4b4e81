/*
 * Keeps star ratings per path in a case-insensitive map, loaded from stars.json by Load. A missing
 * or unreadable file gives an empty map. Each Set rewrites the whole file.
 */
using System.IO;
using System.Text.Json;

namespace Lumen;

/// <summary>Star ratings, 1-5; 0 means unrated. Stored beside settings.json.</summary>
public sealed class StarStore
{
    internal const int MaxRating = 5;
    static string FilePath => Path.Combine(Settings.Folder, "stars.json");

    readonly Dictionary<string, int> _stars;

    StarStore(Dictionary<string, int> stars) => _stars = stars;

    public static StarStore Load()
    {
        try
        {
            // The map is copied into a case-insensitive dictionary, because a deserialized
            // dictionary compares keys case-sensitively.
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath)) is { } map)
                return new StarStore(new Dictionary<string, int>(map, StringComparer.OrdinalIgnoreCase));
        }
        catch
        {
        }
        return new StarStore(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
    }

    public int Get(string path) => _stars.TryGetValue(path, out int v) ? v : 0;

    public void Set(string path, int stars)
    {
        // Set(p, 7) stores 5, and Set(p, 0) or a negative value removes p.
        if (stars <= 0) _stars.Remove(path);
        else _stars[path] = Math.Clamp(stars, 1, MaxRating);
        Save();
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            // Writing to a temporary file and then moving it means an interrupted write leaves the
            // old stars.json intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stars, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch
        {
        }
    }
}
