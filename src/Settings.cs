using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lumen;

/// <summary>
/// Remembered between sessions, as JSON under %APPDATA%\Lumen. Left/Top start as NaN.
/// </summary>
public sealed class Settings
{
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lumen");
    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// NaN means no remembered position yet.
    /// </summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 820;
    public bool Maximized { get; set; }
    public SortMode Sort { get; set; }
    public int Volume { get; set; } = 100;
    public bool Muted { get; set; }
    public bool PlayNextVideo { get; set; }
    public bool IncludeSubfolders { get; set; }
    public bool EnlargeSmallImages { get; set; } = true;
    /// <summary>One of the Palettes names; "System" follows the Windows apps light/dark setting.</summary>
    public string Theme { get; set; } = "Graphite";
    /// <summary>
    /// Properties absent from an older file keep these initial values.
    /// </summary>
    public int SlideshowSeconds { get; set; } = 5;
    public bool ShowDetails { get; set; }
    public bool ShowFilmstrip { get; set; }
    public bool StarredOnly { get; set; }
    public bool ShowLocation { get; set; } = true;
    public bool ShowStatusBar { get; set; } = true;
    public int JpegQuality { get; set; } = 92;
    public string ZoomPlacement { get; set; } = "Status";
    public bool HardwareDecoding { get; set; } = true;
    /// <summary>Last folders used with Move to...</summary>
    public List<string> MoveTargets { get; set; } = [];
    public bool LoopVideos { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public List<string> CollapsedSections { get; set; } = [];
    /// <summary>Last version announced in the what's new screen.</summary>
    public string LastVersionSeen { get; set; } = "";

    /// <summary>
    /// Never written to or read from the file, so a loaded instance always reports false.
    /// </summary>
    [JsonIgnore]
    public bool IsNew { get; private set; }

    public static Settings Load()
    {
        try
        {
            // A file containing "null" also yields defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOptions) ?? new Settings();
        }
        catch { }   // first run or unreadable: start from defaults
        // IsNew is true only when no file exists; an unreadable file gives defaults with IsNew
        // false.
        return new Settings { IsNew = !File.Exists(FilePath) };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch { }   // losing a preference is not worth a dialog on close
    }

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,   // NaN on first run
    };
}
