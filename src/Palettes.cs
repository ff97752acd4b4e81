using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Lumen;

/// <summary>
/// Color palettes, applied as the first merged resource dictionary of the application.
/// The title bars of open windows follow through StyleTitleBar.
/// </summary>
public static class Palettes
{
    /// <summary>
    /// Each palette's hex values pair with these keys by position, so a new key needs a value at
    /// the same index in every palette; Zip drops keys beyond the last value given.
    /// </summary>
    static readonly string[] Keys = ["Bg", "Panel", "PanelGlass", "Bar", "Side", "Line", "Hover",
        "Pressed", "Rail", "Thumb", "Edge", "Text", "Muted", "Accent", "Danger", "Shade"];

    static ResourceDictionary? s_applied;

    static Palette P(string name, bool dark, params string[] hex) => new(name, dark,
        Keys.Zip(hex).ToDictionary(k => k.First, k => k.Second));

    public static readonly Palette[] All =
    [
        P("Graphite", true,
            "#161618", "#232326", "#E01F1F22", "#161618", "#1B1B1E", "#2C2C30", "#2A2A2E",
            "#333338", "#33FFFFFF", "#4DFFFFFF", "#1AFFFFFF", "#F2F2F3", "#8E8E93", "#0A84FF",
            "#FF453A", "#B3161618"),
        P("Light", false,
            "#F7F7F8", "#FFFFFF", "#EBFFFFFF", "#F7F7F8", "#FFFFFF", "#E4E4E7", "#EBEBED",
            "#E0E0E3", "#1F000000", "#40000000", "#14000000", "#1D1D1F", "#6E6E73", "#0071E3",
            "#D70015", "#B3F7F7F8"),
        P("Midnight", true,
            "#000000", "#161617", "#E0141415", "#000000", "#0A0A0B", "#1F1F21", "#1C1C1E",
            "#262628", "#33FFFFFF", "#40FFFFFF", "#1AFFFFFF", "#F5F5F7", "#86868B", "#FFFFFF",
            "#FF453A", "#B8000000"),
        P("Slate", true,
            "#0F1216", "#1A1E24", "#E0171B21", "#0F1216", "#13161B", "#232830", "#1E232A",
            "#272D36", "#33FFFFFF", "#4DFFFFFF", "#1AFFFFFF", "#E6E9EE", "#8A93A2", "#5AC8FA",
            "#FF6B6B", "#B30F1216"),
    ];

    public sealed record Palette(string Name, bool Dark, Dictionary<string, string> Colors,
        int Backdrop = 0);

    public static Palette Current { get; private set; } = All[0];

    public static string[] Names => [.. All.Select(p => p.Name).Prepend("System")];

    /// <summary>
    /// "System" relies on All[1] being light and All[0] dark; an unknown name falls back to the
    /// first palette.
    /// </summary>
    public static Palette Resolve(string name) =>
        string.Equals(name, "System", StringComparison.OrdinalIgnoreCase)
            ? WindowsUsesLight() ? All[1] : All[0]
            : All.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    public static void Apply(string name)
    {
        var palette = Resolve(name);
        var dict = new ResourceDictionary();
        foreach (var (key, hex) in palette.Colors)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            dict[key] = brush;
            // Each key gets a frozen brush and its Color under the same name plus "Color", e.g.
            // "Accent" and "AccentColor".
            dict[key + "Color"] = color;
        }
        dict["TileRest"] = palette.Dark ? .55 : .8;
        // A window with a system backdrop must show it behind the panes, so a
        // transparent Bg stands in for the usual opaque one.
        dict["WindowBg"] = palette.Backdrop == 0
            ? (Brush)dict["Bg"]
            : Brushes.Transparent;

        // Later dictionaries win, so the single theme dictionary always comes first.
        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the previous theme dictionary is removed, so repeated calls keep exactly one in the
        // merged list.
        if (s_applied != null) merged.Remove(s_applied);
        merged.Insert(0, dict);
        s_applied = dict;
        // Current changes only after the new dictionary is in place, and before the title bars are
        // restyled.
        Current = palette;

        foreach (Window window in Application.Current.Windows)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // A window whose native handle does not exist yet has a zero handle and is skipped.
            if (handle != nint.Zero) Native.StyleTitleBar(handle);
        }
    }

    static bool WindowsUsesLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value, or a failed read, counts as dark.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 1;
        }
        catch { return false; }
    }

    /// <summary>COLORREF for DWM from a color of the current palette.</summary>
    public static int ColorRef(string key)
    {
        // Throws for a key the palette does not define.
        var c = (Color)ColorConverter.ConvertFromString(Current.Colors[key]);
        // A translucent Bg is replaced by an opaque one for the title band.
        if (c.A < 255 && key == "Bg")
            c = Current.Dark ? Color.FromRgb(22, 22, 24) : Color.FromRgb(247, 247, 248);
        // COLORREF is 0x00BBGGRR with alpha dropped, e.g. #0A84FF gives 0x00FF840A.
        return c.R | (c.G << 8) | (c.B << 16);
    }
}
