/*
 * Drives the live edit preview. UpdateStraighten scales and rotates the preview transforms from
 * _angle, and QueueAdjust restarts the _editDebounce timer. ApplyPreviewAdjustments copies the
 * untouched base pixels on a worker thread, runs Adjust on the copy and writes the result into the
 * preview bitmap, unless a later call has started in the meantime. Adjust is the same pixel pass
 * RenderEdit applies when saving, so the preview and the saved file get identical colour math.
 * Escape ends the edit and Enter saves it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lumen;

    public partial class MainWindow
{
    /// <summary>
    /// Uses the same CoverScale factor that RenderEdit applies at save time, so the straightened
    /// preview matches the saved pixels, then lays the crop out again over the new geometry.
    /// </summary>
    private void UpdateStraighten()
    {
        var size = FrameSize;
        if (size.IsEmpty || size.Width <= 0) return;      // measure pass: the panel isn't sized yet
        var scale = CoverScale(size.Width, size.Height, _angle);
        _editScale.ScaleX = _editScale.ScaleY = scale;
        _editRotate.Angle = _angle;
        LayoutCrop();
    }

    private void QueueAdjust()
    {
        // Stop then Start makes the timer count its full interval again from the latest call.
        _editDebounce.Stop();
        _editDebounce.Start();
    }

    // ===================================================================
    // Adjustments
    // ===================================================================

    private async void ApplyPreviewAdjustments()
    {
        if (_editBase is null || _editPreview is null) return;
        // Each run takes a new version number; after the await, only the run holding the latest
        // number may write its result.
        int mine = ++_adjustVersion;
        var src = _editBase;
        // Slider values are copied to locals so the worker reads one consistent set even if the
        // sliders move during the await.
        double b = _brightness, c = _contrast, s = _saturation;
        var buf = await Task.Run(() =>
        {
            // Cloning keeps _editBase as the original, so every run adjusts from the base pixels
            // and never stacks onto an earlier result.
            var px = (byte[])src.Clone();
            Adjust(px, b, c, s);
            return px;
        });
        if (mine != _adjustVersion || _editPreview is null) return;   // a newer adjustment superseded this one
        // The stride of width * 4 matches the 4-byte BGRA layout that Adjust works on.
        _editPreview.WritePixels(new Int32Rect(0, 0, _editPreview.PixelWidth, _editPreview.PixelHeight),
                                 buf, _editPreview.PixelWidth * 4, 0);
    }

    /// <summary>Brightness/contrast LUTs plus saturation. Pure, testable.</summary>
    internal static void Adjust(byte[] px, double brightness, double contrast, double saturation)
    {
        // With every slider at zero the pixels are left exactly as they were.
        if (brightness == 0 && contrast == 0 && saturation == 0) return;
        double f = contrast * 1.28;
        // For example, contrast 0 gives f = 0 and cf = 1 (no change), while contrast 50 gives f =
        // 64 and cf = 259*319/(255*195), about 1.66.
        double cf = (259 * (f + 255)) / (255 * (259 - f));     // classic contrast factor
        byte[] lut = new byte[256];
        for (int v = 0; v < 256; v++)
            lut[v] = (byte)Math.Clamp((v - 128) * cf + 128 + brightness * 1.1, 0, 255);

        // Saturation -100 gives sf 0 (grey), and +100 gives sf 2 (double the distance from luma).
        double sf = 1 + saturation / 100;
        // BGRA32, 4 bytes/pixel. Chunks own disjoint byte ranges, so no locking is needed.
        const int rowBytes = 4096 * 4;                        // 16 KB per chunk
        // One chunk covers 4096 pixels, plus one extra, so 10,000 pixels make 3 chunks. When the
        // length is an exact multiple, the last chunk starts at the end and its loop does not run.
        System.Threading.Tasks.Parallel.For(0, px.Length / 4 / 4096 + 1, chunk =>
        {
            int from = chunk * rowBytes;
            int to = Math.Min(px.Length, from + rowBytes);
            for (int i = from; i < to; i += 4)
            {
                // Only B, G and R change; the alpha byte at i+3 is left as it is.
                double b = px[i], g = px[i + 1], r = px[i + 2];
                if (sf != 1)                                  // luma-preserving saturation
                {
                    // The Rec. 601 luma weights are ordered here for B, G, R. Saturation is
                    // applied before the brightness and contrast lookup.
                    double y = 0.114 * b + 0.587 * g + 0.299 * r;
                    b = y + (b - y) * sf; g = y + (g - y) * sf; r = y + (r - y) * sf;
                }
                // Saturation can push a channel outside 0..255, so it is clamped before indexing
                // the table; the int cast truncates, so 255.9 gives 255.
                px[i] = lut[(int)Math.Clamp(b, 0, 255)];
                px[i + 1] = lut[(int)Math.Clamp(g, 0, 255)];
                px[i + 2] = lut[(int)Math.Clamp(r, 0, 255)];
            }
        });
    }

    private void ResetEdit()
    {
        foreach (var s in _editSliders.Values) s.Value = 0;
        _cropRatio = null;
        // The crop is in normalised 0..1 coordinates, so this is the whole image; RenderEdit
        // multiplies it by the pixel size.
        _crop = new Rect(0, 0, 1, 1);
        HighlightRatio();
        // Reapplies the straighten transforms and the crop layout after the reset.
        UpdateStraighten();
    }

    private void EndEdit()
    {
        EditHost.Visibility = Visibility.Collapsed;
        EditHost.Children.Clear();
        _editSource = null;
        _editBase = null;
        // Once _editPreview is null, a preview still running in ApplyPreviewAdjustments discards
        // its result, and SaveEditAsync returns early on the null source.
        _editPreview = null;
        _editFile = null;
    }
    /// <summary>
    /// Returns true only for the two keys it consumes, so the caller can pass any other key on.
    /// </summary>
    private async Task<bool> EditKeyAsync(Key key)
    {
        if (key == Key.Escape) { EndEdit(); return true; }
        if (key == Key.Enter) { await SaveEditAsync(); return true; }
        return false;
    }

    private void Edit_Click(object sender, RoutedEventArgs e) => StartEdit();
}
