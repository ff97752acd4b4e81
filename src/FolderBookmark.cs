using System.IO;
using System.Text.Json;

namespace Lumen;

/// <summary>
/// Which file was current in a folder and where it stood in the list. Kept as a small
/// file in the folder itself, so each folder has its own.
/// </summary>
public sealed record FolderBookmark(string Name, int Index)
{
    private const string FileName = ".lumen-bookmark.json";

    public void Save(string folder) =>
        File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(this));

    /// <summary>Null when the folder has none or it can't be read.</summary>
    public static FolderBookmark? Read(string folder)
    {
        try
        {
            return JsonSerializer.Deserialize<FolderBookmark>(File.ReadAllText(Path.Combine(folder, FileName)));
        }
        catch
        {
            return null;
        }
    }
}
