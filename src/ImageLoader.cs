using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lumen;

/// <summary>
/// Decodes a photo for the stage through WPF's decoders (Windows' codecs add HEIC, WebP and RAW when
/// their extensions are installed), stood upright by its EXIF orientation, since rotating a photo
/// only rewrites that flag.
/// </summary>
public static class ImageLoader
{
    /// <summary>Fully decoded, turned and frozen, so it can cross from a worker thread. Throws when the file can't be decoded.</summary>
    public static BitmapSource Load(string path)
    {
        using var stream = File.OpenRead(path);
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        return Upright(frame, Orientation(frame));
    }

    /// <summary>The frame's EXIF orientation (1 when there is none or it can't be read).</summary>
    internal static ushort Orientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta
                && meta.GetQuery("System.Photo.Orientation") is ushort o && o is >= 1 and <= 8)
                return o;
        }
        catch { }
        return 1;
    }

    /// <summary>The flag in EXIF's own terms, as MainWindow.Compose reads and writes it: clockwise quarter turns, then a horizontal mirror.</summary>
    internal static (int turn, bool flip) Turns(ushort orientation) => orientation switch
    {
        2 => (0, true),   3 => (2, false), 4 => (2, true),
        5 => (1, true),   6 => (1, false), 7 => (3, true),
        8 => (3, false),  _ => (0, false),
    };

    /// <summary>Turns pixels the way the flag says. The result is decoded and frozen.</summary>
    internal static BitmapSource Upright(BitmapSource bmp, ushort orientation)
    {
        (int quarters, bool flip) = Turns(orientation);
        if (quarters != 0 || flip)
        {
            var turn = new TransformGroup();
            turn.Children.Add(new RotateTransform(quarters * 90));
            if (flip) turn.Children.Add(new ScaleTransform(-1, 1));
            // Cached here, so the turn is paid on the worker thread rather than at first render.
            bmp = new CachedBitmap(new TransformedBitmap(bmp, turn), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        bmp.Freeze();
        return bmp;
    }
}
