/*
 * Saves an edit as a new file beside the original. RenderEdit bakes rotation, crop and the shared
 * Adjust pass into a frozen BGRA bitmap. SaveEditAsync chooses an encoder from the source
 * extension and writes an "(edited)" file on a worker thread. JPEG output also carries the
 * source's metadata, with its orientation reset to 1 because the rotation is already in the
 * pixels. After the write, an undo step that lists the new file is pushed, the edit closes, the
 * folder is rescanned and a toast confirms; any exception becomes a toast instead, and the edit
 * stays open.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lumen;

    public partial class MainWindow
{
    // ===================================================================
    // Save: non-destructive, always a new file
    // ===================================================================

    private async Task SaveEditAsync()
    {
        // Returns silently when no edit is open.
        if (_editSource is null || _editFile is not { } file) return;
        try
        {
            // RenderEdit returns a frozen bitmap, which is what lets the encoder inside Task.Run
            // read it off the UI thread.
            var output = RenderEdit(_editSource, _crop, _angle, _brightness, _contrast, _saturation);
            string ext = Path.GetExtension(file.Path).ToLowerInvariant();
            // An extension outside this list, such as ".gif", falls back to PNG, so "a.gif" is
            // saved as "a (edited).png".
            if (ext is not (".jpg" or ".png" or ".tif" or ".bmp" or ".jpeg" or ".jfif" or ".tiff")) ext = ".png";
            // For example, "IMG_1.JPG" becomes "IMG_1 (edited).jpg" in the same folder,
            // lower-cased and passed through UniquePath.
            string target = UniquePath(Path.Combine(Path.GetDirectoryName(file.Path)!,
                Path.GetFileNameWithoutExtension(file.Path) + " (edited)" + ext));
            // A quality setting of 30 is raised to 50.
            int quality = Math.Clamp(_settings.JpegQuality, 50, 100);
            bool jpeg = ext is ".jpg" or ".jpeg" or ".jfif";
            // Only JPEG output gets metadata; PNG, TIFF and BMP files are written without it.
            var meta = jpeg ? CopyableMetadata(file.Path) : null;

            await Task.Run(() =>
            {
                BitmapEncoder encoder = ext switch
                {
                    ".png" => new PngBitmapEncoder(),
                    ".tif" or ".tiff" => new TiffBitmapEncoder(),
                    ".bmp" => new BmpBitmapEncoder(),
                    _ => new JpegBitmapEncoder { QualityLevel = quality },
                };
                // If the metadata is refused, the frame is added again without it, so the save
                // still goes ahead.
                try { encoder.Frames.Add(BitmapFrame.Create(output, null, meta, null)); }
                catch { encoder.Frames.Clear(); encoder.Frames.Add(BitmapFrame.Create(output)); }
                // File.Create replaces any file already at target, and the stream is disposed
                // after Save.
                using var stream = File.Create(target);
                encoder.Save(stream);
            });
            // The undo entry lists the new file, which is how Ctrl+Z (named in the toast) can
            // remove it.
            PushUndo(new CopiedStep(new() { target }));
            EndEdit();
            await RescanKeepingAsync(target);
            ShowToast("Saved " + Path.GetFileName(target) + ". Ctrl+Z removes it");
        }
        catch (Exception ex) { ShowToast("Couldn't save the edit: " + ex.Message); }
    }

    /// <summary>Bakes rotate + crop + adjustments into bitmaps. Pure, testable.</summary>
    internal static BitmapSource RenderEdit(BitmapSource source, Rect crop, double angle,
        double brightness, double contrast, double saturation)
    {
        // The source pixel size drives both the rotated canvas and the crop arithmetic, so a
        // straightened image keeps its original w × h.
        int w = source.PixelWidth, h = source.PixelHeight;

        // Normalise to BGRA32 so pixel layout and byte order are predictable.
        BitmapSource bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        // Angles within ±0.01 degrees count as zero, and the rotation pass is skipped.
        if (Math.Abs(angle) > 0.01)
        {
            // Render the straightened image at full size with transparent corners.
            var dv = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
            using (var dc = dv.RenderOpen())
            {
                double cover = CoverScale(w, h, angle);
                // The image is drawn centred on the origin, so the pushed transforms scale it
                // about its centre by the cover factor, rotate it, then move it to the middle of
                // the w × h canvas.
                dc.PushTransform(new TranslateTransform(w / 2.0, h / 2.0));
                dc.PushTransform(new RotateTransform(angle));
                dc.PushTransform(new ScaleTransform(cover, cover));
                dc.DrawImage(bgra, new Rect(-w / 2.0, -h / 2.0, w, h));
            }
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            bgra = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
        }

        // Crop, then adjust pixels on the cropped region only.
        var region = new Int32Rect((int)Math.Round(crop.X * w), (int)Math.Round(crop.Y * h),
                                   Math.Max(1, (int)Math.Round(crop.Width * w)),
                                   Math.Max(1, (int)Math.Round(crop.Height * h)));
        // Trims the size so the region stays inside the bitmap: X 3990 with a width of 20 becomes
        // width 10.
        region.Width = Math.Min(region.Width, w - region.X);
        region.Height = Math.Min(region.Height, h - region.Y);
        var cropped = new CroppedBitmap(bgra, region);

        // Rows are tightly packed at 4 bytes per pixel, which is the layout Adjust indexes.
        int stride = region.Width * 4;
        var px = new byte[stride * region.Height];
        cropped.CopyPixels(px, stride, 0);
        // Adjust changes px in place, and only the cropped pixels are processed.
        Adjust(px, brightness, contrast, saturation);

        // The output is always 96 DPI, whatever the source's DPI.
        var output = BitmapSource.Create(region.Width, region.Height, 96, 96, PixelFormats.Bgra32, null, px, stride);
        output.Freeze();
        return output;
    }

    /// <summary>EXIF/XMP/IPTC metadata to carry into an edited JPEG. Returns null when unreadable.</summary>
    private static BitmapMetadata? CopyableMetadata(string path)
    {
        // Any failure to open or decode the file gives null, and the save then goes ahead without
        // metadata.
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                                               BitmapCacheOption.OnLoad);
            // Only the first frame's metadata is used.
            if (decoder.Frames[0].Metadata is not BitmapMetadata meta) return null;
            // We bake rotation into the pixels, so reset the EXIF orientation flag.
            var clone = meta.Clone();
            try { clone.SetQuery("System.Photo.Orientation", (ushort)1); }
            catch { /* format doesn't support the query */ }
            // Frozen so that the encoder running inside Task.Run can use it.
            clone.Freeze();
            return clone;
        }
        catch { return null; }
    }
}
