/*
 * Holds the window's shared state and runs the path from opening a folder to showing its first
 * item. OpenPathAsync scans the folder on a background thread and sorts the result into _allFiles.
 * ApplyFilter derives _files and _index from it, and ShowCurrentAsync then displays the item.
 * FileSystemWatcher events call QueueRescan, and the _rescanTimer tick runs RescanAsync, which
 * rebuilds the lists while keeping the current file and the grid selection. _folder works as a
 * token: after every await the code compares it with the folder it started with and drops results
 * that are no longer wanted. The constructor wires the controls and timers, and also drives the
 * welcome and what's-new card and the default-app check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using VLCMediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using VLCMedia = LibVLCSharp.Shared.Media;

namespace Lumen;

public partial class MainWindow : Window
{
    #region Navigation state

    private List<MediaFile> _allFiles = new();   // everything in the folder
    private List<MediaFile> _files = new();      // what is currently shown
    /// <summary>
    /// Position in _files, not in _allFiles. The value -1 means nothing is shown, and Current
    /// returns null for it and for any index out of range.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Keyed by file path, ignoring case. OpenPathAsync clears this cache and _metaCache whenever a
    /// folder is opened.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MetaResult> _metaCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The tick stops this timer before rescanning, so each start of the timer gives at most one
    /// rescan.
    /// </summary>
    private readonly DispatcherTimer _rescanTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// The tick returns early while the pointer is over a hit-testable toast. The timer is not
    /// stopped then, so the check repeats every 2.2 seconds until the pointer leaves.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.2) };
    /// <summary>
    /// On its tick the timer stops itself and shows the load bar, so the bar appears once, 220 ms
    /// after the timer starts.
    /// </summary>
    private readonly DispatcherTimer _loadBarDelay = new() { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// Both stores load during field initialisation, before the constructor body runs, so
    /// RestorePlacement and MaybeShowWelcome can read them.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly StarStore _stars = StarStore.Load();

    #endregion

    #region Zoom state

    // 1.0 means "fills the window at full resolution if smaller, fits if larger".
    // Anything above 1.0 is genuine zoom, so you can always see the real pixels at 100%.
    private double _zoom = 1.0;

    #endregion

    #region Welcome / what's new

    /// <summary>
    /// Returns at once when the LUMEN_NO_WELCOME variable is "1" or this minor version was already
    /// seen. Otherwise a new user gets the welcome card, a version with release notes gets the
    /// what's-new card, and any other version is marked seen silently. The two cards do not mark
    /// the version seen themselves; CloseInfoCard does that.
    /// </summary>
    private void MaybeShowWelcome()
    {
        if (Environment.GetEnvironmentVariable("LUMEN_NO_WELCOME") == "1") return;
        if (_settings.LastVersionSeen == CurrentMinor) return;

        if (_settings.IsNew)
            ShowWelcome();
        else if (ReleaseNotes.Any(n => n.Version == CurrentMinor))
            ShowWhatsNew();
        else
            MarkSeen();
    }

    /// <summary>Don't show the same notice twice, whatever the user does with it.</summary>
    private void MarkSeen()
    {
        _settings.LastVersionSeen = CurrentMinor;
        _settings.Save();
    }

    internal void ShowWelcome()
    {
        // Each entry is an icon glyph and its text. FillInfoCard draws the glyph in an icon font.
        var steps = new List<(string Icon, string Text)>
        {
            ("\uE962", "Scroll the mouse wheel to move through every photo and video in the folder."),
            ("\uE74D", "Press Del to delete. The message that pops up has an Undo button."),
            ("\uE734", "Press 1 to 5 to rate a photo, and S to show only the starred ones."),
            ("\uE80A", "Press G for a grid of the whole folder, F for the filmstrip, I for details."),
        };

        // When Lumen is already the default, the subtitle drops its request and the card gets no
        // primary button.
        var asDefault = IsDefaultForPhotos();
        FillInfoCard(title: "Welcome to Lumen",
            subtitle: asDefault
                ? "A fast, dark viewer for your photos and videos."
                : "A fast, dark viewer for your photos and videos. Make it your default so double-clicking a photo opens it here.",
            items: steps,
            primary: asDefault ? null : ("Make Lumen my default", OpenDefaultAppsSettings));
    }

    internal void ShowWhatsNew()
    {
        // When no entry matches, FirstOrDefault yields the default value, whose Changes is null.
        // The first release note is shown in that case.
        var notes = ReleaseNotes.FirstOrDefault(n => n.Version == CurrentMinor);
        if (notes.Changes == null) notes = ReleaseNotes[0];

        FillInfoCard(
            title: $"What's new in Lumen {CurrentMinor}",
            subtitle: "Updated. Here's what you can do now.",
            items: notes.Changes.ToList(),
            primary: IsDefaultForPhotos() ? null : ("Make Lumen my default", OpenDefaultAppsSettings));
    }

    /// <summary>
    /// Rebuilds the card's item list from scratch on every call. A null primary hides the button,
    /// and a non-null one stores its action in _infoPrimary for InfoPrimary_Click. The card then
    /// fades in from fully transparent.
    /// </summary>
    private void FillInfoCard(string title, string subtitle,
        List<(string Icon, string Text)> items, (string Label, Action Go)? primary)
    {
        InfoTitle.Text = title;
        InfoSubtitle.Text = subtitle;
        InfoItems.Children.Clear();

        // One row per point: an icon, then the words to the right of it. A single
        // wrapping TextBlock with a bullet in the middle is what looks wrong.
        foreach (var (icon, text) in items)
        {
            // Two columns: a fixed 34 px column for the icon and a star column that gives the text
            // the rest of the width to wrap in.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            row.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 17, Foreground = Res("Accent"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0)
            });

            var body = new TextBlock
            {
                Text = text, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            };
            // The icon stays in the default column 0, and the text goes to column 1.
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            InfoItems.Children.Add(row);
        }

        InfoPrimary.Visibility = primary == null ? Visibility.Collapsed : Visibility.Visible;
        InfoPrimary.Content = primary?.Label ?? "";
        _infoPrimary = primary?.Go;
        // Removing the handler before adding it keeps exactly one subscription, however often the
        // card is filled. A click therefore runs the action once.
        InfoPrimary.Click -= InfoPrimary_Click;
        InfoPrimary.Click += InfoPrimary_Click;

        InfoCard.Visibility = Visibility.Visible;
        // Opacity is reset to 0 so every showing fades in from transparent, even when the card was
        // visible already.
        InfoCard.Opacity = 0;
        InfoCard.BeginAnimation(OpacityProperty, Anim(1, 220));
    }

    private void InfoPrimary_Click(object sender, RoutedEventArgs e)
    {
        // The action runs first, and then the card closes, which also marks this version as seen.
        _infoPrimary?.Invoke();
        CloseInfoCard();
    }

    private bool InfoCardOpen => InfoCard.Visibility == Visibility.Visible;

    private void CloseInfoCard()
    {
        // Marking seen here covers both the close and the primary button. Focus returns to Root so
        // the keyboard goes back to the viewer.
        InfoCard.Visibility = Visibility.Collapsed;
        MarkSeen();
        Root.Focus();
    }

    /// <summary>Whether Lumen is the default app for the commonest photo format.</summary>
    internal static bool IsDefaultForPhotos()
    {
        // Reads UserChoiceLatest first and falls back to UserChoice. An exact "Lumen.Media" counts
        // only when its class key exists under Software\Classes. Any other ProgId starting with
        // "Lumen." counts on its own, ignoring case. Any exception gives false.
        try
        {
            // UserChoice is what Windows uses ahead of the list it used to read. The
            // latest one records the newer mechanism that Windows 11 relies on.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.jpg\UserChoiceLatest\ProgId");
            // The "as string" cast gives null when the key or value is missing or is not a string,
            // and that sends the code to the fallback.
            var progId = key?.GetValue("ProgId") as string;

            // Windows stores its own guess in OpenWithProgids, which says nothing about
            // whose turn it is. Only a per-app ProgId counts, and it has to exist.
            if (string.IsNullOrEmpty(progId))
                using (var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.jpg\UserChoice"))
                    progId = user?.GetValue("ProgId") as string;

            // For example, the ProgId "Lumen.Media" with no Software\Classes\Lumen.Media key
            // returns false.
            if (progId == "Lumen.Media")
                return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\Lumen.Media") != null;
            return progId?.StartsWith("Lumen.", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Windows moves the default only from its own screen. The best this can do is
    /// open that screen, which is a Windows 10 and 11 limitation, not an oversight.
    /// </summary>
    private void OpenDefaultAppsSettings()
    {
        try
        {
            // A ms-settings URI is opened by the shell, which needs UseShellExecute. If starting
            // it fails, the toast tells the user the path to take by hand.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=Lumen")
            {
                UseShellExecute = true
            });
        }
        catch { ShowToast("Open Settings > Apps > Default apps > Lumen"); }
    }

    private void MakeDefault_Click(object sender, RoutedEventArgs e)
    {
        // No settings page opens when the check already reports Lumen as the default.
        if (IsDefaultForPhotos())
        {
            ShowToast("Lumen already opens your photos");
            return;
        }
        OpenDefaultAppsSettings();
    }

    private void WhatsNew_Click(object sender, RoutedEventArgs e) => ShowWhatsNew();

    #endregion

    #region Update checking

    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(20) };

    #endregion

    #region Video position

    private readonly Stopwatch _scrubClock = Stopwatch.StartNew();
    private readonly ResumeStore _resume = new();

    #endregion

    #region Current file and compare

    /// <summary>
    /// Null whenever _index is outside _files, including the -1 that marks an empty list.
    /// </summary>
    private MediaFile? Current =>
        _index >= 0 && _index < _files.Count ? _files[_index] : null;

    /// <summary>Whichever of the two image surfaces carries the picture right now.</summary>
    private FrameworkElement CurrentVisual =>
        Current?.IsVideo == true || _animating ? VideoView : _front;

    private readonly DispatcherTimer _frameTimer = new();
    private readonly List<CompareCell> _compare = new();
    private readonly ScaleTransform _compareScale = new(1, 1);
    private readonly TranslateTransform _comparePan = new();
    #endregion

    #region Duplicates

    private List<DuplicateGroup> _dupeGroups = new();
    private readonly HashSet<MediaFile> _dupeDelete = new();

    #endregion

    #region Editing

    /// <summary>
    /// The default covers the whole frame, which means no crop.
    /// </summary>
    private Rect _crop = new(0, 0, 1, 1);   // chosen region, as a fraction of the frame

    #endregion

    #region Edit panel and filter bar

    private readonly DispatcherTimer _editDebounce = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private readonly RotateTransform _editRotate = new();
    private readonly ScaleTransform _editScale = new();

    private readonly Rectangle[] _shade = new Rectangle[4];
    private readonly Thumb[] _corners = new Thumb[4];
    private readonly Dictionary<string, Slider> _editSliders = new();
    private readonly List<Button> _ratioButtons = new();
    private string _nameFilter = "";
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private readonly Dictionary<object, RadioButton> _chips = new();
    #endregion

    #region Grid

    private readonly Dictionary<MediaFile, GridItem> _gridItems = new();
    private readonly HashSet<MediaFile> _gridSel = new();
    private List<GridRow> _gridRows = new();
    private int _gridCols = 1;
    private int _gridAnchor = -1;
    private double _gridTile = 230;
    private readonly DispatcherTimer _gridRelayout = new() { Interval = TimeSpan.FromMilliseconds(120) };
    #endregion

    #region Slideshow and undo

    private readonly DispatcherTimer _slideshowTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly List<UndoStep> _undo = new();

    #endregion

    #region Network drives and deferred deletion

    /// <summary>
    /// Paths in this set are removed from every rescan result, so a file whose deletion is deferred
    /// does not come back. Matching ignores case.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _heldTimer = new() { Interval = NetworkDeleteDelay };

    #endregion

    /// <summary>Writes a line to the trace output; safe from any thread.</summary>
    internal static void Debug(string message) =>
        Trace.WriteLine($"[Lumen {DateTime.Now:HH:mm:ss.fff}] {message}");

    #region Constructor

    /// <summary>
    /// InitializeComponent must run before any named element is touched. Placement, viewing
    /// preferences and zoom placement are applied before the window is shown. The handle exists
    /// only from SourceInitialized on, so the title bar styling and the WndProc hook are attached
    /// there. The start path opens only after Loaded.
    /// </summary>
    public MainWindow(string? startPath)
    {
        _startPath = startPath;
        InitializeComponent();
        _front = ImageA;
        Root.ContextMenu = null;   // no right-click menu over image or video

        RestorePlacement();
        ApplyViewingPreferences();
        ApplyZoomPlacement();   // before the first image arrives, not after a layout for it

        SourceInitialized += (_, _) =>
        {
            // The window handle is available from SourceInitialized onward and not earlier.
            var h = new WindowInteropHelper(this).Handle;
            Native.StyleTitleBar(h);
            HwndSource.FromHwnd(h)?.AddHook(WndProc);
        };

        Loaded += async (_, _) =>
        {
            Root.Focus();
            // Restores the details panel's width when the saved settings say it was showing.
            if (_settings.ShowDetails) DetailsPanel.Width = DetailsWidth;
            if (!string.IsNullOrWhiteSpace(_startPath))
                await OpenPathAsync(_startPath);
        };

        Closing += (_, _) =>
        {
            // Placement is saved first, and then the slideshow, the video and the folder watcher
            // are shut down.
            SavePlacement();
            _slideshowTimer.Stop();
            StopVideo();
            _watcher?.Dispose();
        };

        PreviewKeyDown += OnKey;
        MouseMove += OnMouseMove;
        MouseDoubleClick += (_, e) =>
        {
            // A left double-click toggles fullscreen unless it lands on the overlay controls.
            if (e.ChangedButton == MouseButton.Left && !IsOverControls(e.OriginalSource))
                ToggleFullscreen();
        };
        Root.MouseLeftButtonDown += OnStageDown;
        Root.MouseLeftButtonUp += OnStageUp;
        Root.MouseMove += OnStageMove;
        // Resizing the stage can leave the image panned past its limits, so the pan is clamped
        // again.
        Root.SizeChanged += (_, _) => ClampPan();
        Drop += OnDrop;
        // Only file drops are offered as Copy. Marking the event handled keeps the chosen effect.
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };

        // Log scale from 1/2x to 8x.
        ZoomSlider.Minimum = Math.Log2(MinZoom);
        // The slider works in base-2 logarithms of zoom: slider value v means zoom 2^v, so zoom 2
        // is value 1 and zoom 1 is value 0.
        ZoomSlider.Maximum = Math.Log2(MaxZoom);
        // Slider changes made while _syncingSlider is true do not call SetZoom.
        ZoomSlider.ValueChanged += (_, _) => { if (!_syncingSlider) SetZoom(Math.Pow(2, ZoomSlider.Value)); };
        // Each click multiplies or divides by 1.25, for example 1.0 to 1.25 to 1.5625. One step in
        // and one step out returns to the same value.
        ZoomInButton.Click += (_, _) => SetZoom(_zoom * 1.25);
        ZoomOutButton.Click += (_, _) => SetZoom(_zoom / 1.25);
        // Clicking the label resets the zoom to 1.0.
        ZoomLabel.Click += (_, _) => SetZoom(1.0);
        DetailsButton.Click += (_, _) => ToggleDetails();
        DetailsClose.Click += (_, _) => ToggleDetails();
        VideoBack.Click += (_, _) => JumpVideo(-VideoJumpSeconds);
        VideoForward.Click += (_, _) => JumpVideo(VideoJumpSeconds);
        InitVideoControls();
        InitUpdates();

        InitOrganize();
        InitCompare();
        InitEdit();
        InitWelcome();
        InitFilter();
        InitGrid();
        InitClip();
        InitDupes();

        _progressTimer.Tick += (_, _) => UpdateProgress();

        // After 2.5 seconds without the timer being restarted, the overlays fade out, and the
        // timer stops until started again.
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            FadeOverlays(false);
        };
        _toastTimer.Tick += (_, _) =>
        {
            // While the pointer rests on the toast, it stays.
            if (Toast.IsHitTestVisible && Toast.IsMouseOver) return;
            HideToast();
        };
        ToastAction.Click += (_, _) =>
        {
            // The action is copied before HideToast runs, so the action invoked is the one that
            // was shown when the button was clicked.
            var act = _toastAction;
            HideToast();
            act?.Invoke();
            Root.Focus();
        };
        // Folders get re-scanned rather than patched up in place, so the indices stay true.
        _rescanTimer.Tick += async (_, _) =>
        {
            // Stopping first keeps a slow rescan from being started again by the next tick.
            _rescanTimer.Stop();
            await RescanAsync();
        };
        _loadBarDelay.Tick += (_, _) => { _loadBarDelay.Stop(); ShowLoadBar(true); };
        _slideshowTimer.Tick += (_, _) => AdvanceSlideshow();
    }

    /// <summary>
    /// An ease-out animation to the given value over the given milliseconds. It has no From value,
    /// so it starts wherever the property currently is.
    /// </summary>
    private static DoubleAnimation Anim(double to, int ms) => new(to, TimeSpan.FromMilliseconds(ms))
    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

    #endregion

    #region Opening

    /// <summary>
    /// Restores a minimized window to its earlier maximized or normal state. Setting Topmost true
    /// and then false brings the window to the front before the path opens.
    /// </summary>
    public async void OpenFromOtherInstance(string path)
    {
        if (WindowState == WindowState.Minimized)
            WindowState = _wasMaximized ? WindowState.Maximized : WindowState.Normal;
        Activate();
        Topmost = true; Topmost = false;
        Focus();
        if (!string.IsNullOrWhiteSpace(path)) await OpenPathAsync(path);
    }

    /// <summary>
    /// A folder opens as it is, and a file opens its folder with that file selected. keepFolder
    /// overrides the folder to load. _folder is set before the scan, and each await is followed by
    /// a check that it has not changed. Caches are cleared, the list is scanned, sorted, filtered
    /// and watched, and then the current item is shown.
    /// </summary>
    private async Task OpenPathAsync(string path, string? keepFolder = null)
    {
        // Removes the quotes that surround a path passed on a command line.
        path = path.Trim('"');
        string folder;
        string? select = null;
        if (Directory.Exists(path))
            folder = Path.GetFullPath(path);
        else if (File.Exists(path))
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
            select = Path.GetFullPath(path);
        }
        else { ShowMessage("Can't find that file", path, "\uE91B"); return; }

        // Opening a single file while you were walking through subfolders should
        // give you that folder, not just its own top level.
        if (keepFolder != null) folder = keepFolder;

        _folder = folder;
        StopSlideshow();
        StopVideo();
        ClearImages();
        _cache.Clear();
        _metaCache.Clear();
        ShowMessage("Opening folder…", folder, "\uE8B7");
        ShowLoadBar(true);

        var deep = _settings.IncludeSubfolders;
        List<MediaFile> list;
        // The scan runs on the thread pool. A failure hides the load bar and shows the exception's
        // message in place of the picture.
        try { list = await Task.Run(() => MediaFile.Scan(folder, deep)); }
        catch (Exception ex) { ShowLoadBar(false); ShowMessage("Can't read this folder", ex.Message, "\uE783"); return; }

        // The person may have moved on while this was scanning.
        if (_folder != folder) return;

        // Opening a folder that has nothing directly in it.
        if (!deep && list.Count == 0 && select == null)
        {
            // A shallow scan of a folder opened on its own found nothing, so a deep scan is tried
            // next. Its errors count as no files.
            List<MediaFile> sub;
            try { sub = await Task.Run(() => MediaFile.Scan(folder, true)); }
            catch { sub = new(); }
            // The same staleness check is needed after this second await.
            if (_folder != folder) return;
            if (sub.Count > 0)
            {
                list = sub;
                deep = true;
                // The subfolder setting is switched on and saved, so later folders are also read
                // deeply.
                _settings.IncludeSubfolders = true;
                _settings.Save();
                ShowToast("Nothing in this folder itself, showing its subfolders");
            }
        }

        // A requested file the scan left out is still added, so it can be shown. If reading it
        // fails, the list stays as it was.
        if (select != null && !list.Any(f => f.Path.Equals(select, StringComparison.OrdinalIgnoreCase)))
            try { list.Add(MediaFile.From(new FileInfo(select))); } catch { }

        MediaFile.SortList(list, _settings.Sort);
        _allFiles = list;

        // A bookmark wins over opening on the first item. If the file is no longer
        // there, the saved position is used.
        var bookmark = select == null ? FolderBookmark.Read(folder) : null;
        // A bookmark is read only when a folder was opened. When its named file is gone, select
        // becomes null and the saved index is used instead.
        if (bookmark != null)
            select = list.Find(f => f.Name.Equals(bookmark.Name, StringComparison.OrdinalIgnoreCase))?.Path;

        // Set before ApplyFilter, which falls back to this index and clamps it. For example, a
        // bookmark index of 40 with 30 visible files becomes 29.
        _index = bookmark?.Index ?? 0;
        ApplyFilter(select);

        // The setting should not be able to hide the file somebody just asked for.
        if (select != null && _settings.StarredOnly &&
            Current?.Path.Equals(select, StringComparison.OrdinalIgnoreCase) != true)
        {
            // The starred-only setting is turned off and the filter runs again, so the requested
            // file stays visible.
            _settings.StarredOnly = false;
            ApplyFilter(select);
        }
        WatchFolder(folder);
        // A list that reaches the recursive limit is assumed to be cut short, and the user is told
        // so.
        if (deep && list.Count >= MediaFile.MaxRecursiveFiles)
            ShowToast($"Showing the first {MediaFile.MaxRecursiveFiles:N0} files");
        await ShowCurrentAsync();
    }

    /// <summary>
    /// Turns deep reading on or off and reloads, staying with the same file where it can.
    /// </summary>
    private async void ToggleSubfolders()
    {
        // The setting is saved and the toast shown even when no folder is open.
        _settings.IncludeSubfolders = !_settings.IncludeSubfolders;
        _settings.Save();
        ShowToast(_settings.IncludeSubfolders ? "Including subfolders" : "This folder only");
        if (_folder == null) return;
        var keep = Current?.Path;
        var folder = _folder;
        // When turning subfolders off, the reload moves to the current file's own directory. When
        // turning them on, it keeps _folder as the root. For example, with root R and the current
        // file under R\a, turning off reloads R\a.
        if (!_settings.IncludeSubfolders && keep != null) folder = Path.GetDirectoryName(keep)!;
        await OpenPathAsync(keep ?? folder, folder);
    }

    private void Subfolders_Click(object sender, RoutedEventArgs e) => ToggleSubfolders();

    private void PlayNext_Click(object sender, RoutedEventArgs e)
    {
        // The toast describes the resulting behaviour: either the next file plays, or videos loop
        // or stop depending on LoopVideos.
        _settings.PlayNextVideo = !_settings.PlayNextVideo;
        _settings.Save();
        ShowToast(_settings.PlayNextVideo ? "Videos move on to the next file"
            : _settings.LoopVideos ? "Videos loop" : "Videos stop at the end");
    }

    private void ApplyFilter(string? keepPath)
    {
        // Even with no filter active, _files is a copy, so later changes to it do not touch
        // _allFiles.
        _files = FilterActive
            ? _allFiles.Where(PassesFilter).ToList()
            : new List<MediaFile>(_allFiles);
        // Keep pointing at the same media if it is still visible, otherwise nearest in place.
        var keep = keepPath == null ? -1
            : _files.FindIndex(f => f.Path.Equals(keepPath, StringComparison.OrdinalIgnoreCase));
        // If the kept path is not visible, the old index is clamped into range. For example, index
        // 7 with 5 files becomes 4, and -1 becomes 0.
        _index = keep >= 0 ? keep : Math.Min(Math.Max(_index, 0), _files.Count - 1);
        if (_files.Count == 0) _index = -1;
    }
    #endregion

    #region Watching the folder

    /// <summary>
    /// Replaces any earlier watcher. It watches only file-name changes, with subfolders when the
    /// setting says so. If the watcher cannot be created, _watcher stays null and the folder is not
    /// watched.
    /// </summary>
    private void WatchFolder(string folder)
    {
        _watcher?.Dispose();
        _watcher = null;
        try
        {
            var w = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName,
                InternalBufferSize = 64 * 1024,
                IncludeSubdirectories = _settings.IncludeSubfolders
            };

            // Throwing away a buffer this size and rescanning the whole drive over
            // a network share is what makes the mouse go dead, so this only debounces.
            w.Created += (_, _) => QueueRescan();
            // Watcher events arrive on thread-pool threads, so QueueRescan is called off the UI
            // thread.
            w.Deleted += (_, _) => QueueRescan();
            w.Renamed += (_, _) => QueueRescan();
            w.EnableRaisingEvents = true;
            _watcher = w;
        }
        catch { }
    }

    #endregion

    #region Rescanning

    /// <summary>
    /// Rescans the folder that was current when the tick fired and discards the result if another
    /// folder opened meanwhile. Scan errors are ignored silently. The current file's path is kept,
    /// and filtering uses it.
    /// </summary>
    private async Task RescanAsync()
    {
        var folder = _folder;
        if (folder == null) return;
        var deep = _settings.IncludeSubfolders;
        List<MediaFile> list;
        try { list = await Task.Run(() => MediaFile.Scan(folder, deep)); }
        catch { return; }
        if (folder != _folder) return;

        // Held-back files stay away until their grace period is over.
        list.RemoveAll(f => _held.Contains(f.Path));

        var keep = Current?.Path;
        MediaFile.SortList(list, _settings.Sort);
        _allFiles = list;
        // A changed file (a rotated photo) comes back as a new record: keep the grid's selection on it.
        var selected = _gridSel.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Grid selection is rebuilt by path from the new records, so old objects do not linger and
        // files that vanished drop out of the selection.
        _gridSel.Clear(); _gridSel.UnionWith(list.Where(f => selected.Contains(f.Path)));
        ApplyFilter(keep);

        // When the same file is still current, only the filmstrip, details and grid are refreshed,
        // and the picture is not reloaded.
        if (keep != null && (Current?.Path.Equals(keep, StringComparison.OrdinalIgnoreCase) ?? false))
        {
            SyncFilmstrip();
            UpdateInfo();
            GridRefresh();
        }
        else
        {
            // The current file changed or disappeared, so the new current item is shown.
            await ShowCurrentAsync();
        }
    }
    #endregion
}
