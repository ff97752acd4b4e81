using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace Lumen;

/// <summary>The few EXIF fields Lumen reads or writes outside the details panel.</summary>
public static class Metadata
{
    /// <summary>When the photo was taken, or null when it doesn't say or can't be read.</summary>
    public static DateTime? ReadDateTaken(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // DelayCreation reads only what it needs. A file with no frames or unreadable metadata
            // throws, and the method then returns null.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            // WPF hands the date back as text, formatted in the current culture.
            if (frame.Metadata is BitmapMetadata meta
                && DateTime.TryParse(meta.DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.None, out var taken))
                return taken;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Writes the EXIF orientation flag. In place when the file has room for it; otherwise the same
    /// frames are re-encoded losslessly (JPEG keeps its compressed data when only metadata changes)
    /// into a temp file that then replaces the original, so a failure leaves the photo whole.
    /// False when the format can't carry the flag.
    /// </summary>
    public static bool TrySetOrientation(string path, ushort orientation)
    {
        try
        {
            // This handle closes when the try block ends, before the fallback reopens the file and
            // the temp file replaces it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var writer = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.Default)
                .Frames[0].CreateInPlaceBitmapMetadataWriter();
            if (writer != null)
            {
                writer.SetQuery("System.Photo.Orientation", orientation);
                // TrySave fails when the file has no padding left for the new value; the fallback
                // below then re-encodes.
                if (writer.TrySave()) return true;
            }
        }
        catch { }   // no room or no writer for this format: re-encode below

        // The temp file sits beside the original, so the final move is a rename within one folder.
        string temp = path + ".lumen-rotate";
        try
        {
            using (var stream = File.OpenRead(path))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                // Only containers whose re-encode loses nothing.
                BitmapEncoder? encoder = decoder switch
                {
                    JpegBitmapDecoder => new JpegBitmapEncoder(),
                    TiffBitmapDecoder => new TiffBitmapEncoder(),
                    _ => null,
                };
                // This returns before the temp file exists, so there is nothing to clean up.
                if (encoder == null) return false;

                for (int i = 0; i < decoder.Frames.Count; i++)
                {
                    BitmapFrame frame = decoder.Frames[i];
                    // Metadata that comes from a decoder is frozen; the clone is a copy that can
                    // be changed.
                    var meta = frame.Metadata?.Clone() as BitmapMetadata;
                    // Only the first frame gets the flag; the other frames keep their metadata as
                    // it was.
                    if (i == 0)
                    {
                        meta ??= new BitmapMetadata(decoder is JpegBitmapDecoder ? "jpg" : "tiff");
                        meta.SetQuery("System.Photo.Orientation", orientation);
                    }
                    encoder.Frames.Add(BitmapFrame.Create(frame, frame.Thumbnail, meta, frame.ColorContexts));
                }
                using var output = File.Create(temp);
                encoder.Save(output);
            }
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            MainWindow.Debug("orientation write failed: " + ex.Message);
            try { File.Delete(temp); } catch { }
            return false;
        }
    }
}
