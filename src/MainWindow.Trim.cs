using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using Point = System.Windows.Point;

namespace Lumen;

public partial class MainWindow : Window
{
    private List<(BitmapSource Frame, int DelayMs)>? _frames;   // when set, this is an animation on the loaded image
    private int _frameIndex;
    private int _animationVersion;   // stops a decode still running when the photo changes
    private const long MaxAnimationBytes = 600L << 20;   // a frame-by-frame decode of a bigger file would run out of memory

    double? _rangeA;        // video time range, in seconds, for the loop and the save
    private double? _rangeB;
    private bool _looping;
    private bool _clipBusy;
    private FramePeek? _peek;                            // small decoder for scrubbing the video
    private Point? _compareDrag;
    private System.Windows.Vector _compareDragStart;
    private bool _compareDragged;
    private CancellationTokenSource? _dupeCancel;

    // Edit panel
    const int PreviewMax = 1600;
    MediaFile? _editFile;
    BitmapSource? _editSource;
    byte[]? _editBase;
    WriteableBitmap? _editPreview;
    double? _cropRatio;              // W/H of the crop outline, null while there is none
    double _angle, _brightness, _contrast, _saturation;
    int _adjustVersion;              // a render finishing late must not put an old image up
    Grid? _editFrame;                // the photo with the edit handles on it
    System.Windows.Controls.Image? _editImage;
    Canvas? _editOverlay;
    System.Windows.Shapes.Rectangle? _cropBorder;

    // What the Filters panel shows
    TypeFilter _typeFilter;
    DateFilter _dateFilter;
    int _minStars;                   // 0 = any rating, 1-5 = that many stars or more
    bool _syncingFilterBar;          // stops rebuilding the buttons while we set them up

    private readonly string? _startPath;
    private string? _folder;
    private int _showVersion;        // so a slow decode doesn't show up after the user has moved on
    private int _wheelAccum;

    const double GridGap = 10d;
    const string ClipchampPackage = "Clipchamp.Clipchamp_yxz26nhyzhsrt";

    private FileSystemWatcher? _watcher;
    private Image _front = null!;
    private bool _syncingSlider;
    private Point? _dragStart;
    private System.Windows.Vector _dragPanStart;
    private bool _dragMoved;
    private bool _fullscreen;
    private bool _syncingFilmstrip;
    private WindowState _preFullscreenState;
    private bool _slideshowEnteredFullscreen;
    private bool _slideshowAdvancing;

    private bool _videoPaused;
    private bool _syncingVideoSeek;
    private bool _draggingVideoSeek;
    private Point _lastMouse;
    private bool _wasMaximized;

    DataTransferManager? _shareManager;
    Windows.Storage.StorageFile? _shareFile;

    const int MaxTargets = 9;        // keys 1-9 name a folder to move or copy into
    const int MaxUndo = 30;          // how many changes you can take back

    int _videoQuarterTurns;          // how far the open video is turned, 0-3 quarter turns

    bool _checkingForUpdates;
    const string FolderGlyph = "\uE838";

    string? _offeredVersion;   // the newest release with an installer we know about
    string? _readyInstaller;   // ...and whether it's been downloaded and checked

    const long ResumeMinLengthMs = 3 * 60 * 1000;   // under this, a video always starts at the beginning

    private VlcPlayer? _vlc;
    private string? _videoPath;
    private bool _videoOpened;
    private bool _animating;

    private Action? _toastAction;
    private Action? _infoPrimary;
    private const double DetailsWidth = 330;

    private const double MinZoom = 0.5;
    private const double MaxZoom = 8.0;
    private const int VideoJumpSeconds = 10;

    private static bool IsAnimatedWebp(string path)
    {
        if (!path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // a WEBP holds its animation, if it has one, in an ANIM chunk declared in a VP8X header
            var head = new byte[21];
            using var s = File.OpenRead(path);
            if (s.Read(head, 0, head.Length) < head.Length) return false;
            // Bytes 12-15 are the first chunk's name after the 12-byte RIFF/WEBP header, and byte
            // 20 is the VP8X flags byte, where bit 0x02 marks an animation. A file shorter than 21
            // bytes can't carry that flag.
            return head[12] == 'V' && head[13] == 'P' && head[14] == '8' && head[15] == 'X' && (head[20] & 0x02) != 0;
        }
        catch { return false; }
    }

    // The decoder plays the first frame then stops on this kind of file, so it is drawn
    // here directly: every frame is kept, and the one on screen changes on a timer.
    private async void StartWebpAnimation(string path, int showVersion)
    {
        StopImageAnimation();
        var mine = ++_animationVersion;
        var frames = await Task.Run(() => DecodeFrames(path));
        // A newer photo or a newer animation start wins over this decode. A single frame, or a
        // failed decode, leaves the still image up.
        if (mine != _animationVersion || showVersion != _showVersion || frames == null || frames.Count < 2) return;
        _frames = frames;
        _frameIndex = 0;
        // Removing the handler before adding it keeps exactly one handler on the timer, however
        // often an animation starts.
        _frameTimer.Tick -= OnFrameTick;
        _frameTimer.Tick += OnFrameTick;
        _frameTimer.Interval = TimeSpan.FromMilliseconds(frames[0].DelayMs);
        _frameTimer.Start();
    }

    private void OnFrameTick(object? sender, EventArgs e)
    {
        if (_frames == null) { _frameTimer.Stop(); return; }
        _frameIndex = (_frameIndex + 1) % _frames.Count;
        _front.Source = _frames[_frameIndex].Frame;
        _frameTimer.Interval = TimeSpan.FromMilliseconds(_frames[_frameIndex].DelayMs);
    }

    private void StopImageAnimation()
    {
        // Bumping the version makes a decode still in flight drop its frames when it returns.
        _animationVersion++;
        _frameTimer.Stop();
        _frames = null;
    }

    // Every frame of the animation, with how long each should stay up.
    private static List<(BitmapSource Frame, int DelayMs)>? DecodeFrames(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var first = decoder.Frames[0];
            // This is widened to long before multiplying so a large frame count can't overflow
            // int. At 1000x1000 each frame is 4,000,000 bytes, and the 629,145,600-byte cap allows
            // up to 157 frames.
            if ((long)first.PixelWidth * first.PixelHeight * 4 * decoder.Frames.Count > MaxAnimationBytes)
                return null;   // keep every frame bounded: a busy animation at full size runs a PC out of memory
            var result = new List<(BitmapSource, int)>(decoder.Frames.Count);
            foreach (var f in decoder.Frames)
            {
                var delay = 100;   // the spec's default, for a frame that gives none
                try { if (f.Metadata is BitmapMetadata m) if (m.GetQuery("/ANMF/FrameDuration") is { } d) delay = Convert.ToInt32(d); }
                catch { }
                // The frames are decoded on a worker thread. Freezing them is what lets the UI
                // thread show them.
                f.Freeze();
                // A missing or bad duration keeps 100 ms. Anything under 20 ms is raised to 20 so
                // the timer never spins.
                result.Add((f, Math.Max(20, delay)));
            }
            return result;
        }
        catch (Exception ex)
        {
            Debug("webp animation failed: " + ex.Message);
            return null;
        }
    }

    private void Batch_Click(object sender, RoutedEventArgs e) => ShowBatch();

    /// <summary>
    /// Opens the Batch panel for the selected files, or for the current one when nothing else is selected.
    /// </summary>
    internal BatchWindow? ShowBatch(bool modal = true)
    {
        if (_files.Count == 0) return null;
        var targets = HasMultiSelection ? Targets()
            : Current is { } c ? [c] : [];
        // The panel gets a copy of the file list, not the live one.
        var dialog = new BatchWindow(targets, [.. _files], _settings.JpegQuality) { Owner = this, Runner = RunBatchAsync };
        if (modal) dialog.ShowDialog();
        return dialog;
    }

    private async Task<string?> RunBatchAsync(List<BatchItem> plan, BatchOptions o, IProgress<double> progress)
    {
        // The returned text is a message about the failure. Null means the batch went through.
        if (plan.Count == 0) return "Nothing to do: there are no photos in the files chosen.";

        if (o.Convert)
        {
            // the copies are remembered so Undo can take them back
            var (copies, failed) = await Task.Run(() => Batch.Convert(plan, o, progress));
            if (copies.Count == 0)
                return failed.Count > 0 ? $"Couldn't convert {failed.Count} file(s)." : "Nothing was converted.";
            PushUndo(new CopiedStep(copies));
            string where = o.IntoSubfolder ? " in the Converted folder" : "";
            ShowUndoToast(failed.Count > 0
                ? $"Made {copies.Count} copies{where}, {failed.Count} failed"
                : $"Made {copies.Count} {(copies.Count == 1 ? "copy" : "copies")}{where}");
            // Copies kept in the current folder change the file list, so it is rescanned. The
            // current file stays selected.
            if (!o.IntoSubfolder) await RescanKeepingAsync(Current?.Path);
            return null;
        }

        // the player holds the open video, so let it go before renaming it
        if (plan.Any(p => p.File.Path.Equals(_videoPath, StringComparison.OrdinalIgnoreCase)))
            await StopVideoAsync();
        var current = Current?.Path;
        (var done, var failedNames) = await Task.Run(() => Batch.RenameInPlace(plan, progress));
        if (done.Count == 0)
            return failedNames.Count > 0 ? $"Couldn't rename {failedNames.Count} file(s)." : "Every file already has that name.";
        PushUndo(new MovedStep(done));
        foreach (var (from, to) in done)                                        // a rating follows its file
        {
            var stars = _stars.Get(from);
            // The old path is cleared so the rating isn't left on a name that no longer exists. A
            // file with 0 stars has nothing to move.
            if (stars > 0) { _stars.Set(to, stars); _stars.Set(from, 0); }
        }
        // With no match, FirstOrDefault yields a default tuple whose "to" is null, so the
        // selection stays on the current path. If the current file was renamed, the selection
        // follows it to the new name.
        var followed = done.FirstOrDefault(d => d.from.Equals(current, StringComparison.OrdinalIgnoreCase)).to ?? current;
        await RescanKeepingAsync(followed);
        ShowUndoToast(failedNames.Count > 0
            ? $"Renamed {done.Count}, {failedNames.Count} couldn't be renamed"
            : $"Renamed {done.Count} {(done.Count == 1 ? "file" : "files")}");
        return null;
    }

    // ---- video trim ----------------------------------------------------------

    bool ClipOpen => ClipPanel.Visibility == Visibility.Visible;

    void InitClip()
    {
        ClipStart.Click += (_, _) => SetRangePoint(start: true);
        ClipEnd.Click += (_, _) => SetRangePoint(start: false);
        ClipLoop.Click += (_, _) => { if (_looping) StopLoop(); else StartLoop(); };
        ClipSave.Click += async (_, _) => await SaveClipAsync(gif: false);
        ClipGif.Click += async (_, _) => await SaveClipAsync(gif: true);
        ClipClose.Click += (_, _) => ToggleClipPanel();
        VideoSeek.SizeChanged += (_, _) => DrawRange();
        SyncClipPanel();
    }

    void ResetClip()
    {
        _rangeA = _rangeB = null;
        _looping = false;
        // The trim panel stays open only when the new current file is a video.
        if (ClipOpen && Current?.IsVideo != true) ClipPanel.Visibility = Visibility.Collapsed;
        PeekPopup.IsOpen = false;
        // The scrub decoder is kept only while it belongs to the same video.
        if (_peek != null && _peek.Path != _videoPath) { _peek.Dispose(); _peek = null; PeekImage.Source = null; }
        SyncClipPanel();
        DrawRange();
    }

    double NowSeconds => (_vlc?.TimeMs ?? 0) / 1000.0;

    /// <summary>
    /// The seek bar's Maximum serves as the length in seconds. A Maximum of 0 means the length
    /// isn't known yet.
    /// </summary>
    bool VideoReady => Current?.IsVideo == true && !_animating && _vlc != null && _videoOpened && VideoSeek.Maximum > 0;

    private void Loop_Click(object sender, RoutedEventArgs e) => CycleLoop();

    // L: set the start, set the end, loop: then off again.
    void CycleLoop()
    {
        if (!VideoReady) return;
        if (_looping) { StopLoop(); _rangeA = _rangeB = null; DrawRange(); SyncClipPanel(); return; }
        // A new loop starts when there's no start yet, or when a full range exists and the panel
        // is closed. With the panel open, a press sets the end of the range shown there.
        if (_rangeA == null || (_rangeB != null && !ClipOpen))     // a loop is already in, so this is a new one
        {
            _rangeA = NowSeconds;
            _rangeB = null;
            ShowToast($"Loop starts at {ClipTime(_rangeA.Value)}. Press L again where it should end");
        }
        else
        {
            _rangeB = NowSeconds;
            StartLoop();
        }
        DrawRange();
        SyncClipPanel();
    }

    void StartLoop()
    {
        if (!VideoReady) return;
        NormalizeRange();
        if (_rangeA is not double a || _rangeB is not double b) { ShowToast("Set a start and an end first"); return; }
        _looping = true;
        _vlc!.Seek((long)(a * 1000));
        // Starting a loop also resumes a paused video.
        if (_videoPaused) TogglePause();
        ShowToast($"Looping {ClipTime(a)} to {ClipTime(b)}. L to stop");
        DrawRange();
        SyncClipPanel();
    }

    void StopLoop()
    {
        _looping = false;
        ShowToast("Loop off");
        DrawRange();
        SyncClipPanel();
    }

    /// <summary> Called from the video clock: when a loop runs past its end, or is outside its range, take it back. </summary>
    void EnforceLoop()
    {
        if (!_looping || _rangeA == null || _rangeB == null || _vlc == null || _draggingVideoSeek) return;
        double now = NowSeconds;
        // Jumping back 50 ms before the end keeps playback from running past it between clock
        // ticks. Only a position more than 1 s before the start counts as outside.
        if (now >= _rangeB.Value - 0.05 || now < _rangeA.Value - 1) _vlc.Seek((long)(_rangeA.Value * 1000));
    }

    /// <summary>
    /// Called when the video reaches its end: a running loop starts over from its start.
    /// </summary>
    bool LoopAtEnd()
    {
        if (!_looping || _rangeA == null || _vlc == null) return false;
        // The player has stopped at the end, so it is started again before the seek back.
        // Returning true tells the caller the end was handled.
        _vlc.Play();
        _vlc.Seek((long)(_rangeA.Value * 1000));
        return true;
    }

    private void Clip_Click(object sender, RoutedEventArgs e) => ToggleClipPanel();

    void ToggleClipPanel()
    {
        // Focus goes back to Root so keys reach the window again.
        if (ClipOpen) { ClipPanel.Visibility = Visibility.Collapsed; Root.Focus(); return; }
        if (!VideoReady) { ShowToast("Open a video to trim it"); return; }
        _rangeA ??= NowSeconds;
        // The default range is now to 5 s later, capped at the length. At 58 s of a 60 s video
        // that gives 58 to 60.
        _rangeB ??= Math.Min(VideoSeek.Maximum, _rangeA.Value + 5);
        NormalizeRange();
        ClipPanel.Visibility = Visibility.Visible;
        SyncClipPanel();
        DrawRange();
        PokeOverlays();   // stays up while you're trimming
    }

    void SetRangePoint(bool start)
    {
        if (!VideoReady) return;
        if (start) _rangeA = NowSeconds; else _rangeB = NowSeconds;
        if (_rangeA != null && _rangeB != null && _rangeB < _rangeA)       // ended up before its start
        {
            // The other point moves 5 s away, bounded by 0 and the length. For example, setting
            // the end at 10 s with the start at 20 s moves the start to 5 s.
            if (start) _rangeB = Math.Min(VideoSeek.Maximum, _rangeA.Value + 5);
            else _rangeA = Math.Max(0, _rangeB.Value - 5);
        }
        SyncClipPanel();
        DrawRange();
    }

    void NormalizeRange()
    {
        if (_rangeA is double a && _rangeB is double b)
        {
            if (b < a) (a, b) = (b, a);
            // Keeps the range at least 0.3 s long. The end is capped at the video length, so a
            // range starting at 59.9 s of a 60 s video ends at 60 s and stays shorter.
            if (b - a < 0.3) b = Math.Min(VideoSeek.Maximum, a + 0.3);
            _rangeA = a; _rangeB = b;
        }
    }

    void SyncClipPanel()
    {
        ClipStart.Content = "Start  " + (_rangeA is double a ? ClipTime(a) : "–");
        ClipEnd.Content = "End  " + (_rangeB is double b ? ClipTime(b) : "–");
        // Abs covers a range that hasn't been put in order yet.
        ClipLength.Text = _rangeA is double p && _rangeB is double q ? $"{Math.Abs(q - p):0.0} s" : "";
        ClipLoop.Content = _looping ? "Stop loop" : "Loop it";
        ClipLoop.Foreground = Res(_looping ? "Accent" : "Text");
        // Saving needs both points, and it can't start while a save is running.
        ClipSave.IsEnabled = ClipGif.IsEnabled = !_clipBusy && _rangeA != null && _rangeB != null;
    }

    static string ClipTime(double s)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, s));
        // Shows tenths of a second, and hours only when needed. 3725.4 s reads "1:02:05.4" and
        // 65.25 s reads "1:05.2". Negative times show as 0.
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}"
            : $"{t.Minutes}:{t.Seconds:00}.{t.Milliseconds / 100}";
    }
}
