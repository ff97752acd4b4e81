/*
 * Plays videos and animated GIFs through a VlcPlayer that is created on first use, whose events
 * drive the view, the seek bar and the message card. OpenVideo resets the per-file state (clip,
 * view rotation, pause flag, opacity) before it hands the file to the engine with a remembered
 * resume position. StopVideoAsync records that position before it stops the engine. The transport,
 * speed, volume and mute handlers keep _settings, the engine and the button glyphs in step, and
 * every audio change saves settings. The track menus, the S key and frame stepping act only once
 * the engine has reported the video opened.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Lumen;

/// <summary>
/// Video playback through a LibVLC engine rendering into the video view: transport controls,
/// speed, volume, audio and subtitle tracks, and saving or copying the current frame.
/// </summary>
public partial class MainWindow
{
    // --- video ---------------------------------------------------------------------

    VlcPlayer Vlc => _vlc ??= CreateVlc();

    /// <summary>
    /// Reached only through the Vlc property, so the event handlers are wired to one engine for the
    /// window's life; the engine starts with the saved mute and volume.
    /// </summary>
    VlcPlayer CreateVlc()
    {
        var vlc = new VlcPlayer(Dispatcher) { Muted = _settings.Muted, Volume = _settings.Volume };
        vlc.BitmapChanged += bmp => VideoView.Source = bmp;
        // Completes the fade-in prepared by OpenVideo, which leaves the view at opacity 0, and
        // sets _videoOpened, which gates resume saving, frame stepping and the track menus.
        vlc.Opened += () =>
        {
            _videoOpened = true;
            HideMessage();
            VideoView.BeginAnimation(OpacityProperty, Anim(1, 200));
            UpdateProgress();
            UpdateDetail();
            UpdateZoomLabel();
        };
        vlc.Ended += () =>
        {
            // The order matters: animations loop before any setting is consulted, an A-B loop wins
            // over autoplay, and autoplay wins over LoopVideos.
            if (_animating) { vlc.Play(); return; }      // animated images loop
            if (LoopAtEnd()) return;                     // an A-B loop jumps back instead
            // Recordings are rarely one file per event, so "autoplay" means the next video, flowing
            // like a playlist; when there is nothing next (or it's looping) the video comes to rest.
            if (_settings.PlayNextVideo && _index < _files.Count - 1)
            {
                // Forgetting the resume point makes a finished video start from the beginning next
                // time; on the last file the index check fails and control falls through to
                // looping or rest.
                _resume.Forget(_videoPath);
                Navigate(1);
                return;
            }
            if (_settings.LoopVideos) { _resume.Forget(_videoPath); vlc.Play(); return; }
            // Marking the video paused at rest means the next Play press restarts it rather than
            // pausing.
            _videoPaused = true;
            SyncVideoButtons();
            if (VideoBar.IsEnabled)
            {
                // The flag is raised only around this assignment, so code watching the seek bar
                // can tell this move from a user seek.
                _syncingVideoSeek = true;
                VideoSeek.Value = VideoSeek.Maximum;
                _syncingVideoSeek = false;
                UpdateVideoTime(VideoSeek.Maximum);
            }
        };
        vlc.Failed += message =>
        {
            ResetVideoTimeline();
            Debug("video failed " + message);
            ShowMessage("Can't play this video", message, "\uE91B");
        };
        return vlc;
    }

    void InitVideoControls()
    {
        MessageIconButton.Click += (_, _) => PickFile();
        // The card's two buttons, so opening is as easy to find as fullscreen and rotate.
        OpenFileButton.Click += (_, _) => PickFile();
        OpenFolderButton.Click += (_, _) => PickFolder();
        // Minimized is skipped, so minimizing in between doesn't overwrite the remembered
        // maximized state.
        StateChanged += (_, _) =>
        {
            // Fullscreen restores the previous state, so remember it before it maximizes.
            if (WindowState != WindowState.Minimized) _wasMaximized = WindowState == WindowState.Maximized;
        };

        VideoPlayPause.Click += (_, _) => TogglePause();
        VideoMute.Click += (_, _) => ToggleMute();
        VideoSpeed.Click += (_, _) => OpenSpeedMenu();
        // The slider is set before ValueChanged is subscribed, so startup doesn't call SetVolume
        // or save settings. Drags pass toast false so they don't stack toasts.
        VideoVolume.Value = Math.Clamp(_settings.Volume, 0, 150);
        VideoVolume.ValueChanged += (_, e) => SetVolume((int)Math.Round(e.NewValue), false);
        SyncVideoButtons();
        // Warming waits for ApplicationIdle, after the window's startup work.
        Dispatcher.BeginInvoke(new Action(VlcPlayer.Warm), DispatcherPriority.ApplicationIdle);
        // Uses the field, not Vlc, so a window that never played anything doesn't create an engine
        // just to dispose it.
        Closed += (_, _) => _vlc?.Dispose();
    }

    /// <summary>
    /// Only GIFs with more than one frame count; other formats, single-frame GIFs and unreadable
    /// files all return false.
    /// </summary>
    static bool IsAnimated(MediaFile file)
    {
        string ext = Path.GetExtension(file.Path);
        try
        {
            if (ext.Equals(".gif", StringComparison.OrdinalIgnoreCase))
            {
                using var s = File.OpenRead(file.Path);
                return BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames.Count > 1;
            }
        }
        catch { /* fall through: treat as still */ }
        return false;
    }

    void OpenAnimation(MediaFile file) => OpenVideo(file, animation: true);

    void OpenVideo(MediaFile file, bool animation = false)
    {
        _animating = animation;
        _videoPath = file.Path;
        _videoOpened = false;
        ResetClip();                       // a fresh file never starts mid-clip
        _videoQuarterTurns = 0;
        VideoView.LayoutTransform = Transform.Identity;   // the turn was for the previous file's view
        _videoPaused = false;
        VideoView.BeginAnimation(OpacityProperty, null);
        VideoView.Opacity = 0;             // reveal once the first frame exists (no black flash)
        VideoView.Visibility = Visibility.Visible;

        VideoBar.Visibility = animation ? Visibility.Collapsed : Visibility.Visible;
        // An animation always starts from the top and plays muted; videos resume where they were left.
        long resume = animation ? 0 : _resume.Get(file.Path);
        try
        {
            // Animations force mute. Videos re-apply the setting only when the engine differs from
            // it, for example after a GIF left the engine muted.
            if (animation)
            {
                Vlc.Muted = true;
                Vlc.ApplyAudio();
            }
            else if (Vlc.Muted != _settings.Muted)
            {
                Vlc.Muted = _settings.Muted;
                Vlc.ApplyAudio();
            }
            // Hardware decoding is used only for real videos; animations also ask the engine to
            // loop, and Ended replays them as well.
            Vlc.Open(file.Path, resume, preferHardware: _settings.HardwareDecoding && !animation, loop: animation);
        }
        catch (Exception ex)
        {
            Debug($"video engine failed: {ex}");
            VideoBar.Visibility = Visibility.Collapsed;
            ShowMessage("Video playback isn't available", "Lumen's video engine didn't start. " +
                "Reinstalling Lumen usually fixes this.", "\uE91B");
            return;
        }
        // resume is in milliseconds, so 754000 is formatted from 754.0 seconds.
        if (resume > 0) ShowToast($"Resuming at {FormatVideoTime(resume / 1000.0)}");
        SyncVideoButtons();
        _progressTimer.Start();
    }

    void StopVideo() => _ = StopVideoAsync();

    Task StopVideoAsync()
    {
        _animating = false;
        _progressTimer.Stop();
        // A position is saved only after the engine reported the file opened; ResumeMinLengthMs
        // goes along with it.
        if (_videoPath != null && _vlc != null && _videoOpened)
            _resume.Update(_videoPath, _vlc.TimeMs, _vlc.LengthMs, ResumeMinLengthMs);
        _videoPath = null;
        _videoOpened = false;
        ResetClip();
        // The UI is hidden at once while the engine stops; callers that must wait can await the
        // returned task, and StopVideo discards it.
        Task stopped = _vlc?.Stop() ?? Task.CompletedTask;
        VideoView.BeginAnimation(OpacityProperty, null);
        VideoView.Visibility = Visibility.Collapsed;
        VideoBar.Visibility = Visibility.Collapsed;
        ResetVideoTimeline();
        return stopped;
    }

    void TogglePause()
    {
        if (Current?.IsVideo != true || _vlc is null) return;
        // The flag flips only after the engine call, so the flag records the state just requested.
        if (_videoPaused) _vlc.Play(); else _vlc.SetPaused(true);
        _videoPaused = !_videoPaused;
        SyncVideoButtons();
        ShowToast(_videoPaused ? "Paused" : "Playing");
    }

    void NextFrame()
    {
        // Stepping needs an opened video. The view counts as paused afterwards, and the progress
        // update is queued at Background priority so it runs after the step is dispatched.
        if (Current?.IsVideo != true || _vlc is null || !_videoOpened) return;
        _vlc.NextFrame();
        _videoPaused = true;
        SyncVideoButtons();
        Dispatcher.BeginInvoke(new Action(UpdateProgress), DispatcherPriority.Background);
    }

    void SyncVideoButtons()
    {
        VideoPlayPause.Content = _videoPaused ? "\uE768" : "\uE769";
        VideoPlayPause.ToolTip = _videoPaused ? "Play (Space)" : "Pause (Space)";
        VideoMute.Content = _settings.Muted ? "\uE74F" : "\uE767";
        // For example, a rate of 1.25 shows "1.25×" and 2 shows "2×".
        float rate = _vlc?.Rate ?? 1f;
        VideoSpeed.Content = $"{rate:0.##}×";
    }

    void StepSpeed(int direction)
    {
        float current = _vlc?.Rate ?? 1f;
        // Assumes Speeds is ascending. With steps 0.5, 1 and 1.5 and a rate of 1.2, FindIndex
        // lands on 1.5: up keeps 1.5 because it is above the rate, down goes to 1. A rate above
        // every step starts at the last index.
        int index = Array.FindIndex(Speeds, s => s >= current - 0.001f);
        if (index < 0) index = Speeds.Length - 1;
        if (direction > 0 && Speeds[index] <= current + 0.001f) index++;
        else if (direction < 0) index--;
        // Clamping keeps repeated presses at the slowest or fastest step.
        SetSpeed(Speeds[Math.Clamp(index, 0, Speeds.Length - 1)]);
    }

    void SetSpeed(float rate)
    {
        // Goes through Vlc, so choosing a speed before any video creates the engine.
        Vlc.SetRate(rate);
        SyncVideoButtons();
        ShowToast(rate == 1f ? "Normal speed" : $"Speed {rate:0.##}×");
    }

    /// <summary>
    /// Speed as the family finds it: the button under the seek bar opens a plainly-labelled menu.
    /// </summary>
    void OpenSpeedMenu()
    {
        var menu = new ContextMenu { PlacementTarget = VideoSpeed, Placement = PlacementMode.Top };
        FillSpeedItems(menu.Items);
        menu.IsOpen = true;
    }

    void FillSpeedItems(ItemCollection items)
    {
        items.Clear();
        float current = _vlc?.Rate ?? 1f;
        foreach (float value in Speeds)
        {
            // Named the way people name speed, not the way media players do.
            var item = new MenuItem
            {
                Header = value == 1f ? "Normal" : $"{value:0.##}×",
                IsCheckable = true,
                IsChecked = Math.Abs(value - current) < 0.001f
            };
            // Each loop iteration has its own value, so every item sets its own speed; the 0.001
            // tolerance above absorbs float rounding in the engine's rate.
            item.Click += (_, _) => SetSpeed(value);
            items.Add(item);
        }
    }

    void SetVolume(int volume, bool toast = true)
    {
        // Keeps the same 0 to 150 range as the slider, so the ±10 handlers stop at the ends.
        volume = Math.Clamp(volume, 0, 150);
        _settings.Volume = volume;
        // Writes back only on a real difference: a slider call at 72.3 rounds to 72, the 0.3 gap
        // leaves the slider alone, and no second ValueChanged is raised.
        if (Math.Abs(VideoVolume.Value - volume) > 0.5) VideoVolume.Value = volume;
        // A volume above zero unmutes, so raising the volume brings sound back.
        if (_settings.Muted && volume > 0)
        {
            _settings.Muted = false;       // turning the volume up means the family wants sound
            SyncVideoButtons();
        }
        // Without an engine, only the settings change, and CreateVlc picks them up later.
        if (_vlc is not null)
        {
            _vlc.Volume = volume;
            _vlc.Muted = _settings.Muted;
            _vlc.ApplyAudio();
        }
        if (toast) ShowToast($"Volume {volume}%");
        _settings.Save();
    }

    void ToggleMute()
    {
        _settings.Muted = !_settings.Muted;
        if (_vlc is not null) { _vlc.Muted = _settings.Muted; _vlc.ApplyAudio(); }
        SyncVideoButtons();
        ShowToast(_settings.Muted ? "Videos muted" : "Sound on");
        _settings.Save();
    }

    // --- audio & subtitle tracks (video menu, L and S) ----------------------------

    /// <summary>
    /// Rebuilds the audio and subtitle menus from the open video's tracks, in the engine's own
    /// order, with "Off" beside the real subtitle tracks.
    /// </summary>
    void FillTrackMenus()
    {
        PlaybackAudio.Items.Clear();
        PlaybackSubtitles.Items.Clear();
        // Both menus are disabled and left empty unless a video is open in the engine.
        bool videoOpen = Current?.IsVideo == true && _vlc is not null && _videoOpened;
        PlaybackAudio.IsEnabled = PlaybackSubtitles.IsEnabled = videoOpen;
        if (!videoOpen) return;

        var audio = _vlc!.AudioTracks;
        int currentAudio = _vlc.AudioTrack;
        // With no tracks, the placeholder is the only entry, because the loop adds nothing.
        if (audio.Count == 0) PlaybackAudio.Items.Add(new MenuItem { Header = "No audio", IsEnabled = false });
        foreach ((int id, string name) in audio)
        {
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = id == currentAudio };
            item.Click += (_, _) => { _vlc!.SetAudioTrack(id); ShowToast(name); };
            PlaybackAudio.Items.Add(item);
        }

        int current = _vlc.SubtitleTrack;
        // -1 means no subtitle track, so any negative current track checks Off.
        var off = new MenuItem { Header = "Off", IsCheckable = true, IsChecked = current < 0 };
        off.Click += (_, _) => { _vlc.SetSubtitleTrack(-1); ShowToast("Subtitles off"); };
        PlaybackSubtitles.Items.Add(off);
        foreach ((int id, string name) in _vlc.SubtitleTracks)
        {
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = id == current };
            item.Click += (_, _) => { _vlc.SetSubtitleTrack(id); ShowToast(name); };
            PlaybackSubtitles.Items.Add(item);
        }
        PlaybackSubtitles.Items.Add(new Separator());
        var add = new MenuItem { Header = "Add subtitle file..." };
        add.Click += (_, _) => AddSubtitleFile();
        PlaybackSubtitles.Items.Add(add);
    }

    /// <summary>S walks Off → each track → Off: one key, always a sensible next state.</summary>
    void CycleSubtitles()
    {
        if (Current?.IsVideo != true || _vlc is null || !_videoOpened) return;
        var tracks = _vlc.SubtitleTracks;
        if (tracks.Count == 0) { ShowToast("No subtitles"); return; }
        // An index of -1 (off or unknown) moves to the first track. With tracks a and b, from b
        // the index is 1, 1 + 1 reaches the count of 2, and subtitles turn off.
        int index = tracks.ToList().FindIndex(t => t.Id == _vlc.SubtitleTrack);
        if (index + 1 >= tracks.Count)
        {
            _vlc.SetSubtitleTrack(-1);
            ShowToast("Subtitles off");
        }
        else
        {
            (int id, string name) = tracks[index + 1];
            _vlc.SetSubtitleTrack(id);
            ShowToast(name);
        }
    }

    void AddSubtitleFile()
    {
        // The dialog opens in the video's folder, which is why a path is required as well as the
        // engine.
        if (_vlc is null || _videoPath is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Add subtitles",
            Filter = "Subtitles|*.srt;*.ass;*.ssa;*.vtt;*.sub;*.idx;*.smi;*.txt|All files|*.*",
            InitialDirectory = Path.GetDirectoryName(_videoPath)
        };
        if (dialog.ShowDialog(this) != true) return;
        _vlc.AddSubtitleFile(dialog.FileName);
        ShowToast("Subtitles added");
    }

    void SaveFrame()
    {
        BitmapSource? frame = _vlc?.CurrentFrame();
        if (frame is null || _videoPath is null) return;
        // The time is read from the engine at the moment of saving; colons become dots because
        // Windows file names can't contain them.
        string suffix = FormatVideoTime(_vlc!.TimeMs / 1000.0).Replace(':', '.');
        var dialog = new SaveFileDialog
        {
            Title = "Save current frame",
            FileName = Path.GetFileNameWithoutExtension(_videoPath) + " " + suffix + ".png",
            Filter = "PNG image|*.png|JPEG image|*.jpg",
            InitialDirectory = Path.GetDirectoryName(_videoPath)
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Only a .jpg extension picks JPEG, with quality clamped to 50–100; any other name is
            // saved as PNG.
            BitmapEncoder encoder = Path.GetExtension(dialog.FileName)
                .Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                    ? new JpegBitmapEncoder { QualityLevel = Math.Clamp(_settings.JpegQuality, 50, 100) }
                    : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            ShowToast("Frame saved");
        }
        catch (Exception ex) { ShowToast("Couldn't save the frame: " + ex.Message); }
    }

    void CopyFrame()
    {
        BitmapSource? frame = _vlc?.CurrentFrame();
        if (frame is null) return;
        // A clipboard failure becomes a toast instead of an exception.
        try { Clipboard.SetImage(frame); ShowToast("Frame copied"); }
        catch { ShowToast("Couldn't copy the frame"); }
    }

    void NextFrame_Click(object sender, RoutedEventArgs e) => NextFrame();
    /// <summary>
    /// SetVolume clamps, so 145 plus 10 gives 150.
    /// </summary>
    void VolumeUp_Click(object sender, RoutedEventArgs e) => SetVolume(_settings.Volume + 10);
    void VolumeDown_Click(object sender, RoutedEventArgs e) => SetVolume(_settings.Volume - 10);
    void SaveFrame_Click(object sender, RoutedEventArgs e) => SaveFrame();
    void CopyFrame_Click(object sender, RoutedEventArgs e) => CopyFrame();
}
