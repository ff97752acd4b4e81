using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Lumen;

/// <summary>
/// Video playback through libVLC. Frames are decoded into memory and shown through a
/// WriteableBitmap rather than a VLC window. Frames are decoded into three rotating buffers;
/// the newest completed buffer is copied into the bitmap on the UI thread. A frame the UI
/// doesn't take in time is simply overwritten, so producer and consumer never collide.
///
/// Every call into the player runs in order on a background queue, so the UI thread never
/// waits on VLC.
/// </summary>
public sealed class VlcPlayer : IDisposable
{
    private static readonly Lazy<LibVLC> s_lib = new(CreateLib, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly string[] SidecarSubtitles = [".srt", ".ass", ".ssa", ".vtt", ".sub", ".smi"];

    internal static LibVLC Lib => s_lib.Value;

    private static LibVLC CreateLib()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "libvlc", Environment.Is64BitProcess ? "win-x64" : "win-x86");
        if (Directory.Exists(dir)) Core.Initialize(dir);
        else Core.Initialize();

        var args = new List<string>();
        string cache = Path.Combine(dir, "plugins", "plugins.dat");
        // The plugin cache is rebuilt when the plugins folder exists but has no cache file.
        if (!File.Exists(cache) && Directory.Exists(Path.GetDirectoryName(cache)!))
            args.Add("--reset-plugins-cache");
        string? logPath = Environment.GetEnvironmentVariable("LUMEN_VLC_LOG");

        // Extra options come from LUMEN_VLC_ARGS split on spaces, so a single option cannot
        // contain a space.
        var lib = new LibVLC(args.Concat(["--no-video-title-show", "--no-osd", "--no-snapshot-preview", "--no-stats", "--sub-autodetect-file", "--avcodec-hw=none"]).Concat((Environment.GetEnvironmentVariable("LUMEN_VLC_ARGS") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray());
        if (!string.IsNullOrEmpty(logPath))
        {
            // Log fires on VLC threads; the lock keeps appends to the file from interleaving.
            var gate = new object();
            lib.Log += (_, e) => { lock (gate) File.AppendAllText(logPath, $"{e.Level} {e.Module}: {e.Message}\n"); };
        }
        return lib;
    }

    /// <summary>
    /// Instantiate the shared libVLC engine off-thread at startup, so the first navigation into
    /// the Video filter doesn't pay the dll/plugin load on the UI thread. Best-effort: a missing
    /// runtime surfaces at the first playback instead.
    /// </summary>
    public static void Warm() => Task.Run(delegate
    {
        try
        {
            _ = Lib;
        }
        catch
        {
        }
    });

    // Cap the decode size at a 4K frame; larger sources cost far more memory bandwidth than they're worth.
    private const uint MaxWidth = 3840;

    private const uint MaxHeight = 2160;

    private readonly Dispatcher _ui;

    private readonly MediaPlayer _mp;

    private Media? _media;

    // The three rotating frame buffers, allocated when VLC announces the format.
    private readonly IntPtr[] _buf = new IntPtr[3];

    private int _write;

    /// <summary>
    /// -1 means no completed frame is available.
    /// </summary>
    private int _ready = -1;

    private uint _w;

    private uint _h;

    private uint _pitch;

    private uint _visW;

    private uint _visH;

    private double _dpiX = 96;

    /// <summary>
    /// True while a DeliverFrame is queued on the UI thread.
    /// </summary>
    private bool _framePosted;

    /// <summary>
    /// Bumped by Open, Stop and Dispose. It is volatile because VLC callback threads read it.
    /// </summary>
    private volatile int _gen;

    private int _openedGen = -1;

    private WriteableBitmap? _bitmap;

    private readonly object _gate = new();

    private readonly object _queueGate = new();

    private Task _queue = Task.CompletedTask;

    private readonly MediaPlayer.LibVLCVideoFormatCb _formatCb;

    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;

    private readonly MediaPlayer.LibVLCVideoLockCb _lockCb;

    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCb;

    private string? _path;

    private bool _loop;

    public VlcPlayer(Dispatcher ui)
    {
        _ui = ui;
        _mp = new MediaPlayer(Lib)
        {
            EnableHardwareDecoding = false,
            // The overlay host owns every key and mouse gesture now; a VLC window under it would swallow them.
            EnableKeyInput = false,
            EnableMouseInput = false
        };
        // The delegates are kept in fields so the garbage collector cannot reclaim them while
        // native VLC still calls them through the pointers it was given.
        _formatCb = OnFormat;
        _cleanupCb = OnCleanup;
        _lockCb = OnLock;
        _displayCb = OnDisplay;
        _mp.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
        _mp.SetVideoCallbacks(_lockCb, null, _displayCb);
        // VLC raises these on its own threads; Post moves them to the UI thread and drops them if
        // the clip changed.
        _mp.EndReached += (_, _) => Post(g => Ended?.Invoke());
        _mp.EncounteredError += (_, _) => Post(g => Failed?.Invoke("VLC could not decode this file."));
        _mp.ESAdded += (_, _) => Post(g => TracksChanged?.Invoke());
        _mp.ESDeleted += (_, _) => Post(g => TracksChanged?.Invoke());
        // Audio settings are re-applied on every start, which is how Volume and Muted survive a
        // file switch.
        _mp.Playing += (_, _) => Post(g => { ApplyAudio(); TracksChanged?.Invoke(); });
    }

    public event Action? Opened;
    public event Action? Ended;
    public event Action<string>? Failed;
    public event Action<ImageSource>? BitmapChanged;
    public event Action? TracksChanged; // the set of usable tracks changed

    public int NaturalWidth { get; private set; }

    public int NaturalHeight { get; private set; }

    public ImageSource? Bitmap => _bitmap;

    public int Volume { get; set; } = 100;

    public float Rate { get; private set; } = 1f;

    /// <summary>True to silence the video; false restores it. Survives a file switch, like Volume.</summary>
    public bool Muted { get; set; }

    /// <summary>True while the current clip is playing through the hardware decoder.</summary>
    public bool UsingHardware { get; private set; }

    /// <summary>Open a file, optionally starting at startMs. loop makes a few-second clip repeat.</summary>
    public void Open(string path, long startMs = 0, bool preferHardware = false, bool loop = false)
    {
        // The generation is bumped at once, on the caller's thread. Work queued by earlier opens
        // and their pending posts then see they are stale.
        int my = ++_gen;
        // Cleared so the old clip's size isn't reported before OnFormat sets the new one.
        NaturalHeight = NaturalWidth = 0;
        _path = path;
        _loop = loop;
        Enqueue(() =>
        {
            if (my != _gen) return;
            var media = new Media(Lib, path);
            bool hw = preferHardware && HardwareSafe(media, path);
            // Checked again because parsing in HardwareSafe can block for up to 2.5 s, during
            // which another Open may arrive.
            if (my != _gen)
            {
                media.Dispose();
                return;
            }
            Start(media, hw, startMs);
        });
    }

    /// <summary>Start a freshly created media on the player thread.</summary>
    private void Start(Media media, bool hw, long startMs)
    {
        UsingHardware = hw;
        // This per-media option overrides the global --avcodec-hw=none given to the engine.
        media.AddOption(hw ? ":avcodec-hw=any" : ":avcodec-hw=none");
        if (_loop) media.AddOption(":input-repeat=65535");
        if (_loop) media.AddOption(":demux=avformat");   // VLC's own GIF demuxer shows only the first frame
        // The start time is in seconds with up to three decimals (1500 ms gives "1.5"). Replace
        // keeps the separator a dot under cultures that format it as a comma.
        if (startMs > 0) media.AddOption($":start-time={startMs / 1000d:0.###}".Replace(',', '.'));
        // The old media is disposed only after the player has been switched to the new one.
        var old = _media;
        _media = media;
        _mp.Play(media);
        // Re-applied so the chosen Rate carries over to every new media.
        _mp.SetRate(Rate);
        old?.Dispose();
    }

    // The hardware path is only taken when the clip needs none of the features it doesn't do:
    // no subtitles beside it or inside it, and no rotated video track.
    private static bool HardwareSafe(Media media, string path)
    {
        try
        {
            string dir = Path.GetDirectoryName(path)!;
            string stem = Path.GetFileNameWithoutExtension(path);
            if (SidecarSubtitles.Any(ext => File.Exists(Path.Combine(dir, stem + ext)))) return false;
            // Blocks the queue thread for up to 2500 ms; any result other than Done falls back to
            // software.
            if (media.Parse(MediaParseOptions.ParseNetwork, 2500).GetAwaiter().GetResult() != MediaParsedStatus.Done) return false;
            foreach (var track in media.Tracks)
            {
                if (track.TrackType == TrackType.Text) return false;
                if (track.TrackType == TrackType.Video && track.Data.Video.Orientation != VideoOrientation.TopLeft) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Reopen the current clip in software at the same position, keeping the audio track and pause state.
    private void SwitchToSoftware(int? subtitleTrack = null, string? subtitleFile = null)
    {
        if (!UsingHardware || _path == null) return;
        // Captured before Start replaces the media, since the new media begins stopped at its
        // start.
        long time = Math.Max(0, _mp.Time);
        bool paused = _mp.State == VLCState.Paused;
        int audio = _mp.AudioTrack;
        Start(new Media(Lib, _path), false, time);
        if (subtitleFile != null) _mp.AddSlave(MediaSlaveType.Subtitle, new Uri(subtitleFile).AbsoluteUri, true);
        // Waits at most 40 x 50 ms = 2 s for the new media to leave the opening states, so the
        // restored tracks and pause land on it.
        for (int i = 0; i < 40 && _mp.State is VLCState.NothingSpecial or VLCState.Opening or VLCState.Buffering; i++)
            Thread.Sleep(50);
        // A negative id means no track was selected, so nothing is restored.
        if (audio >= 0) _mp.SetAudioTrack(audio);
        if (subtitleTrack.HasValue) _mp.SetSpu(subtitleTrack.Value);
        if (paused) _mp.SetPause(true);
    }

    public Task Stop()
    {
        // Bumped first, so frames and events of the current clip still in flight are dropped.
        _gen++;
        return Enqueue(() =>
        {
            _mp.Stop();
            var old = _media;
            _media = null;
            old?.Dispose();
        });
    }

    public void SetPaused(bool paused) => Enqueue(() => _mp.SetPause(paused));

    public void Play() => Enqueue(() =>
    {
        // After a stop or an end, playing starts over from the beginning; otherwise it just
        // unpauses.
        if (_mp.State is VLCState.Stopped or VLCState.Ended && _media != null)
        {
            _mp.Stop();
            Start(new Media(Lib, _path!), UsingHardware, 0);   // a fresh media, so an old :start-time isn't applied again
            return;
        }
        _mp.SetPause(false);
    });

    public void NextFrame() => Enqueue(() => _mp.NextFrame());

    public long TimeMs => Math.Max(0, _mp.Time);

    public long LengthMs => Math.Max(0, _mp.Length);

    public void Seek(long ms) => Enqueue(() => _mp.Time = Math.Max(0, ms));

    public void SetRate(float rate)
    {
        // Clamped to 0.25 to 4; a request for 8 plays at 4.
        Rate = Math.Clamp(rate, 0.25f, 4f);
        Enqueue(() => _mp.SetRate(Rate));
    }

    public void ApplyAudio() => Enqueue(() =>
    {
        _mp.Mute = Muted;
        _mp.Volume = Math.Clamp(Volume, 0, 200);
    });

    public IReadOnlyList<(int Id, string Name)> AudioTracks =>
        _mp.AudioTrackDescription.Where(t => t.Id >= 0).Select(t => (t.Id, t.Name ?? $"Track {t.Id}")).ToList();

    public int AudioTrack => _mp.AudioTrack;

    public void SetAudioTrack(int id) => Enqueue(() => _mp.SetAudioTrack(id));

    public IReadOnlyList<(int Id, string Name)> SubtitleTracks =>
        _mp.SpuDescription.Where(t => t.Id >= 0).Select(t => (t.Id, t.Name ?? $"Track {t.Id}")).ToList();

    public int SubtitleTrack => _mp.Spu;

    public void SetSubtitleTrack(int id) => Enqueue(() =>
    {
        if (id >= 0 && UsingHardware)
        {
            SwitchToSoftware(id);
            return;
        }
        _mp.SetSpu(id);
        // Re-seek in place so the new subtitle shows at once.
        if (id >= 0 && _mp.IsSeekable && _mp.Time > 0) _mp.Time = _mp.Time;
    });

    public void AddSubtitleFile(string path) => Enqueue(() =>
    {
        if (UsingHardware)
        {
            SwitchToSoftware(null, path);
            return;
        }
        _mp.AddSlave(MediaSlaveType.Subtitle, new Uri(path).AbsoluteUri, true);
    });

    /// <summary>A frozen copy of the frame on screen, or null before the first frame.</summary>
    public BitmapSource? CurrentFrame()
    {
        if (_bitmap == null) return null;
        // A copy, so later frames don't change it. It is frozen so it can be used from any thread.
        var copy = new WriteableBitmap(_bitmap);
        copy.Freeze();
        return copy;
    }

    /// <summary>
    /// Each action is chained onto the previous one, so player calls run one at a time in call
    /// order. Exceptions are logged and swallowed so one failing call never breaks the chain.
    /// </summary>
    private Task Enqueue(Action action)
    {
        lock (_queueGate)
        {
            _queue = _queue.ContinueWith(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    MainWindow.Debug("vlc: " + ex.Message);
                }
            }, TaskScheduler.Default);
            return _queue;
        }
    }

    // Raise on the UI thread, unless another clip was opened meanwhile.
    private void Post(Action<int> action)
    {
        // The generation is read when the VLC event fires and compared again on the UI thread.
        int g = _gen;
        _ui.BeginInvoke(new Action(() =>
        {
            if (g == _gen) action(g);
        }));
    }

    private uint OnFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        // Asks VLC for RV32, 4 bytes per pixel, which matches the Bgr32 bitmap and the width * 4
        // pitch set below.
        Marshal.Copy(new byte[] { (byte)'R', (byte)'V', (byte)'3', (byte)'2' }, 0, chroma, 4);
        uint natW = width, natH = height, sarNum = 1, sarDen = 1;
        try
        {
            MediaTrack? track = _media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
            if (track is { } v && v.Data.Video.Width > 0 && v.Data.Video.Height > 0)
            {
                VideoTrack video = v.Data.Video;
                uint tw = video.Width, th = video.Height;
                // The track may report its size before rotation.
                if ((tw > width || th > height) && th <= width && tw <= height) (tw, th) = (th, tw);
                if (tw <= width && th <= height)
                {
                    natW = tw;
                    natH = th;
                }
                if (video.SarNum > 0 && video.SarDen > 0)
                {
                    sarNum = video.SarNum;
                    sarDen = video.SarDen;
                }
            }
        }
        catch
        {
        }
        NaturalWidth = (int)natW;
        NaturalHeight = (int)natH;
        // Only ever shrinks. 7680x4320 gives min(0.5, 0.5) = 0.5 and a 3840x2160 decode; 1920x1080
        // gives scale 1 and is untouched.
        double scale = Math.Min(1d, Math.Min((double)MaxWidth / width, (double)MaxHeight / height));
        // Kept at 2 or more, so a degenerate size never yields a zero-sized buffer or bitmap.
        width = Math.Max(2u, (uint)Math.Round(width * scale));
        height = Math.Max(2u, (uint)Math.Round(height * scale));
        lock (_gate)
        {
            FreeBuffers();
            _w = width;
            _h = height;
            _pitch = width * 4;
            // The visible area is the natural size at the same scale, clamped to the buffer; any
            // extra buffer rows or columns are never shown.
            _visW = Math.Max(2u, Math.Min(width, (uint)Math.Round(natW * scale)));
            _visH = Math.Max(2u, Math.Min(height, (uint)Math.Round(natH * scale)));
            // Non-square pixels are expressed through horizontal DPI. SAR 4:3 gives 72 dpi, so WPF
            // draws each pixel 96/72 = 1.33 units wide.
            _dpiX = 96d * sarDen / sarNum;
            for (int i = 0; i < _buf.Length; i++)
                _buf[i] = Marshal.AllocHGlobal((int)(_pitch * _h));
            _write = 0;
            // Indices restart so no buffer of the previous format is handed to the UI.
            _ready = -1;
        }
        pitches = _pitch;
        lines = height;
        // A nonzero return accepts the format; pitches and lines tell VLC the layout chosen above.
        return 1;
    }

    private void OnCleanup(ref IntPtr opaque)
    {
        lock (_gate)
        {
            FreeBuffers();
        }
    }

    private IntPtr OnLock(IntPtr opaque, IntPtr planes)
    {
        lock (_gate)
        {
            Marshal.WriteIntPtr(planes, _buf[_write]);
        }
        return IntPtr.Zero;
    }

    private void OnDisplay(IntPtr opaque, IntPtr picture)
    {
        bool shouldKick;
        lock (_gate)
        {
            // The buffers are freed (cleanup or reformat), so this frame is dropped.
            if (_buf[0] == IntPtr.Zero) return;
            // The just-written buffer becomes the newest, and the writer moves on. With three
            // buffers, the next write target is never the one the UI is copying under the lock.
            _ready = _write;
            _write = (_write + 1) % _buf.Length;
            // Only one DeliverFrame is queued at a time; later frames just advance _ready, and the
            // UI picks up whichever is newest.
            shouldKick = !_framePosted;
            _framePosted = true;
        }
        if (shouldKick)
        {
            // The generation is captured here so that a frame from a clip replaced meanwhile is
            // discarded in DeliverFrame.
            int g = _gen;
            _ui.BeginInvoke(new Action(() => DeliverFrame(g)), DispatcherPriority.Render);
        }
    }

    private void FreeBuffers()
    {
        for (int i = 0; i < _buf.Length; i++)
        {
            if (_buf[i] != IntPtr.Zero) Marshal.FreeHGlobal(_buf[i]);
            _buf[i] = IntPtr.Zero;
        }
        _ready = -1;
        _w = _h = 0;
    }

    // Copy the newest completed buffer into the bitmap.
    private unsafe void DeliverFrame(int g)
    {
        bool notify = false;
        lock (_gate)
        {
            // Cleared before any early return, so the next displayed frame always queues a new
            // delivery.
            _framePosted = false;
            // Nothing to copy if another clip was opened, no frame is complete yet, or the buffers
            // were freed.
            if (g != _gen || _ready < 0 || _w == 0) return;
            // A fresh clip or a changed size: the pixels need a new bitmap.
            if (_bitmap == null || _bitmap.PixelWidth != _visW || _bitmap.PixelHeight != _visH || Math.Abs(_bitmap.DpiX - _dpiX) > 0.01)
            {
                _bitmap = new WriteableBitmap((int)_visW, (int)_visH, _dpiX, 96, PixelFormats.Bgr32, null);
                notify = true;
            }
            _bitmap.Lock();
            byte* src = (byte*)_buf[_ready];
            byte* dst = (byte*)_bitmap.BackBuffer;
            int stride = _bitmap.BackBufferStride;
            // The rows line up, so the visible rows go in one block copy.
            if (stride == _pitch && _visH <= _h)
            {
                Buffer.MemoryCopy(src, dst, stride * _visH, (long)_pitch * _visH);
            }
            else
            {
                // Row by row, copying at most the visible width, when the bitmap stride differs
                // from the decode pitch.
                for (int y = 0; y < _visH; y++)
                    Buffer.MemoryCopy(src + y * (long)_pitch, dst + y * stride, stride, Math.Min(stride, _visW * 4L));
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, (int)_visW, (int)_visH));
            _bitmap.Unlock();
        }
        if (notify) BitmapChanged?.Invoke(_bitmap);
        // Opened fires once per clip, on its first delivered frame rather than when VLC starts.
        if (_openedGen != g)
        {
            _openedGen = g;
            Opened?.Invoke();
        }
    }

    public void Dispose()
    {
        // Bumped first so no further frame or event reaches listeners after disposal starts.
        _gen++;
        // Stopping VLC can block, so tear the player down off the UI thread, after the calls already queued.
        Enqueue(() =>
        {
            try
            {
                _mp.Stop();
                _mp.Dispose();
                _media?.Dispose();
            }
            catch
            {
            }
        });
    }
}
