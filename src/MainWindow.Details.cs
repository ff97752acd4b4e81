using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Lumen;

/// <summary>
/// The details panel's content: the file, the picture, the camera and shot, and where it was taken,
/// read off the UI thread once per file and kept in _metaCache.
/// </summary>
public partial class MainWindow
{
    /// <summary>Show the file's details, when the panel is open. Callers don't always await it, so it catches its own failures.</summary>
    private async Task LoadDetailsAsync(MediaFile file)
    {
        if (!_settings.ShowDetails) return;
        try
        {
            if (!_metaCache.TryGetValue(file.Path, out MetaResult? meta))
            {
                meta = await Task.Run(() => ReadDetails(file));
                if (!file.IsVideo) _metaCache[file.Path] = meta;
                else if (_videoPath == file.Path && _vlc is { } vlc)
                {
                    if (_videoOpened)
                    {
                        meta.Sections.Insert(1, new MetaSection("Picture", [new("Dimensions", $"{vlc.NaturalWidth} × {vlc.NaturalHeight}")]));
                        _metaCache[file.Path] = meta;
                    }
                    else
                    {
                        // The player knows the size once the first frame is in: read again then.
                        void Reload() { vlc.Opened -= Reload; _ = LoadDetailsAsync(file); }
                        vlc.Opened += Reload;
                    }
                }
            }
            if (Current == file) RenderDetails(file, meta);
        }
        catch (Exception ex)
        {
            Debug("details: " + ex.Message);
        }
    }

    private static MetaResult ReadDetails(MediaFile file)
    {
        var info = new FileInfo(file.Path);
        List<MetaSection> sections = [];
        AddSection(sections, "File", [("Name", file.Name), ("Folder", info.DirectoryName), ("Size", SizeText(info.Length)), ("Modified", info.LastWriteTime.ToString("g"))]);
        if (file.IsVideo) return new MetaResult(sections);
        try
        {
            using var stream = File.OpenRead(file.Path);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            AddSection(sections, "Picture", [("Dimensions", $"{frame.PixelWidth} × {frame.PixelHeight}")]);
            if (frame.Metadata is BitmapMetadata m)
            {
                AddSection(sections, "Camera", [("Make", m.CameraManufacturer), ("Model", m.CameraModel), ("Lens", m.GetQuery("System.Photo.LensModel") as string)]);
                AddSection(sections, "Shot",
                [
                    ("Exposure", Rational(m.GetQuery("System.Photo.ExposureTime")) is { } t ? (t < 1 ? $"1/{Math.Round(1 / t)} s" : $"{t:0.#} s") : null),
                    ("Aperture", Rational(m.GetQuery("System.Photo.FNumber")) is { } f ? $"f/{f:0.#}" : null),
                    ("ISO", m.GetQuery("System.Photo.ISOSpeed") is ushort iso ? iso.ToString() : null),
                    ("Focal length", Rational(m.GetQuery("System.Photo.FocalLength")) is { } mm ? $"{mm:0.#} mm" : null),
                    ("Taken", DateTime.TryParse(m.DateTaken, out var taken) ? taken.ToString("g") : null),
                ]);
                AddSection(sections, "Location", [("Latitude", Degrees(m, "System.GPS.Latitude", "S")?.ToString("0.######")), ("Longitude", Degrees(m, "System.GPS.Longitude", "W")?.ToString("0.######"))]);
            }
        }
        catch (Exception ex)
        {
            Debug("details: " + ex.Message);   // no decoder or no metadata: the file's own rows still show
        }
        return new MetaResult(sections);
    }

    /// <summary>Rows without a value are left out, and so is a section left with none.</summary>
    private static void AddSection(List<MetaSection> sections, string title, (string Label, string? Value)[] rows)
    {
        List<MetaRow> kept = [.. rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)).Select(r => new MetaRow(r.Label, r.Value!.Trim()))];
        if (kept.Count > 0) sections.Add(new MetaSection(title, kept));
    }

    // EXIF rationals come packed in a ulong: the numerator low, the denominator high.
    private static double? Rational(object? value) =>
        value is ulong r && r >> 32 != 0 ? (uint)r / (double)(r >> 32) : null;

    // GPS keeps degrees, minutes and seconds as three rationals, and the hemisphere in its Ref.
    private static double? Degrees(BitmapMetadata m, string query, string negative)
    {
        if (m.GetQuery(query) is not ulong[] { Length: 3 } dms) return null;
        double degrees = (Rational(dms[0]) ?? 0) + (Rational(dms[1]) ?? 0) / 60 + (Rational(dms[2]) ?? 0) / 3600;
        return m.GetQuery(query + "Ref") as string == negative ? -degrees : degrees;
    }

    private static string SizeText(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.##} GB",
    };

    /// <summary>Fill the panel: a heading per section, which collapses or opens it, over its label/value rows. Null clears it.</summary>
    private void RenderDetails(MediaFile? file, MetaResult? meta)
    {
        DetailsSections.Children.Clear();
        if (file is null || meta is null) return;
        foreach (var section in meta.Sections)
        {
            if (section.Title == "Location" && !_settings.ShowLocation) continue;
            bool collapsed = _settings.CollapsedSections.Contains(section.Title);
            var rows = new StackPanel { Margin = new(0, 0, 0, 10), Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible };
            foreach (var row in section.Rows)
            {
                var line = new DockPanel { Margin = new(0, 3, 0, 3) };
                var label = new TextBlock { Text = row.Label, Foreground = Res("Muted"), FontSize = 12.5, Width = 96 };
                DockPanel.SetDock(label, Dock.Left);
                line.Children.Add(label);
                line.Children.Add(new TextBlock { Text = row.Value, Foreground = Res("Text"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
                rows.Children.Add(line);
            }
            var heading = new TextBlock
            {
                Text = (collapsed ? "▸ " : "▾ ") + section.Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Res("Text"), Cursor = Cursors.Hand, Margin = new(0, 4, 0, 6),
            };
            heading.MouseLeftButtonUp += (_, _) =>
            {
                bool collapse = rows.Visibility == Visibility.Visible;
                rows.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
                heading.Text = (collapse ? "▸ " : "▾ ") + section.Title;
                if (collapse) _settings.CollapsedSections.Add(section.Title);
                else _settings.CollapsedSections.Remove(section.Title);
                _settings.Save();
            };
            DetailsSections.Children.Add(heading);
            DetailsSections.Children.Add(rows);
        }
    }
}
