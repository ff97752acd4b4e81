using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Com = System.Runtime.InteropServices.ComTypes;

namespace Lumen;

/// <summary>
/// Rotation, done per file: flipping the photo the family is looking at shouldn't touch the rest of the
/// folder. The EXIF orientation flag is rewritten in place when the decoder understands the container;
/// formats that can't carry the flag fall back to an atomic re-save.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Rotate the photo we're looking at (or the whole selection). Photos turn with the EXIF flag,
    /// videos turn the view — re-encoding footage to turn a screen recording isn't a thing we do to a
    /// family's memories.
    /// </summary>
    async Task RotateTargetsAsync(int quarterTurns)
    {
        // The view turns for a lone video only; with a multi-selection, videos are left out of the
        // file rotation below.
        if (Current?.IsVideo == true && !HasMultiSelection)
        {
            // Double modulo keeps the count in 0..3 even for negative turns: 0 + -1 gives -1 % 4 =
            // -1, then +4 and % 4 give 3 (270°).
            _videoQuarterTurns = ((_videoQuarterTurns + quarterTurns) % 4 + 4) % 4;
            VideoView.LayoutTransform = _videoQuarterTurns == 0
                ? Transform.Identity
                : new RotateTransform(_videoQuarterTurns * 90);
            ShowToast("Rotated the view (the video file isn't changed)");
            return;
        }

        var images = Targets().Where(f => !f.IsVideo).ToList();
        int ok = 0;
        foreach (MediaFile f in images)
            if (await RotateFileAsync(f.Path, quarterTurns, images.Count == 1, images.Count > 1)) ok++;
        // RescanAsync runs only if some file actually changed.
        if (ok > 0) await RescanAsync();   // new records, so the thumbnails reload turned
        if (images.Count > 1) ShowToast($"Rotated {ok} of {images.Count} photos");
    }

    /// <summary>Rotate one image file in place.</summary>
    async Task<bool> RotateFileAsync(string path, int quarterTurns, bool recordUndo, bool quiet = false)
    {
        var ext = System.IO.Path.GetExtension(path);
        // Decoding a big image to flip it isn't UI work.
        bool changed = await Task.Run(() =>
        {
            // These formats can't carry the flag, so their pixels are turned and saved again
            // instead.
            if (ResaveRotate.Contains(ext)) return Resave(path, quarterTurns);
            var current = ReadOrientation(path);
            // The turn is composed with the existing flag, so a photo already marked rotated keeps
            // turning from where it stands.
            return Metadata.TrySetOrientation(path, Compose(current, quarterTurns));
        });
        // False means either an unsupported container or a failed write; the caller can't tell
        // which.
        if (!changed)
        {
            if (!quiet) ShowToast("Lumen can't rotate " + ext.TrimStart('.').ToUpperInvariant() + " files");
            return false;
        }

        if (recordUndo) PushUndo(new RotatedStep(path, quarterTurns));
        // The cached bitmap is still the old way up. Dropping it makes the redisplay decode the
        // turned file.
        _cache.Remove(path);
        if (Current?.Path.Equals(path, StringComparison.OrdinalIgnoreCase) == true)
        {
            await ShowCurrentAsync();
            // A batch rotation announces the total afterwards; per photo would stack toasts.
            if (!quiet && recordUndo) ShowUndoToast("Rotated");
        }
        return true;
    }

    /// <summary>Current EXIF orientation (1 when there is none or we can't read it).</summary>
    static ushort ReadOrientation(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // DelayCreation avoids decoding pixels just to read one metadata value.
            return ImageLoader.Orientation(BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0]);
        }
        catch { }
        // Any failure counts as 1, upright and unflipped, so composing starts from a known state.
        return 1;
    }

    /// <summary>
    /// Compose a new orientation with a clockwise rotation, expressed in EXIF's own terms. The flip is
    /// part of the state rather than an extra preference: after one clockwise turn a horizontal flip
    /// acts vertically, which is exactly what the table encodes.
    /// </summary>
    internal static ushort Compose(ushort orientation, int quarterTurns)
    {
        (int turn, bool flip) = ImageLoader.Turns(orientation);
        // A flipped state turns the other way in EXIF terms. A flipped turn-0 state turned once
        // clockwise gives (0 - 1) → 3, which the table maps to 7.
        int total = ((flip ? turn - quarterTurns : turn + quarterTurns) % 4 + 4) % 4;
        // total is always 0..3, so the discard arm can only be (3, true).
        return (total, flip) switch
        {
            (0, false) => 1, (1, false) => 6, (2, false) => 3, (3, false) => 8,
            (0, true) => 2, (1, true) => 5, (2, true) => 4, _ => 7,
        };
    }

    /// <summary>
    /// Rotate by rewriting the pixels, for formats without a metadata home. The new file replaces the
    /// old one in a single move, so a mishap mid-write can't leave the family without their photo.
    /// Photos lose their EXIF on this path (the new bytes can't carry it).
    /// </summary>
    static bool Resave(string path, int quarterTurns)
    {
        // The temp file sits next to the original, so the final move is a rename on the same
        // volume.
        string temp = path + ".lumen-rotate";
        try
        {
            BitmapSource frame;
            // OnLoad reads every pixel before the stream closes, which lets the original be
            // replaced later.
            using (var stream = File.OpenRead(path))
                frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
            var turned = new TransformedBitmap(frame,
                new RotateTransform((quarterTurns % 4 + 4) % 4 * 90));
            // Any extension other than .png is written with the BMP encoder.
            BitmapEncoder encoder = System.IO.Path.GetExtension(path)
                .Equals(".png", StringComparison.OrdinalIgnoreCase)
                    ? new PngBitmapEncoder()
                    : new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(turned));

            using (var stream = File.Create(temp)) encoder.Save(stream);
            // The overwrite flag swaps in the new file in one step. Until then the original is
            // untouched.
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            Debug("rotate re-save failed: " + ex.Message);
            // A half-written temp file is removed; a failure to delete it is ignored.
            try { File.Delete(temp); } catch { }
            return false;
        }
    }
}
