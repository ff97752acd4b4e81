/*
 * Saves a marked video range as an MP4 clip or a GIF, draws that range and a hover frame preview
 * on the seek bar, runs a side-by-side photo compare view, and runs a near-duplicate photo finder.
 * Clip saving reads the range ends in _rangeA and _rangeB, asks for a destination, then hands off
 * to VideoTools while _clipBusy blocks a second save. Compare builds one cell per photo, and every
 * cell shares the single _compareScale and _comparePan transforms, so wheel zoom and drag pan move
 * all pictures together. The duplicate finder runs Duplicates.Find on a worker thread under a
 * cancellation token, then keeps the first photo of each group and marks the rest in _dupeDelete,
 * which tile clicks toggle before the panel redraws.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using Windows.Media.Ocr;
using Windows.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Lumen;

public partial class MainWindow : Window
{
    private async Task SaveClipAsync(bool gif)
    {
        // Returns silently when no video is ready, the path is missing, either range end is unset,
        // or a save is already running.
        if (!VideoReady || _videoPath == null || !_rangeA.HasValue || !_rangeB.HasValue || _clipBusy) { return; }
        NormalizeRange();
        var a = _rangeA!.Value;
        var b = _rangeB!.Value;
        // An over-long GIF range keeps its start and moves its end to a + MaxGifSeconds, so only
        // the tail is dropped, and a toast says so.
        if (gif && b - a > VideoTools.MaxGifSeconds) { b = a + VideoTools.MaxGifSeconds; ShowToast($"GIFs are capped at {VideoTools.MaxGifSeconds:0} seconds, saving the first {VideoTools.MaxGifSeconds:0}"); }
        var src = _videoPath;
        // Colons in the formatted times become dots, because Windows file names cannot contain
        // ':'.
        var stamp = (ClipTime(a) + "-" + ClipTime(b)).Replace(':', '.');
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = gif ? "Save as GIF" : "Save clip",
            FileName = Path.GetFileNameWithoutExtension(src) + " " + stamp + (gif ? ".gif" : ".mp4"),
            Filter = gif ? "GIF image|*.gif" : "MP4 video|*.mp4",
            InitialDirectory = Path.GetDirectoryName(src)
        };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) ends the
        // save.
        if (dialog.ShowDialog(this) != true) { return; }
        await SaveClipToAsync(src, a, b, dialog.FileName, gif);
    }

    /// <summary>
    /// Returns null on success or the error text otherwise; VideoTools errors and thrown exceptions
    /// both become that text and are shown in a toast. _clipBusy is set for the whole run so
    /// SaveClipAsync's guard rejects a second request.
    /// </summary>
    private async Task<string?> SaveClipToAsync(string src, double a, double b, string dest, bool gif)
    {
        _clipBusy = true;
        SyncClipPanel();
        ShowToast(gif ? "Making the GIF…" : "Saving the clip…");
        string? error;
        try
        {
            // The value is a fraction from 0 to 1, so 0.42 shows as "42%". Only the GIF branch
            // receives this reporter.
            var progress = new Progress<double>(p => { ToastText.Text = $"Making the GIF… {p * 100:0}%"; });
            error = gif
                ? await VideoTools.GifAsync(src, a, b, _vlc?.NaturalWidth ?? 0, _vlc?.NaturalHeight ?? 0, dest, 480, 12, progress)
                : await VideoTools.CutAsync(src, a, b, dest);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // Reset happens on both paths, because the catch above absorbs failures.
        _clipBusy = false;
        SyncClipPanel();
        if (error != null) { ShowToast(error); return error; }
        ShowToast("Saved " + Path.GetFileName(dest), "Show", () =>
        {
            // explorer's /select switch opens the folder with the new file highlighted. A launch
            // failure is ignored so the toast action never throws.
            try { Process.Start("explorer.exe", "/select,\"" + dest + "\""); } catch { }
        });
        return null;
    }

    /// <summary>
    /// Maps a time to a pixel on the seek bar, leaving 11 px of padding split evenly on each side.
    /// For example, width 211, Maximum 100 and s 50 give w 200 and x 5.5 + 100 = 105.5. Maximum is
    /// floored at 0.001 to avoid dividing by zero, and the clamp keeps marks inside the track.
    /// </summary>
    private double SecondsToX(double s)
    {
        const double pad = 11;
        var w = Math.Max(1, VideoSeek.ActualWidth - pad);
        return pad / 2 + w * Math.Clamp(s / Math.Max(0.001, VideoSeek.Maximum), 0, 1);
    }

    /// <summary>
    /// Inverse of SecondsToX: x 105.5 on the same 211 px bar gives 100 / 200 = 0.5 of Maximum,
    /// which is 50 s. Positions beyond the padding clamp to 0 or Maximum.
    /// </summary>
    private double XToSeconds(double x)
    {
        const double pad = 11;
        var w = Math.Max(1, VideoSeek.ActualWidth - pad);
        return Math.Clamp((x - pad / 2) / w, 0, 1) * VideoSeek.Maximum;
    }

    private void DrawRange()
    {
        // Marks are rebuilt from scratch on every call, so stale ticks never linger after the
        // range changes.
        SeekMarks.Children.Clear();
        if (VideoSeek.Maximum <= 0 || _rangeA == null) { return; }
        var mid = VideoSeek.ActualHeight / 2;
        var accent = Res("Accent");
        void Tick(double s)
        {
            var t = new System.Windows.Shapes.Rectangle { Width = 2, Height = 14, Fill = accent, RadiusX = 1, RadiusY = 1 };
            Canvas.SetLeft(t, SecondsToX(s) - 1);
            Canvas.SetTop(t, mid - 7);
            SeekMarks.Children.Add(t);
        }
        // With both ends set, the band runs from the smaller to the larger time, so a B earlier
        // than A still draws correctly. The band is more opaque while looping.
        if (_rangeB is { } b)
        {
            var x1 = SecondsToX(Math.Min(_rangeA.Value, b));
            var x2 = SecondsToX(Math.Max(_rangeA.Value, b));
            var band = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(2, x2 - x1),
                Height = 8,
                Fill = accent,
                Opacity = _looping ? 0.55 : 0.35,
                RadiusX = 3,
                RadiusY = 3
            };
            Canvas.SetLeft(band, x1);
            Canvas.SetTop(band, mid - 4);
            SeekMarks.Children.Add(band);
            Tick(b);
        }
        // The A tick is added last so it draws above the band and the B tick.
        Tick(_rangeA.Value);
    }

    private void VideoSeek_MouseMove(object sender, MouseEventArgs e)
    {
        // The preview closes instead of showing when no video is loaded.
        if (!VideoReady || _videoPath == null) { PeekPopup.IsOpen = false; return; }
        var pos = e.GetPosition(VideoSeek);
        var second = XToSeconds(pos.X);
        // One FramePeek is reused while the same video is open. A new path disposes the old one
        // before creating a replacement and rebinding the popup image.
        if (_peek == null || _peek.Path != _videoPath)
        {
            _peek?.Dispose();
            _peek = new FramePeek(_videoPath, _vlc.NaturalWidth, _vlc.NaturalHeight, Dispatcher, 224);
            PeekImage.Source = _peek.Bitmap;
        }
        // FramePeek takes milliseconds, so 12.3456 s becomes 12345 after truncation.
        _peek.Show((long)(second * 1000));
        PeekTime.Text = FormatVideoTime(second);
        // Half of this assumed popup width centres the preview on the cursor. The negative
        // vertical offset lifts the popup above the bar by the frame height plus 40 px.
        const double w = 234;
        PeekPopup.HorizontalOffset = pos.X - w / 2;
        PeekPopup.VerticalOffset = -(_peek.Bitmap.PixelHeight + 40);
        PeekPopup.IsOpen = true;
    }

    private void VideoSeek_MouseLeave(object sender, MouseEventArgs e) => PeekPopup.IsOpen = false;

    private async void Compare_Click(object sender, RoutedEventArgs e) => await StartCompareAsync();

    private bool Comparing => CompareHost.Visibility == Visibility.Visible;

    /// <summary>
    /// Candidates are the targeted items minus videos. A single pick is paired with the next photo
    /// after _index in _files, and at most four are kept.
    /// </summary>
    private async Task StartCompareAsync()
    {
        var picks = Targets().Where(f => !f.IsVideo).ToList();
        if (picks.Count == 1)
        {
            var extra = _files.Skip(_index + 1).FirstOrDefault(f => !f.IsVideo);
            if (extra != null) { picks.Add(extra); }
        }
        picks = picks.Take(4).ToList();
        if (picks.Count < 2)
        {
            ShowToast("Select 2 to 4 photos in the filmstrip to compare");
            return;
        }

        StopSlideshow();
        StopVideo();
        _compare.Clear();
        // The shared zoom and pan are reset so a new comparison starts unzoomed and centred.
        _compareScale.ScaleX = _compareScale.ScaleY = 1;
        _comparePan.X = _comparePan.Y = 0;
        // Two photos give a 2×1 grid, three give 3×1, and four give 2×2.
        var layout = new UniformGrid { Columns = picks.Count == 4 ? 2 : picks.Count, Rows = picks.Count == 4 ? 2 : 1, Margin = new Thickness(6) };
        foreach (var f in picks)
        {
            var picture = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
            // Every picture's group holds the same scale and translate instances, so changing them
            // transforms all cells at once. The translate is applied after the centre-origin
            // scale, so pan is in unscaled screen units.
            var transforms = new TransformGroup();
            transforms.Children.Add(_compareScale);
            transforms.Children.Add(_comparePan);
            picture.RenderTransform = transforms;
            var caption = new TextBlock { Foreground = Res("Text"), FontSize = 12.5, Margin = new Thickness(10, 6, 10, 8), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Bottom };
            // ClipToBounds keeps a zoomed picture from spilling over its neighbours.
            var content = new Grid { ClipToBounds = true, Background = Res("Bg") };
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.Children.Add(picture);
            Grid.SetRow(caption, 1);
            content.Children.Add(caption);
            var frame = new Border
            {
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Child = content,
                Cursor = Cursors.Hand,
                Tag = f
            };
            frame.MouseEnter += (_, _) => frame.BorderBrush = Res("Accent");
            frame.MouseLeave += (_, _) => frame.BorderBrush = Brushes.Transparent;
            layout.Children.Add(frame);
            _compare.Add(new CompareCell(f, frame, picture, caption));
        }
        CompareHost.Children.Clear();
        CompareHost.Children.Add(layout);
        CompareHost.Visibility = Visibility.Visible;
        // Captions appear at once with name and stars only. The pixel size joins them once each
        // image has loaded.
        foreach (var c in _compare) { UpdateCompareCaption(c); }
        ShowToast("Compare: click to pick, Del to drop one, wheel to zoom, Esc to close");

        // Images load one after another after the view is shown. The loop walks a copy because the
        // Delete key or closing compare can change _compare during the awaits.
        foreach (var cell in _compare.ToList())
        {
            try
            {
                cell.Picture.Source = await LoadAsync(cell.File.Path);
                UpdateCompareCaption(cell);
            }
            catch
            {
                // A failed load leaves the picture empty and marks the caption.
                cell.Caption.Text = cell.File.Name + " (can't open)";
            }
        }
    }

    /// <summary>
    /// A press records the start point and current pan and captures the mouse. Movement pans only
    /// after the pointer travels 4 px. A release without a drag counts as a click that opens the
    /// hovered photo.
    /// </summary>
    private void InitCompare()
    {
        CompareHost.MouseLeftButtonDown += (_, e) =>
        {
            _compareDrag = e.GetPosition(CompareHost);
            _compareDragStart = new Vector(_comparePan.X, _comparePan.Y);
            _compareDragged = false;
            CompareHost.CaptureMouse();
            e.Handled = true;
        };
        CompareHost.MouseMove += (_, e) =>
        {
            // _compareDrag is null whenever no press is in progress, so plain hovering does
            // nothing here.
            if (_compareDrag is not { } start) { return; }
            var delta = e.GetPosition(CompareHost) - start;
            if (!_compareDragged && delta.Length < 4) { return; }
            _compareDragged = true;
            _comparePan.X = _compareDragStart.X + delta.X;
            _comparePan.Y = _compareDragStart.Y + delta.Y;
        };
        CompareHost.MouseLeftButtonUp += (_, e) =>
        {
            CompareHost.ReleaseMouseCapture();
            _compareDrag = null;
            e.Handled = true;
            if (_compareDragged) { return; }
            if (HoveredCompareCell() is { } cell) { _ = PickCompareAsync(cell.File); }
        };
    }

    private CompareCell? HoveredCompareCell() => _compare.FirstOrDefault(c => c.Frame.IsMouseOver);

    private void UpdateCompareCaption(CompareCell cell)
    {
        // The caption reads name, size and stars, such as "a.jpg  ·  4000 × 3000  ·  ★★★". The
        // size and star parts are omitted when there is no bitmap yet or the rating is zero.
        var stars = _stars.Get(cell.File.Path);
        var size = cell.Picture.Source is BitmapSource b ? $"  ·  {b.PixelWidth} × {b.PixelHeight}" : "";
        cell.Caption.Text = cell.File.Name + size + (stars > 0 ? "  ·  " + new string('★', stars) : "");
    }

    /// <summary>
    /// Each wheel notch multiplies or divides zoom by 1.2, clamped from 1 to 12. Returning to 1
    /// also clears pan so pictures recentre.
    /// </summary>
    private void CompareZoom(int delta)
    {
        var old = _compareScale.ScaleX;
        var next = Math.Clamp(old * (delta > 0 ? 1.2 : 1 / 1.2), 1, 12);
        if (HoveredCompareCell() is { } cell)
        {
            // p is the cursor's offset from the picture centre in its untransformed coordinates.
            // Because scaling is about the centre, shifting pan by -p times the scale change keeps
            // the point under the cursor still. For example, p.X 100 going from 1 to 1.2 moves
            // pan.X by -20.
            var p = Mouse.GetPosition(cell.Picture) - new Point(cell.Picture.ActualWidth / 2, cell.Picture.ActualHeight / 2);
            _comparePan.X -= p.X * (next - old);
            _comparePan.Y -= p.Y * (next - old);
        }
        _compareScale.ScaleX = _compareScale.ScaleY = next;
        if (next == 1) { _comparePan.X = _comparePan.Y = 0; }
    }

    /// <summary>
    /// Closes compare and opens the chosen photo. If the file is no longer in _files, compare still
    /// closes but nothing new is shown.
    /// </summary>
    private async Task PickCompareAsync(MediaFile file)
    {
        EndCompare();
        var i = _files.IndexOf(file);
        if (i < 0) { return; }
        _index = i;
        ClearSelection();
        await ShowCurrentAsync();
    }

    private void EndCompare()
    {
        CompareHost.Visibility = Visibility.Collapsed;
        CompareHost.Children.Clear();
        _compare.Clear();
    }

    /// <summary>
    /// Every key returns true, including keys with no case.
    /// </summary>
    private async Task<bool> CompareKeyAsync(Key key)
    {
        switch (key)
        {
            case Key.Escape:
            case Key.C:
                EndCompare();
                await ShowCurrentAsync();
                return true;
            // Keys 1 to 5 give ratings 1 to 5 through the enum difference from D0. Pressing the
            // current rating again clears it to 0.
            case >= Key.D1 and <= Key.D5:
            {
                if (HoveredCompareCell() is { } cell)
                {
                    var n = key - Key.D0;
                    _stars.Set(cell.File.Path, _stars.Get(cell.File.Path) == n ? 0 : n);
                    UpdateCompareCaption(cell);
                }
                return true;
            }
            case Key.D0:
            {
                _compareScale.ScaleX = _compareScale.ScaleY = 1;
                _comparePan.X = _comparePan.Y = 0;
                return true;
            }
            case Key.Delete:
            {
                // With nothing hovered, Delete does nothing.
                if (HoveredCompareCell() is not { } cell) { return true; }
                await DeleteFilesAsync([cell.File], false);
                _compare.Remove(cell);
                (cell.Frame.Parent as Panel)!.Children.Remove(cell.Frame);
                // With fewer than two cells left, compare closes and opens the remaining photo, or
                // the current one if none remain. Otherwise the grid reflows, so going from four
                // to three cells gives 3×1.
                if (_compare.Count < 2)
                {
                    var left = _compare.FirstOrDefault()?.File;
                    EndCompare();
                    if (left != null) { await PickCompareAsync(left); }
                    else { await ShowCurrentAsync(); }
                }
                else if (CompareHost.Children[0] is UniformGrid ug)
                {
                    ug.Columns = _compare.Count == 4 ? 2 : _compare.Count;
                    ug.Rows = _compare.Count == 4 ? 2 : 1;
                }
                return true;
            }
        }
        return true;
    }

    private bool DupesOpen => DupesHost.Visibility == Visibility.Visible;

    private void InitDupes()
    {
        DupesClose.Click += (_, _) => CloseDupes();
        DupesDelete.Click += async (_, _) => await DeleteMarkedDupesAsync();
    }

    private void Dupes_Click(object sender, RoutedEventArgs e) => _ = StartDupesAsync();

    /// <summary>
    /// At least two photos are needed. The grid, slideshow and video are stopped, and any earlier
    /// scan is cancelled. The local token lets this run see its own cancellation even after a newer
    /// scan replaces _dupeCancel.
    /// </summary>
    private async Task StartDupesAsync()
    {
        var photos = _files.Where(f => !f.IsVideo).ToList();
        if (photos.Count < 2) { ShowToast("Needs at least two photos in view"); return; }
        if (GridOpen) { ToggleGrid(); }
        StopSlideshow();
        await StopVideoAsync();
        _dupeCancel?.Cancel();
        var cancel = _dupeCancel = new CancellationTokenSource();
        // Results are emptied up front so a closed or cancelled scan leaves no stale groups
        // behind.
        _dupeGroups = [];
        _dupeDelete.Clear();
        DupesList.Children.Clear();
        DupesHost.Visibility = Visibility.Visible;
        SyncFilmstrip();
        DupesSummary.Text = $"Looking through {photos.Count} photos… (on this PC only)";
        SyncDupesButton();
        var progress = new Progress<(int done, int total)>(p =>
        {
            // Progress posted after cancellation is ignored, so late reports cannot overwrite the
            // summary.
            if (!cancel.IsCancellationRequested) { DupesSummary.Text = $"Looking through photos… {p.done} of {p.total}"; }
        });
        try
        {
            _dupeGroups = await Task.Run(() => Duplicates.Find(photos, progress, cancel.Token));
        }
        catch (OperationCanceledException) { return; }
        // Results are dropped if this scan was cancelled or the panel was closed while it ran.
        if (cancel.IsCancellationRequested || !DupesOpen) { return; }
        foreach (var group in _dupeGroups)
        {
            // By default the first photo of each group is kept and every other one is marked for
            // deletion.
            foreach (var p in group.Photos.Skip(1))
            {
                _dupeDelete.Add(p.File);
            }
        }
        RenderDupes();
    }

    private void CloseDupes()
    {
        // Cancelling here makes a running StartDupesAsync discard its results when Find returns.
        _dupeCancel?.Cancel();
        DupesHost.Visibility = Visibility.Collapsed;
        DupesList.Children.Clear();
        SyncFilmstrip();
        _ = ShowCurrentAsync();
        Root.Focus();
    }

    /// <summary>
    /// Rebuilds the whole list from _dupeGroups and _dupeDelete, so each tile's keep or delete look
    /// always follows the set. It runs after every tile toggle.
    /// </summary>
    private void RenderDupes()
    {
        DupesList.Children.Clear();
        var total = _dupeGroups.Sum(g => g.Photos.Count);
        DupesSummary.Text = _dupeGroups.Count == 0
            ? "No near-duplicates here. Every photo looks different enough."
            : $"{_dupeGroups.Count} {(_dupeGroups.Count == 1 ? "group" : "groups")} of look-alike photos ({total} photos). The sharpest in each group is marked Keep.";
        var n = 0;
        foreach (var g in _dupeGroups)
        {
            n++;
            // A zero spread adds nothing. Under a minute the seconds are rounded with a minimum of
            // 1, so 0.3 s shows "1 s". Longer spreads show minutes, so 125 s shows "2 min".
            var when = g.Spread == TimeSpan.Zero ? "" :
                g.Spread.TotalSeconds < 60 ? $"  ·  taken within {Math.Max(1, (int)Math.Round(g.Spread.TotalSeconds))} s" :
                $"  ·  taken within {g.Spread.TotalMinutes:0} min";
            DupesList.Children.Add(new TextBlock
            {
                Text = $"Group {n}  ·  {g.Photos.Count} photos{when}",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, n == 1 ? 4 : 18, 0, 8)
            });
            var row = new WrapPanel();
            // Each tile's quality hint is measured against the first photo's sharpness.
            var best = g.Photos[0].Sharpness;
            for (var i = 0; i < g.Photos.Count; i++)
            {
                row.Children.Add(DupeTile(g.Photos[i], best, i == 0));
            }
            DupesList.Children.Add(row);
        }
        SyncDupesButton();
    }

    /// <summary>
    /// Marked tiles get a danger border, a dimmed thumbnail and a "Delete" badge; unmarked ones
    /// show "Keep". The 206×152 clip is the tile size less 2 px of border and 2 px of margin on
    /// each side.
    /// </summary>
    private FrameworkElement DupeTile(PhotoPrint p, double best, bool first)
    {
        var marked = _dupeDelete.Contains(p.File);
        var tile = new Border
        {
            Width = 214,
            Height = 160,
            Margin = new Thickness(0, 0, 10, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(2),
            BorderBrush = Res(marked ? "Danger" : "Accent"),
            Cursor = Cursors.Hand,
            ToolTip = p.File.Name,
            Background = Brushes.Transparent
        };
        var viewport = new Grid { Margin = new Thickness(2) };
        viewport.Background = Res("Hover");
        viewport.Clip = new RectangleGeometry(new Rect(0, 0, 206, 152), 7, 7);
        viewport.Children.Add(new FilmstripThumbnail { DecodeSize = 320, File = p.File, Stretch = Stretch.UniformToFill, Opacity = marked ? 0.55 : 1 });
        // Clear keep/delete decision badge in the corner.
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            Background = Res(marked ? "Danger" : "Accent"),
            Child = new TextBlock
            {
                Text = marked ? "Delete" : "Keep",
                Foreground = Brushes.White,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold
            }
        };
        viewport.Children.Add(badge);
        // Plain-language "how sharp" footnote.
        var qualityHint = best <= 0 ? "" :
            first ? "Sharpest" : p.Sharpness >= best * Duplicates.SharpTie ? "Just as sharp" :
            $"{Math.Round(p.Sharpness / best * 100)}% as sharp";
        viewport.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 2),
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            Child = new TextBlock { Text = qualityHint, Foreground = Brushes.White, FontSize = 11 }
        });
        tile.Child = viewport;
        tile.MouseLeftButtonDown += (_, e) =>
        {
            // A double click opens the photo. A single click toggles the mark, because Remove
            // returns false when the file was unmarked, which triggers the Add.
            if (e.ClickCount == 2) { OpenFromDupes(p.File); e.Handled = true; return; }
            if (!_dupeDelete.Remove(p.File)) { _dupeDelete.Add(p.File); }
            RenderDupes();
            e.Handled = true;
        };
        return tile;
    }

    /// <summary>
    /// The delete button counts the marked photos, and at zero it reads "Nothing marked", is
    /// disabled and drops to half opacity.
    /// </summary>
    private void SyncDupesButton()
    {
        var n = _dupeDelete.Count;
        DupesDelete.Content = n == 0 ? "Nothing marked" : $"Delete {n} marked {(n == 1 ? "photo" : "photos")}";
        DupesDelete.IsEnabled = n > 0;
        DupesDelete.Opacity = n > 0 ? 1 : 0.5;
    }

    /// <summary>
    /// Moves to the photo when it is still in _files. CloseDupes then shows whatever _index points
    /// to.
    /// </summary>
    private void OpenFromDupes(MediaFile f)
    {
        var i = _files.IndexOf(f);
        if (i >= 0) { _index = i; }
        CloseDupes();
    }
}
