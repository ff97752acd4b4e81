using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace Lumen;

public partial class MainWindow : Window
{
    /// <summary>
    /// The whole show path. Every step of navigation and every way a loading image can be superseded funnels through here, which is what makes out-of-order async completions discardable with one version check.
    /// </summary>
    private async Task ShowCurrentAsync()
    {
        // Every await below re-checks this number, so a show that finishes after a newer one has
        // started is dropped instead of overwriting what is on screen.
        int version = ++_showVersion;
        StopImageAnimation();

        MediaFile? file = Current;

        if (GridOpen && file is null)
        {
            GridHost.Visibility = Visibility.Collapsed;
        }

        if (GridOpen)
        {
            StopVideo(); SyncFilmstrip(); GridRefresh(); GridScrollToCurrent();
            return;
        }

        if (DupesOpen)
        {
            StopVideo(); SyncFilmstrip(); UpdateInfo(); return;
        }

        // Cleared up front so the previous file's size never shows beside the new file;
        // UpdateDetail refills it once something is presented.
        DetailText.Text = ""; SyncFilmstrip();
        ResetZoom();

        if (file is null)
        {
            StopVideo(); ClearImages(); ShowLoadBar(false);
            SyncStatusBar();
            ZoomBar.Visibility = Visibility.Collapsed;
            Title = "Lumen";
            if (_folder is null)
            {
                ShowMessage(
                    "Open a photo or video",
                    "Or open a whole folder to browse everything in it. You can also drop files or folders here.",
                    FolderGlyph);
            }
            else if (FilterActive && _allFiles.Count > 0 && (_minStars > 0 || _nameFilter.Length > 0 || _typeFilter != TypeFilter.All || _dateFilter != DateFilter.Any))
            {
                ShowMessage("Nothing matches the filter", "Change it in the filter bar (Ctrl+F), or press Clear to show everything", "");
            }
            else if (_settings.StarredOnly && _allFiles.Count > 0)
            {
                ShowMessage("No starred files in this folder", "Press S to show everything again", "\uE734");
            }
            else
            {
                ShowMessage("No images or videos here", _folder, "\uE91B");
            }

            RenderDetails(null, null);
            return;
        }

        Title = file.Name + " - Lumen";
        ZoomBar.Visibility = Visibility.Visible;
        UpdateInfo();
        PokeOverlays();
        _ = LoadDetailsAsync(file);

        // Videos skip the probe; it runs off the UI thread because it reads the file.
        bool animated = !file.IsVideo
            && await Task.Run(() => IsAnimated(file));
        // The animation probe ran off-thread, so the user may have moved on while it ran.
        if (version != _showVersion)
        {
            return;
        }

        if (file.IsVideo || animated)
        {
            ClearImages(); HideMessage(); ShowLoadBar(false);
            StopVideo();
            // Animated images go through the video player as well.
            OpenVideo(file, animated);
            Prefetch();
            return;
        }

        StopVideo();

        if (!_cache.TryGetValue(file.Path, out BitmapSource? bmp))
        {
            // Delayed so cache hits (adjacent preloads) never flash it.
            _loadBarDelay.Stop();
            // Stopping first restarts the interval, so the bar shows only once a single load has
            // run past the full delay.
            _loadBarDelay.Start();
            try
            {
                bmp = await LoadAsync(file.Path);
            }
            catch (Exception ex)
            {
                // A failed load for a file the user has already left is dropped silently, so its
                // error never lands on the newer file.
                if (version != _showVersion)
                {
                    return;
                }

                _loadBarDelay.Stop();
                ShowLoadBar(false);
                ClearImages();
                if (MediaFile.RawExtensions.Contains(Path.GetExtension(file.Path)))
                {
                    ShowMessage("Can't open this RAW file", "Install Raw Image Extension from the Microsoft Store, then open it again.", "\uE783");
                }
                else
                {
                    ShowMessage("Can't open this image", ex.Message, "\uE783");
                }

                return;
            }
        }

        if (version != _showVersion)
        {
            return; // A newer request owns the stage now.
        }

        _loadBarDelay.Stop(); ShowLoadBar(false);
        HideMessage();
        Present(bmp);
        // Checked after Present so a still first frame shows without waiting on this probe.
        bool webpAnimated = await Task.Run(() => IsAnimatedWebp(file.Path));
        if (webpAnimated && version == _showVersion)
        {
            StartWebpAnimation(file.Path, version);
        }

        UpdateDetail();
        // Loaded priority lets layout give the new image its ActualWidth before the label reads
        // it.
        Dispatcher.BeginInvoke(UpdateZoomLabel, DispatcherPriority.Loaded);
        Prefetch();
    }

    // Two overlaid images, crossfade by animating opacity between them.
    private void Present(BitmapSource bmp)
    {
        Image back = _front == ImageA ? ImageB : ImageA;
        Image old = _front;

        // A running animation overrides the local Opacity, so it is removed before the Opacity
        // value is set below.
        back.BeginAnimation(OpacityProperty, null);
        back.Source = bmp;
        Panel.SetZIndex(back, 1);
        Panel.SetZIndex(old, 0);

        if (old.Source is null)
        {
            back.Opacity = 1; // First image ever: nothing to fade from.
        }
        // Drop the previous source only when the new image has faded in, so there is no black frame between them.
        else
        {
            back.Opacity = 0;
            back.BeginAnimation(OpacityProperty, Anim(1, 150));

            DoubleAnimation fadeOut = Anim(0, 150);
            // The fade-out starts 90 ms into the 150 ms fade-in, so the old image is still partly
            // visible while the new one arrives.
            fadeOut.BeginTime = TimeSpan.FromMilliseconds(90);
            fadeOut.Completed += delegate
            {
                // With rapid navigation the old image can become the front again before this
                // fires; clearing it then would blank the current picture.
                if (_front != old)
                {
                    old.Source = null;
                }
            };
            old.BeginAnimation(OpacityProperty, fadeOut);
        }

        _front = back;
    }

    // For switching modes; plain navigation goes through Present.
    private void ClearImages()
    {
        foreach (Image img in new[] { ImageA, ImageB })
        {
            img.BeginAnimation(OpacityProperty, null);
            img.Source = null;
            img.Opacity = 0;
        }
    }

    // Off-thread: decode + freeze. Result is cached.
    private async Task<BitmapSource> LoadAsync(string path)
    {
        BitmapSource bmp = await Task.Run(() => ImageLoader.Load(path));
        _cache[path] = bmp;
        return bmp;
    }

    /// <summary>
    /// Decode the next few <em>images</em> around the current position into the cache. Videos are skipped (LibVLC
    /// handles those), and the cache is pruned to whatever could still be next.
    /// </summary>
    private void Prefetch()
    {
        // Paths are compared ignoring case, as Windows file names are.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Order sets which decodes start first: current, next, previous, then further ahead. The
        // window is 3 ahead and 2 behind.
        foreach (int offset in new[] { 0, 1, -1, 2, 3, -2 })
        {
            int i = _index + offset;
            if (i < 0 || i >= _files.Count)
            { continue; }

            MediaFile f = _files[i];
            if (f.IsVideo)
            { continue; }

            keep.Add(f.Path);
            // Add returns false while a decode for this path is already running, so a path is
            // never decoded twice at once.
            if (!_cache.ContainsKey(f.Path) && _inFlight.Add(f.Path))
            {
                // Cleared even on failure, so a file that can't decode can be tried again.
                string path = f.Path;
                // The continuation runs on the UI context, so _inFlight and _cache are only
                // touched from the UI thread.
                _ = Task.Run(() => ImageLoader.Load(path))
                    .ContinueWith(t =>
                        {
                            _inFlight.Remove(path);
                            if (t.IsCompletedSuccessfully)
                            {
                                _cache[path] = t.Result;
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        // Snapshotted with ToList because removing from the dictionary while enumerating its keys
        // throws.
        foreach (string key in _cache.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _cache.Remove(key);
        }
    }

    /// <summary>
    /// The indefinite bar over the image. Its job is only to say "the app hasn't hung" on a decode that can take a moment - not to report progress.
    /// </summary>
    private void ShowLoadBar(bool show)
    {
        // Repeated calls with the same state are ignored, so the running sweep isn't restarted
        // mid-pass.
        if (show == (LoadBar.Visibility == Visibility.Visible))
        {
            return;
        }

        if (show)
        {
            LoadBar.Visibility = Visibility.Visible;
            // Measured once when shown; the runner starts 220 off the left edge and travels at
            // least 400 even in a narrow window.
            double sweep = Math.Max(400, Root.ActualWidth);
            DoubleAnimation pulse = new(-220, sweep, TimeSpan.FromMilliseconds(1100))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            LoadRunnerX.BeginAnimation(TranslateTransform.XProperty, pulse);
            return;
        }

        LoadRunnerX.BeginAnimation(TranslateTransform.XProperty, null);
        LoadBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clears the range control back to its empty state.
    /// </summary>
    private void ResetVideoTimeline()
    {
        VideoBar.IsEnabled = false;
        _draggingVideoSeek = false;
        VideoSeek.Maximum = 0;
        // With Maximum at 0 this reads "0:00 / 0:00".
        UpdateVideoTime(0);
    }

    private void UpdateProgress()
    {
        // LengthMs stays 0 until the media reports a duration, so enabling is retried on each
        // progress tick and happens only once.
        if (_vlc is not null && _videoOpened && !VideoBar.IsEnabled && _vlc.LengthMs > 0)
        {
            // libvlc reports milliseconds; the slider works in seconds.
            VideoSeek.Maximum = _vlc.LengthMs / 1000.0;
            VideoBar.IsEnabled = true;
            DrawRange();
        }

        EnforceLoop();
        if (!VideoBar.IsEnabled || _draggingVideoSeek || _vlc is null)
        {
            return;
        }

        // Raised so VideoSeek_Changed ignores this programmatic move instead of seeking back to
        // it.
        _syncingVideoSeek = true;
        // Clamped so a drag past the end can't latch the bar at the far edge (where it's round and hard to grab again).
        VideoSeek.Value = Math.Min(VideoSeek.Maximum, _vlc.TimeMs / 1000.0);
        _syncingVideoSeek = false;
        UpdateVideoTime(VideoSeek.Value);
    }

    private void UpdateVideoTime(double seconds) =>
        VideoTime.Text = FormatVideoTime(seconds) + " / " + FormatVideoTime(VideoSeek.Maximum);

    private static string FormatVideoTime(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        // 3725 s gives "1:02:05"; 65 s gives "1:05".
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }

    private void JumpVideo(int seconds) =>
        SeekVideo(((_vlc?.TimeMs ?? 0) / 1000.0) + seconds);

    private void SeekVideo(double seconds)
    {
        if (!VideoBar.IsEnabled)
        {
            return;
        }

        if (_vlc is null)
        {
            return;
        }

        // With a 90 s video, JumpVideo(10) at 85 s seeks to 90, and a jump below 0 lands on 0.
        double clamped = Math.Clamp(seconds, 0, VideoSeek.Maximum);

        _vlc.Seek((long)(clamped * 1000));
        _syncingVideoSeek = true;
        VideoSeek.Value = clamped;
        _syncingVideoSeek = false;
        UpdateVideoTime(clamped);
        PokeOverlays();
    }

    /// <summary>
    /// A grab moving the thumb - dragged or clicked. Seeking on every position event is far too many libvlc calls for a drag, so while dragging it seeks roughly 12 times a second.
    /// </summary>
    private void VideoSeek_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingVideoSeek || VideoBar?.IsEnabled != true)
        {
            return;
        }

        if (_draggingVideoSeek)
        {
            UpdateVideoTime(e.NewValue);
            // 80 ms between seeks is about 12 a second; the exact position is sent once more by
            // DragCompleted.
            if (_scrubClock.ElapsedMilliseconds > 80)
            {
                _scrubClock.Restart();
                _vlc?.Seek((long)(e.NewValue * 1000));
            }

            return;
        }

        // The final resting position, once.
        SeekVideo(e.NewValue);
    }

    private void VideoSeek_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _draggingVideoSeek = true;

    private void VideoSeek_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (!_draggingVideoSeek)
        {
            return;
        }

        _draggingVideoSeek = false;
        if (e.Canceled)
        {
            // The drag flag is already false, so UpdateProgress writes the player's real position
            // back onto the thumb.
            UpdateProgress(); // Snap back.
        }
        else
        {
            SeekVideo(VideoSeek.Value);
        }
    }

    // ================================================================== info

    private void UpdateInfo()
    {
        MediaFile? file = Current;
        SyncStatusBar();
        if (file is null)
        {
            return;
        }

        // Display is one-based: index 0 shows as "1 / n".
        CounterText.Text = FilterActive
            ? $"{_index + 1} / {_files.Count}  (filtered from {_allFiles.Count})"
            : $"{_index + 1} / {_files.Count}";
        NameText.Text = _settings.IncludeSubfolders && _folder is not null
            ? Path.GetRelativePath(_folder, file.Path)
            : file.Name;

        int stars = _stars.Get(file.Path);
        StarText.Text = new string('★', stars);
        StarText.Visibility = stars > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateDetail()
    {
        MediaFile? file = Current;
        if (file is null)
        {
            DetailText.Text = "";
            return;
        }

        if (file.IsVideo)
        {
            DetailText.Text = _vlc is not null && _vlc.NaturalWidth > 0
                ? $"{_vlc.NaturalWidth} × {_vlc.NaturalHeight}" : "";
            return;
        }

        if (_front.Source is BitmapSource bmp)
        {
            DetailText.Text = $"{bmp.PixelWidth} × {bmp.PixelHeight}";
        }
    }

    private void ShowMessage(string title, string detail, string icon = "\uE91B")
    {
        // Forces the template to exist so the named icon can be found before the button is first
        // rendered.
        MessageIconButton.ApplyTemplate();
        if (MessageIconButton.Template.FindName("MessageIcon", MessageIconButton) is TextBlock markIcon)
        {
            markIcon.Text = icon;
        }

        MessageIconButton.Visibility =
            string.IsNullOrEmpty(icon) ? Visibility.Collapsed : Visibility.Visible;
        // Only the open-folder message is clickable and shows its actions; an empty icon hides the
        // button entirely.
        MessageIconButton.IsHitTestVisible = icon == FolderGlyph;
        MessageActions.Visibility = icon == FolderGlyph ? Visibility.Visible : Visibility.Collapsed;
        MessageTitle.Text = title;
        MessageDetail.Text = detail;
        MessagePanel.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessagePanel.Visibility = Visibility.Collapsed;

    private void ResetZoom()
    {
        _zoom = 1;
        ZoomScale.ScaleX = ZoomScale.ScaleY = 1;
        ZoomPan.X = ZoomPan.Y = 0;
        SyncSlider();
        ZoomLabel.Content = "Fit";
        Root.Cursor = null;
    }

    /// <summary>Zoom to an absolute level, keeping whatever is under <paramref name="anchor" /> (screen position) fixed.</summary>
    private void SetZoom(double zoom, Point? anchor = null)
    {
        if (Current is null)
        {
            return;
        }

        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // Snap near 1 so it's easy to land exactly on fit.
        if (Math.Abs(zoom - 1.0) < 0.01)
        {
            zoom = 1;
        }

        double ratio = zoom / _zoom;
        Point centre = new(Root.ActualWidth / 2, Root.ActualHeight / 2);
        Vector fromCentre = anchor is null ? default : anchor.Value - centre;

        // Keeps the point under the anchor fixed. Anchor 100 right of centre, pan 0, zoom 1 to 2:
        // X = 100 - (100 - 0) * 2 = -100. With no anchor the pan simply scales by the ratio.
        ZoomPan.X = fromCentre.X - ((fromCentre.X - ZoomPan.X) * ratio);
        ZoomPan.Y = fromCentre.Y - ((fromCentre.Y - ZoomPan.Y) * ratio);
        _zoom = zoom;
        ZoomScale.ScaleX = ZoomScale.ScaleY = zoom;
        // Clamped after scaling, since zooming out can leave the pan past the new bounds.
        ClampPan();

        SyncSlider();
        UpdateZoomLabel();
        Root.Cursor = zoom > 1 ? Cursors.SizeAll : null;
        PokeOverlays();
    }

    // Bounds scale with zoom, so the image stays continuously reachable.
    private void ClampPan()
    {
        FrameworkElement v = CurrentVisual;
        // A visual 800 wide at zoom 2 in a 1000-wide root gives (1600 - 1000) / 2 = 300. At or
        // below fit the bound is 0, which centres the image.
        double maxX = Math.Max(0, ((v.ActualWidth * _zoom) - Root.ActualWidth) / 2);
        double maxY = Math.Max(0, ((v.ActualHeight * _zoom) - Root.ActualHeight) / 2);
        ZoomPan.X = Math.Clamp(ZoomPan.X, -maxX, maxX);
        ZoomPan.Y = Math.Clamp(ZoomPan.Y, -maxY, maxY);
    }

    // Log scale keeps 100% in the middle of the slider's travel.
    private void SyncSlider()
    {
        _syncingSlider = true;
        // Zoom 0.5, 1 and 2 map to -1, 0 and 1.
        ZoomSlider.Value = Math.Log2(_zoom);
        _syncingSlider = false;
    }

    /// <summary>
    /// The readout between the half and double buttons. Under fit this shows how much SMALLER than fit it is, so the two ends of the scale don't look like two different unit systems.
    /// </summary>
    private void UpdateZoomLabel()
    {
        if (Math.Abs(_zoom - 1.0) < 0.001)
        {
            ZoomLabel.Content = "Fit";
            return;
        }

        if (_zoom < 1.0)
        {
            // Zoom 0.75 reads "−25%".
            ZoomLabel.Content = $"−{Math.Round((1 - _zoom) * 100)}%";
            return;
        }

        FrameworkElement visual = CurrentVisual;
        double pixels = Current?.IsVideo ?? false
            ? _vlc?.NaturalWidth ?? 0 : (_front.Source as BitmapSource)?.PixelWidth ?? 0;
        if (pixels <= 0 || visual.ActualWidth <= 0)
        {
            ZoomLabel.Content = $"{_zoom:0.#}×";
            return;
        }

        // At 100% one device pixel is the goal, so on a 150%-scaled display the real figure is zoom x 1.5 - pixel width over image width.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // A visual 1000 wide at zoom 2 on a 1.5 display showing a 4000-pixel image: 1000 * 2 * 1.5
        // / 4000 * 100 = 75%.
        ZoomLabel.Content = $"{Math.Round(visual.ActualWidth * _zoom * dpi / pixels * 100)}%";
    }

    private void OnStageDown(object sender, MouseButtonEventArgs e)
    {
        if (IsOverControls(e.OriginalSource))
        {
            return;
        }

        _dragMoved = false;
        if (_zoom > 1)
        {
            _dragStart = e.GetPosition(Root);
            _dragPanStart = new Vector(ZoomPan.X, ZoomPan.Y);
            _ = Root.CaptureMouse();
        }
    }

    private void OnStageMove(object sender, MouseEventArgs e)
    {
        // _dragStart is only set when the press came while zoomed past fit, so unzoomed presses
        // never pan.
        if (_dragStart is not Point start || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point now = e.GetPosition(Root);
        Vector moved = now - start;
        // Up to 4 px still counts as a click, which on a video toggles pause on release.
        if (moved.Length > 4)
        {
            _dragMoved = true;
        }

        ZoomPan.X = _dragPanStart.X + moved.X;
        ZoomPan.Y = _dragPanStart.Y + moved.Y;
        ClampPan();
    }

    private void OnStageUp(object sender, MouseButtonEventArgs e)
    {
        // Read before the reset below, which would lose it.
        bool wasDrag = _dragMoved;
        _dragStart = null;
        _dragMoved = false;
        if (Root.IsMouseCaptured)
        {
            Root.ReleaseMouseCapture();
        }

        if (!wasDrag && !IsOverControls(e.OriginalSource) && Current?.IsVideo is true)
        {
            TogglePause();
        }
    }

    private bool IsOverControls(object source)
    {
        for (DependencyObject? d = source as DependencyObject; d is not null;)
        {
            if (ReferenceEquals(d, ZoomBar) || ReferenceEquals(d, VideoBar) || ReferenceEquals(d, DetailsPanel) || ReferenceEquals(d, MenuBarFrame) || ReferenceEquals(d, UpdateBanner) || ReferenceEquals(d, CompareHost) || ReferenceEquals(d, EditHost) || ReferenceEquals(d, Toast) || ReferenceEquals(d, InfoCard) || ReferenceEquals(d, GridHost) || ReferenceEquals(d, DupesHost) || ReferenceEquals(d, Filmstrip) || ReferenceEquals(d, StatusBarFrame) || ReferenceEquals(d, FilterBar))
            {
                return true;
            }

            // Content elements such as text runs are not Visuals and have only a logical parent.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }

        return false;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case 0x007B: // WM_CONTEXTMENU
            case 0x0205: // WM_RBUTTONUP
                if (MenuBar.IsKeyboardFocusWithin
                    || MenuBarFrame.IsMouseOver || DupesOpen)
                {
                    // Not marked handled, so the menu bar or duplicates view gets the normal
                    // right-click.
                    return IntPtr.Zero;
                }

                OpenMenu(); handled = true;
                break;
            case 0x020A: // WM_MOUSEWHEEL
                {
                    // Screen coordinates are signed 16-bit halves, so monitors left of or above
                    // the primary give negative values.
                    Point screen = new(unchecked((short)((long)lParam & 0xFFFF)), unchecked((short)(((long)lParam >> 16) & 0xFFFF)));
                    // Wheeling over an overlay is left to the overlay.
                    if (GridOpen || DupesOpen || IsInside(DetailsPanel, screen) || IsInside(Filmstrip, screen)
                        || IsInside(MenuBarFrame, screen))
                    {
                        return IntPtr.Zero;
                    }

                    // High word of wParam is a signed 16-bit delta, 120 per notch but touchpads send far smaller values.
                    int delta = unchecked((short)(((long)wParam >> 16) & 0xFFFF));
                    if (((long)wParam & 0x0008) != 0) // MK_CONTROL
                    {
                        // Each 120-unit notch zooms by 1.2; smaller touchpad deltas give
                        // fractional steps.
                        SetZoom(_zoom * Math.Pow(1.2, delta / 120.0), Root.PointFromScreen(screen));
                    }
                    else
                    {
                        OnWheelDelta(delta);
                    }

                    handled = true;
                    break;
                }
        }

        return IntPtr.Zero;
    }

    // PointFromScreen throws if the visual isn't attached to a presentation source, and is meaningless while collapsed.
    private static bool IsInside(FrameworkElement el, Point screen)
    {
        if (el.ActualWidth <= 0 || !el.IsVisible)
        {
            return false;
        }

        try
        {
            Point p = el.PointFromScreen(screen);
            return p.X >= 0 && p.Y >= 0 && p.X <= el.ActualWidth && p.Y <= el.ActualHeight;
        }
        catch
        {
            return false;
        }
    }

    private void OnWheelDelta(int delta)
    {
        Debug($"wheel delta={delta} files={_files.Count} index={_index}");
        if (Menu.IsOpen || Editing)
        {
            return;
        }

        if (Comparing)
        {
            CompareZoom(delta); return;
        }

        // Accumulate to 120 units before moving a file.
        _wheelAccum += delta;
        // Positive (wheel away) goes back. The remainder is kept, so three touchpad deltas of 40
        // add up to one move.
        while (_wheelAccum >= 120)
        {
            _wheelAccum -= 120;
            Navigate(-1);
        }

        while (_wheelAccum <= -120)
        {
            _wheelAccum += 120;
            Navigate(1);
        }
    }

    private void OpenMenu()
    {
        if (Menu.IsOpen)
        {
            return;
        }

        Menu.PlacementTarget = Root;
        Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        Menu.IsOpen = true;
    }

    private async void Navigate(int step)
    {
        if (_files.Count == 0)
        {
            return;
        }

        // Clamped, so navigation stops at either end instead of wrapping.
        int next = Math.Clamp(_index + step, 0, _files.Count - 1);
        // A toast, so nothing sits over the photo.
        if (next == _index)
        {
            ShowToast(step > 0 ? "Last file in this folder" : "First file in this folder");
            return;
        }

        _index = next;
        await ShowCurrentAsync();
    }

    // A per-folder note of the current position and which file is there, so
    // reopening the folder can pick up where it left off.
    private void SaveBookmark()
    {
        MediaFile? file = Current;
        // Saved into the file's own directory, which with subfolders included can differ from the
        // opened folder.
        if (file is null || Path.GetDirectoryName(file.Path) is not string folder)
        {
            return;
        }

        try
        {
            new FolderBookmark(file.Name, _index).Save(folder);
            ShowToast("Bookmarked " + file.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            ShowToast("Couldn’t save the bookmark");
        }
    }
}
