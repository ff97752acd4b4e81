using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Lumen;

/// <summary>
/// Video cutting and GIF creation built on LibVLC (already a dependency for playback),
/// so there's no ffmpeg to download or bundle.
/// </summary>
public static class VideoTools
{
    public const double MaxGifSeconds = 15;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point whatever the system locale. For example,
    /// 12.34567 becomes "12.346" and 3.0 becomes "3".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Path for an :sout destination expression — forward slashes and single quotes so spaces
    /// and quotes inside the path don't break the chain syntax.
    /// </summary>
    private static string ChainPath(string path)
    {
        var p = path.Replace('\\', '/');
        // C:\My Videos\clip.mp4 becomes 'C:/My Videos/clip.mp4'. A path containing a single quote
        // is wrapped in double quotes instead, with any double quote escaped.
        return p.Contains('\'') ? "\"" + p.Replace("\"", "\\\"") + "\"" : "'" + p + "'";
    }

    /// <summary>
    /// Writes the [start, end] section to a new MP4 by stream copy (no re-encoding, so it's fast
    /// and lossless). Returns null on success, or an error message.
    /// </summary>
    public static Task<string?> CutAsync(string source, double start, double end, string destination) =>
        Task.Run<string?>(() =>
        {
            // Any older file at the destination is removed first, so the size check below can't
            // mistake it for this cut's output.
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }

            using var media = new Media(VlcPlayer.Lib, source, FromType.FromPath);
            media.AddOption($":start-time={Num(start)}");
            media.AddOption($":stop-time={Num(end)}");
            media.AddOption(":no-sout-spu");
            media.AddOption(":sout-all");
            media.AddOption($":sout=#std{{access=file,mux=mp4,dst={ChainPath(destination)}}}");
            media.AddOption(":sout-keep");

            using var mp = new MediaPlayer(VlcPlayer.Lib);
            using var done = new ManualResetEventSlim();
            var failed = false;
            mp.EndReached += (_, _) => done.Set();
            mp.EncounteredError += (_, _) => { failed = true; done.Set(); };

            mp.Play(media);
            // The wait allows twice the section plus 20 s, and at least 30 s. A 10 s cut gets 40
            // s, and a two-minute cut gets 260 s.
            var finished = done.Wait(TimeSpan.FromSeconds(Math.Max(30, (end - start) * 2 + 20)));
            // Stop runs on its own task with a 5 s limit, so a player that hangs while stopping
            // can't hold this task forever.
            try { Task.Run(() => { try { mp.Stop(); } catch { } }).Wait(TimeSpan.FromSeconds(5)); } catch { }

            var fi = new FileInfo(destination);
            if (!finished) { try { if (fi.Exists) fi.Delete(); } catch { } return "Saving took too long and was stopped."; }
            // A file under 1 KB is treated as a failed cut and deleted.
            if (failed || !fi.Exists || fi.Length < 1024)
            {
                try { if (fi.Exists) fi.Delete(); } catch { }
                return "This video's format can't be cut without re-encoding " +
                       "(works for MP4, MOV and MKV with H.264 or HEVC).";
            }
            return null;
        });

    /// <summary>
    /// Renders the [start, end] section to a GIF: decode the range by rendering it into a
    /// BGRA buffer (width-downscaled), then GifBitmapEncoder builds the animation with a
    /// per-frame 256-colour palette. The decode runs in real time, which already lands at
    /// the GIF's playback rate — the whole cost is only the decode itself.
    /// </summary>
    public static Task<string?> GifAsync(string source, double start, double end,
        int naturalWidth, int naturalHeight, string destination,
        int width = 480, int fps = 12, IProgress<double>? progress = null) =>
        Task.Run<string?>(() =>
        {
            // The section is capped at MaxGifSeconds, so start 10 and end 40 becomes end 25.
            end = Math.Min(end, start + MaxGifSeconds);
            var length = end - start;
            if (length < 0.2) return "Pick a longer part of the video.";

            // Width and height are forced even, so 1920 x 1080 at the default 480 gives 480 x 270.
            // Without a known size, the height falls back to 16:9 of the width.
            var w = Math.Min(width, naturalWidth > 0 ? naturalWidth : width) & ~1;
            var h = naturalWidth > 0 && naturalHeight > 0
                ? (int)Math.Round(w * (double)naturalHeight / naturalWidth) & ~1
                : (int)(w * 9.0 / 16) & ~1;
            var pitch = w * 4;

            var frames = new List<byte[]>();
            var buffer = Marshal.AllocHGlobal(pitch * h);
            try
            {
                using var media = new Media(VlcPlayer.Lib, source, FromType.FromPath);
                media.AddOption($":start-time={Num(start)}");
                media.AddOption($":stop-time={Num(end)}");
                media.AddOption(":no-audio");
                // Software decode only, and no subtitle probing.
                media.AddOption(":avcodec-hw=none");
                media.AddOption(":no-sub-autodetect-file");
                // A fresh player, not the shared one - playback stays free whether or not GIF
                // creation leaves something open at exit.
                using var mp = new MediaPlayer(VlcPlayer.Lib) { EnableHardwareDecoding = false };
                // LibVLC aligns each row to 32 bytes for its own output; tell it our pitch so its
                // layout matches the buffer instead of shearing the image when w*4 isn't aligned.
                mp.SetVideoFormat("RV32", (uint)w, (uint)h, (uint)pitch);
                var clock = new Stopwatch();
                var interval = 1000.0 / fps;
                double next = 0;
                // At 12 fps, a 5 s section expects 60 frames, and frames past that are ignored.
                var expected = (int)Math.Ceiling(length * fps);
                using var done = new ManualResetEventSlim();
                // The lock callback always hands over the same buffer, so each frame has to be
                // copied out before the next decode overwrites it.
                mp.SetVideoCallbacks(
                    (_, planes) => { Marshal.WriteIntPtr(planes, buffer); return IntPtr.Zero; },
                    null,
                    (_, _) =>
                    {
                        if (!clock.IsRunning) clock.Start();
                        // Decoded frames arrive faster than the GIF rate. A frame is kept only
                        // once the clock reaches the next slot, with 1 ms of slack so a frame
                        // landing just before the slot still counts.
                        if (clock.Elapsed.TotalMilliseconds + 1 < next || frames.Count >= expected) return;
                        var frame = new byte[pitch * h];
                        Marshal.Copy(buffer, frame, 0, frame.Length);
                        // The list is filled on LibVLC's thread and read only after the player has
                        // been stopped.
                        lock (frames) frames.Add(frame);
                        next += interval;
                        // Capture fills the first 80% of progress, and encoding fills the last
                        // 20%.
                        progress?.Report(Math.Min(0.8, (double)frames.Count / expected * 0.8));
                    });
                mp.EndReached += (_, _) => done.Set();
                mp.EncounteredError += (_, _) => done.Set();

                mp.Play(media);
                done.Wait(TimeSpan.FromSeconds(length + 20));
                // The player is disposed when the try block ends, before the finally frees the
                // buffer its callbacks write into.
                try { Task.Run(() => { try { mp.Stop(); } catch { } }).Wait(TimeSpan.FromSeconds(5)); } catch { }
            }
            finally { Marshal.FreeHGlobal(buffer); }

            if (frames.Count < 2) return "Couldn't read frames from this video.";

            var encoder = new GifBitmapEncoder();
            // At 12 fps, 100 / 12 = 8.33, which rounds to 8 hundredths per frame.
            var delay = (ushort)Math.Round(100.0 / fps); // GIF delays are hundredths of a second
            for (var i = 0; i < frames.Count; i++)
            {
                // Bgr32 matches RV32's four bytes per pixel, with the fourth byte ignored.
                var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, frames[i], pitch);
                // Each frame gets its own 256-colour palette, built from its own pixels.
                var indexed = new FormatConvertedBitmap(bmp, PixelFormats.Indexed8, new BitmapPalette(bmp, 256), 0);
                encoder.Frames.Add(BitmapFrame.Create(indexed));
                progress?.Report(0.8 + 0.2 * i / frames.Count);
            }

            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                // Rewrite the encoder's stream so it loops forever and every frame gets the same delay.
                File.WriteAllBytes(destination, FinishGif(ms.ToArray(), delay));
            }
            return null;
        });

    /// <summary>
    /// Makes the encoder's GIF loop forever at a steady speed: add a Netscape looping
    /// extension and force one graphic-control delay onto every frame.
    /// </summary>
    private static byte[] FinishGif(byte[] gif, ushort delay)
    {
        // Anything shorter than the 13-byte header and screen descriptor, or not starting with
        // "GIF", is returned unchanged.
        if (gif.Length < 13 || gif[0] != 'G' || gif[1] != 'I' || gif[2] != 'F') return gif;

        int SkipSubBlocks(int p)
        {
            while (p < gif.Length && gif[p] != 0) p += gif[p] + 1;
            // Sub-blocks are a length byte followed by that many bytes, ending at a zero byte. The
            // result is the position just past that zero.
            return p + 1;
        }

        var outp = new MemoryStream(gif.Length + 4096);
        var p = 13;
        var packed = gif[10];
        // Bit 7 of the packed byte says a global table follows. Its size is 3 x 2^(n+1) bytes, so
        // n = 7 gives 768.
        if ((packed & 0x80) != 0) p += 3 * (1 << ((packed & 0x07) + 1)); // global color table
        outp.Write(gif, 0, p);

        // Netscape looping extension, loop count 0 (forever).
        outp.Write(new byte[] { 0x21, 0xFF, 0x0B, 0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2E, 0x30, 0x03, 0x01, 0x00, 0x00, 0x00 });

        while (p < gif.Length)
        {
            var block = gif[p];
            if (block == 0x21) // extension
            {
                var label = gif[p + 1];
                var end = SkipSubBlocks(p + 2);
                if (label != 0xF9) outp.Write(gif, p, end - p); // drop any per-frame delay; we set ours
                p = end;
            }
            else if (block == 0x2C) // image descriptor
            {
                // Every image gets a fresh graphic-control block, with the delay written low byte
                // first.
                outp.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04, (byte)(delay & 0xFF), (byte)(delay >> 8), 0x00, 0x00 });
                var start = p;
                // Byte 9 of the 10-byte image descriptor holds the local colour table flag and
                // size, read the same way as the global one.
                var id = gif[p + 9];
                p += 10;
                if ((id & 0x80) != 0) p += 3 * (1 << ((id & 0x07) + 1));
                p = SkipSubBlocks(p + 1); // LZW minimum code size + image data
                outp.Write(gif, start, p - start);
            }
            else // trailer
            {
                // Any other byte ends the output with a trailer, so trailing or unknown data is
                // dropped.
                outp.WriteByte(0x3B);
                break;
            }
        }
        return outp.ToArray();
    }
}

/// <summary>
/// Paints still frames of a video into a WriteableBitmap on demand — the cut panel's move
/// preview. Each Show(ms) seeks a private, muted, never-visible player to that time and copies
/// the frame out; seeks are coalesced so dragging doesn't queue up a backlog.
/// </summary>
public sealed class FramePeek : IDisposable
{
    public WriteableBitmap Bitmap { get; }
    public string Path { get; }
    private readonly MediaPlayer _mp;
    private Media? _media;
    private readonly nint _buffer;
    private readonly int _w, _h, _pitch;
    private readonly Dispatcher _ui;
    private readonly object _gate = new();
    private long _pendingMs = -1;
    private bool _paused, _posted;
    private DateTime _lastSeek;
    private readonly Task _opening;

    public FramePeek(string path, int naturalWidth, int naturalHeight, Dispatcher ui, int width = 224)
    {
        Path = path;
        _ui = ui;
        _w = width & ~1;
        // A 1920 x 1080 video at width 224 gives 224 x 126. Unknown sizes fall back to 16:9, which
        // is also 126.
        _h = naturalWidth > 0 && naturalHeight > 0
            ? Math.Max(2, (int)Math.Round(_w * (double)naturalHeight / naturalWidth) & ~1)
            : (int)(_w * 9.0 / 16) & ~1;
        _pitch = _w * 4;
        _buffer = Marshal.AllocHGlobal(_pitch * _h);
        Bitmap = new WriteableBitmap(_w, _h, 96, 96, PixelFormats.Bgr32, null);
        _mp = new MediaPlayer(VlcPlayer.Lib) { EnableHardwareDecoding = false, Mute = true };
        _mp.SetVideoFormat("RV32", (uint)_w, (uint)_h, (uint)_pitch);
        _mp.SetVideoCallbacks(
            (_, planes) => { Marshal.WriteIntPtr(planes, _buffer); return IntPtr.Zero; },
            null,
            (_, _) => OnFrame());
        _mp.Playing += (_, _) => // paused at the first frame, ready for Show
        {
            // The pause goes through Task.Run rather than running inside the LibVLC event, and the
            // flag makes it happen only once.
            Task.Run(() => { if (!_paused) { _paused = true; _mp.SetPause(true); } });
        };
        // Making the media and starting playback run off the caller's thread. Dispose waits for
        // this task before tearing anything down.
        _opening = Task.Run(() =>
        {
            var media = new Media(VlcPlayer.Lib, path, FromType.FromPath);
            media.AddOption(":no-audio");
            media.AddOption(":avcodec-hw=none"); // hwframes never surface as RV32; software decode does
            media.AddOption(":no-sub-autodetect-file");
            _media = media;
            _mp.Play(media);
        });
    }

    /// <summary>Requests the frame at the given time; cheap to call repeatedly.</summary>
    public void Show(long ms)
    {
        // Only the latest requested time is kept; earlier ones not yet sought are overwritten.
        lock (_gate) _pendingMs = ms;
        Task.Run(Seek);

        void Seek()
        {
            long t;
            lock (_gate)
            {
                if (_pendingMs < 0) return;
                // Seeks are at least 70 ms apart. A request 20 ms after the last seek waits 50 ms,
                // then seeks to whatever time is pending by then.
                double wait = 70 - (DateTime.UtcNow - _lastSeek).TotalMilliseconds;
                if (wait > 0) { Task.Delay(TimeSpan.FromMilliseconds(wait)).ContinueWith(_ => Seek()); return; }   // the last request of a drag still lands
                t = _pendingMs;
                _pendingMs = -1;
                _lastSeek = DateTime.UtcNow;
            }
            try { _mp.Time = t; } catch { }
        }
    }

    private unsafe void OnFrame()
    {
        // At most one copy is queued on the UI thread, and frames arriving meanwhile are skipped.
        // The queued copy reads the buffer when it runs, so it shows the newest frame.
        lock (_gate) { if (_posted) return; _posted = true; }
        _ui.BeginInvoke(() =>
        {
            lock (_gate) _posted = false;
            Bitmap.Lock();
            Buffer.MemoryCopy((void*)_buffer, (void*)Bitmap.BackBuffer, Bitmap.BackBufferStride * (long)_h, _pitch * (long)_h);
            Bitmap.AddDirtyRect(new Int32Rect(0, 0, _w, _h));
            Bitmap.Unlock();
        }, DispatcherPriority.Render);
    }

    public void Dispose()
    {
        lock (_gate) _pendingMs = -1;   // a seek still waiting out the throttle is dropped
        var mp = _mp;
        var buf = _buffer;
        _opening.ContinueWith(_ =>   // after the media is made and played, so it's disposed too
        {
            var media = _media;
            try { mp.Stop(); mp.Dispose(); media?.Dispose(); } catch { }
            // The buffer is freed only after the player is stopped and disposed, so no frame
            // callback can write into it.
            Marshal.FreeHGlobal(buf);
        }, TaskScheduler.Default);
    }
}
