/*
 * Menu and toolbar commands for the current photo or video: clipboard copy, Windows Share,
 * printing, save-a-copy, format export, resizing, desktop background, opening in other apps, the
 * filmstrip, the slideshow and the menu-opening handlers that set item states. Most commands begin
 * by checking `Current`, skip quietly when there is no file (or when the file is a video and the
 * command needs a still), and then run their work inside `RunMediaActionAsync`, which turns any
 * exception into a debug log plus a short toast. Image writes go through `WriteImage`, either
 * straight to a new file or through `SaveEncodedImage`'s temporary file that is then moved over
 * the target. The filmstrip and slideshow share `_files` and `_index` with the rest of the window
 * and use guard flags so that changes made in code are not taken as user actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using System.ComponentModel;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Windows.System;
using Windows.System.UserProfile;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace Lumen;

public partial class MainWindow
{
    /// Files a grid action should act on: the session's selection when there is
    /// one, else the current photo - so starring/moving either works from the
    /// grid the way it always has from the main window.
    List<MediaFile> GridTargets()
        => _gridSel.Count > 0
            ? _gridSel.OrderBy(f => _files.IndexOf(f)).ToList()
            : Current is { } f ? new() { f } : new();

    /// <summary>
    /// Creates a new interop helper on every read; the handle stays zero until the window's native
    /// source exists, so it is only useful once the window has been shown.
    /// </summary>
    private nint WindowHandle => new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Wrapper used by the async void click handlers: they await it, so no exception escapes to the
    /// dispatcher. The full exception goes to the debug log, and the user sees only the short
    /// `failure` text.
    /// </summary>
    private async Task RunMediaActionAsync(string failure, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Debug($"{failure}: {ex}");
            ShowToast(failure);
        }
    }

    /// <summary>
    /// Puts the file on the clipboard as a file drop, and for stills also as a decoded bitmap, so
    /// the same copy can be pasted into a folder or into an image editor.
    /// </summary>
    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't copy this file", async () =>
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { file.Path });
            if (!file.IsVideo)
            {
                data.SetImage(await LoadAsync(file.Path));
            }

            // `copy: true` asks the clipboard to keep the data after this process exits.
            System.Windows.Clipboard.SetDataObject(data, copy: true);
            ShowToast(file.IsVideo ? "File copied" : "Image copied");
        });
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e) => CopyPath();

    /// <summary>
    /// Hands the current file to the Windows share sheet. The `StorageFile` is kept in `_shareFile`
    /// because the sheet asks for the data later, through `OnShareRequested`.
    /// </summary>
    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't open Windows Share", async () =>
        {
            _shareFile = await StorageFile.GetFileFromPathAsync(file.Path);
            var manager = DataTransferManagerInterop.GetForWindow(WindowHandle);
            // Removing the handler before adding it keeps exactly one subscription, so repeated
            // shares don't fill the request more than once.
            manager.DataRequested -= OnShareRequested;
            manager.DataRequested += OnShareRequested;
            DataTransferManagerInterop.ShowShareUIForWindow(WindowHandle);
        });
    }

    /// <summary>
    /// Called by the share sheet when it needs content; if no file was stored, the request fails
    /// with a message instead of sharing nothing.
    /// </summary>
    private void OnShareRequested(DataTransferManager sender, DataRequestedEventArgs args)
    {
        if (_shareFile is not { } file)
        {
            args.Request.FailWithDisplayText("No file is available to share.");
            return;
        }

        args.Request.Data.Properties.Title = file.Name;
        args.Request.Data.SetStorageItems(new[] { file }, readOnly: true);
    }

    private async void Print_Click(object sender, RoutedEventArgs e) => await PrintAsync();

    /// <summary>
    /// Prints stills only. The bitmap is loaded before the print dialog opens, so a load failure is
    /// reported without asking the user to pick a printer first.
    /// </summary>
    private async Task PrintAsync()
    {
        if (Current is not { IsVideo: false } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't print this image", async () =>
        {
            var bitmap = await LoadAsync(file.Path);
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var ticket = dialog.PrintTicket;
            // The capabilities' imageable area covers the page minus the printer's margins; when
            // the driver reports none, the dialog's printable size at origin 0,0 is used instead.
            var area = dialog.PrintQueue.GetPrintCapabilities(ticket).PageImageableArea;
            double width = area?.ExtentWidth ?? dialog.PrintableAreaWidth;
            double height = area?.ExtentHeight ?? dialog.PrintableAreaHeight;
            var printable = new Rect(area?.OriginWidth ?? 0, area?.OriginHeight ?? 0, width, height);

            dialog.PrintVisual(DrawPrintPage(bitmap, printable), file.Name);
        });
    }

    /// <summary>
    /// Scales the bitmap to fit inside `printable` while keeping its aspect ratio, then centres it.
    /// Example: a 4000×3000 image on an area of 768×1056 at (24,24) gives scale min(0.192, 0.352) =
    /// 0.192, so 768×576 placed at left 24, top 24 + (1056 − 576) / 2 = 264. Images smaller than
    /// the area get a scale above 1 and are enlarged.
    /// </summary>
    private static DrawingVisual DrawPrintPage(BitmapSource bitmap, Rect printable)
    {
        double scale = Math.Min(printable.Width / bitmap.PixelWidth, printable.Height / bitmap.PixelHeight);
        double width = bitmap.PixelWidth * scale;
        double height = bitmap.PixelHeight * scale;
        double left = printable.X + (printable.Width - width) / 2;
        double top = printable.Y + (printable.Height - height) / 2;

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(bitmap, new Rect(left, top, width, height));
        }

        return visual;
    }

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();

    /// <summary>
    /// Saves a byte-for-byte copy under a name the user chooses, suggesting "name - Copy.ext" in
    /// the file's own folder. The file is not re-encoded.
    /// </summary>
    private async Task SaveAsAsync()
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't save a copy", async () =>
        {
            string extension = Path.GetExtension(file.Path);
            var dialog = new SaveFileDialog
            {
                InitialDirectory = Path.GetDirectoryName(file.Path),
                FileName = $"{Path.GetFileNameWithoutExtension(file.Name)} - Copy{extension}",
                DefaultExt = extension,
                Filter = extension.Length > 0 ? $"Original format (*{extension})|*{extension}" : "All files|*.*",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // `overwrite: true` is used because the save dialog has already asked whether to
            // replace an existing file. The copy runs on the thread pool so a large file doesn't
            // block the UI thread.
            await Task.Run(() => File.Copy(file.Path, dialog.FileName, overwrite: true));
            ShowToast("Copy saved");
        });
    }

    /// <summary>
    /// The menu item's `Tag` names the target format and must parse as an `ExportFormat` value. Any
    /// value that isn't Jpeg, Png or Tiff falls to the bitmap extension and filter below.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { IsVideo: false } file
            || sender is not MenuItem { Tag: string tag }
            || !Enum.TryParse(tag, out ExportFormat format))
        {
            return;
        }

        await RunMediaActionAsync("Couldn't export this image", async () =>
        {
            var (extension, filter) = format switch
            {
                ExportFormat.Jpeg => (".jpg", "JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg"),
                ExportFormat.Png => (".png", "PNG image (*.png)|*.png"),
                ExportFormat.Tiff => (".tif", "TIFF image (*.tif;*.tiff)|*.tif;*.tiff"),
                _ => (".bmp", "Bitmap image (*.bmp)|*.bmp"),
            };
            var dialog = new SaveFileDialog
            {
                Title = $"Export as {tag.ToUpperInvariant()}",
                InitialDirectory = Path.GetDirectoryName(file.Path),
                FileName = $"{Path.GetFileNameWithoutExtension(file.Name)} - Export{extension}",
                DefaultExt = extension,
                Filter = filter,
            };
            // Checks the extension while the dialog is still open: setting `args.Cancel` keeps it
            // open, so the user can correct the name. Example: exporting as Jpeg to "photo.png"
            // gives ".png", which is rejected, while "photo.JPEG" lowers to ".jpeg" and passes.
            dialog.FileOk += (_, args) =>
            {
                string chosen = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (chosen == extension || (format == ExportFormat.Jpeg && chosen == ".jpeg") ||
                    (format == ExportFormat.Tiff && chosen == ".tiff"))
                {
                    return;
                }

                args.Cancel = true;
                MessageBox.Show(this, $"Use the {extension} extension for this export.", dialog.Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var bitmap = await LoadAsync(file.Path);
            // A stored quality of 0 becomes 1 and 150 becomes 100, which keeps it in the range the
            // JPEG encoder takes. Only the JPEG encoder reads this value.
            int quality = Math.Clamp(_settings.JpegQuality, 1, 100);
            await Task.Run(() => SaveEncodedImage(bitmap, dialog.FileName, format, quality));
            ShowToast($"Exported {Path.GetFileName(dialog.FileName)}");
        });
    }

    private async void Explorer_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't open File Explorer", () =>
        {
            // `/select,` opens the folder with the file highlighted. The returned process object
            // is only disposed to release its handle; Explorer keeps running.
            Process.Start("explorer.exe", $"/select,\"{file.Path}\"")?.Dispose();
            return Task.CompletedTask;
        });
    }

    private async void Gallery_Click(object sender, RoutedEventArgs e)
    {
        await RunMediaActionAsync("Couldn't open Photos Gallery", () =>
        {
            // Opens the `ms-photos:` URI through the shell, which needs `UseShellExecute` to
            // resolve a protocol rather than an executable.
            Process.Start(new ProcessStartInfo("ms-photos:") { UseShellExecute = true })?.Dispose();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Asks Windows to open the file with the app whose package family name is `ClipchampPackage`.
    /// A false return from the launcher is reported as the app not being installed; exceptions go
    /// through the usual failure toast.
    /// </summary>
    private async void Clipchamp_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't open this file in Clipchamp", async () =>
        {
            var storageFile = await StorageFile.GetFileFromPathAsync(file.Path);
            var options = new LauncherOptions
            {
                TargetApplicationPackageFamilyName = ClipchampPackage,
            };
            bool launched = await Launcher.LaunchFileAsync(storageFile, options);
            if (!launched)
            {
                ShowToast("Clipchamp isn't installed");
            }
        });
    }

    private async void ChooseApp_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't open the Windows app picker", async () =>
        {
            var storageFile = await StorageFile.GetFileFromPathAsync(file.Path);
            var options = new LauncherOptions { DisplayApplicationPicker = true };
            // WinRT pickers need an owner window in a desktop app; this ties the "open with"
            // picker to this window's handle.
            WinRT.Interop.InitializeWithWindow.Initialize(options, WindowHandle);
            await Launcher.LaunchFileAsync(storageFile, options);
        });
    }

    /// <summary>
    /// Which system setting a launch was made for, stored with the paths below after a successful
    /// launch in `SetAsAsync`.
    /// </summary>
    private enum PendingSetting
    {
        LockScreen,
        Wallpaper,
    }

    private static readonly Uri DesktopBackgroundUri = new("ms-settings:personalization-background");
    /// <summary>
    /// These three fields are set together, only after the launcher reports success.
    /// </summary>
    private PendingSetting? _pendingSetting;
    private string? _pendingPath;
    /// <summary>
    /// The path of the lock screen's original image at the moment of the launch, or null when
    /// Windows reports none.
    /// </summary>
    private string? _pendingDefaultPath;

    private void LockScreen_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { IsVideo: false } file)
        {
            Wallpaper(file, lockScreen: true);
        }
    }

    private async void Background_Click(object sender, RoutedEventArgs e) => await SetAsAsync(false);

    /// <summary>
    /// With `lockScreen` false this goes straight to `SetWallpaperAsync`, so the rest of the method
    /// only runs for the lock screen path. That path opens the file through the launcher and then
    /// asks the user, by toast, to choose the lock screen option there.
    /// </summary>
    private async Task SetAsAsync(bool lockScreen)
    {
        if (!lockScreen)
        {
            await SetWallpaperAsync();
            return;
        }

        if (Current is not { IsVideo: false } file)
        {
            return;
        }

        string target = lockScreen ? "lock screen" : "desktop background";
        await RunMediaActionAsync($"Couldn't set the {target}", async () =>
        {
            var storageFile = await StorageFile.GetFileFromPathAsync(file.Path);
            var defaults = LockScreen.OriginalImageFile;
            var options = new LauncherOptions
            {
                DesiredRemainingView = lockScreen
                    ? Windows.UI.ViewManagement.ViewSizePreference.UseMore
                    : Windows.UI.ViewManagement.ViewSizePreference.UseHalf,
            };
            bool launched = lockScreen
                ? await Launcher.LaunchFileAsync(storageFile, options)
                : await Launcher.LaunchUriAsync(DesktopBackgroundUri);
            if (!launched)
            {
                ShowToast($"Windows couldn't open the {target} settings");
                return;
            }

            _pendingSetting = lockScreen ? PendingSetting.LockScreen : PendingSetting.Wallpaper;
            _pendingPath = file.Path;
            _pendingDefaultPath = defaults?.LocalPath;

            ShowToast($"Choose Set for lock screen to use {file.Name}");
        });
    }

    /// Point the desktop at a still of whatever's showing. Windows only accepts
    /// images as a background, so for a video its current frame is what gets
    /// applied - set another frame by moving to it and choosing this again.
    private async Task SetWallpaperAsync()
    {
        if (Current is not { } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't set the desktop background", async () =>
        {
            // For a video the still comes from the player's current frame. It is null when there
            // is no player or no frame yet, and the method stops there with a toast.
            var picture = file.IsVideo ? _vlc?.CurrentFrame() : await LoadAsync(file.Path);
            if (picture is null)
            {
                ShowToast("Nothing to set yet");
                return;
            }

            // The wallpaper is picked up if Lumen's copy changes on disk, so the
            // image becomes its own file rather than lending its name in place.
            string dir = Path.Combine(Settings.Folder, "Wallpaper");
            Directory.CreateDirectory(dir);
            // The timestamp goes down to milliseconds, so each run gets a new name. This matters
            // because `WriteImage` opens with `CreateNew` and throws if the file already exists.
            string path = Path.Combine(dir, $"wallpaper-{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg");
            await Task.Run(() => WriteImage(picture, path, ExportFormat.Jpeg, 95));

            // Fill the screen instead of leaving the default fit-with-borders look.
            using (var wallpaperKey = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Control Panel\Desktop", writable: true))
            {
                // Both values are written before the wallpaper call below, so they take effect
                // when the image is applied. A missing key is skipped because of the
                // null-conditional call.
                wallpaperKey?.SetValue("WallpaperStyle", "10");
                wallpaperKey?.SetValue("TileWallpaper", "0");
            }

            // Stale copies are only removed after Windows accepts the new image, so a failed set
            // leaves the previous wallpaper file in place.
            bool set = await Task.Run(() => Native.SetDesktopWallpaper(path));
            if (!set)
            {
                ShowToast("Windows couldn't set the desktop background");
                return;
            }

            // Keep only the new one.
            foreach (string stale in Directory.GetFiles(dir, "wallpaper-*.jpg").Where(p =>
                !p.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                // Locked or protected files are skipped so one stale file can't turn a successful
                // set into a failure toast.
                try { File.Delete(stale); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            ShowToast(file.IsVideo ? "Frame set as desktop background" : "Set as desktop background");
        });
    }

    /// <summary>
    /// Resizes a still to the pixel size chosen in `ResizeWindow` and saves it as a new file. The
    /// original is left untouched.
    /// </summary>
    private async void Resize_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { IsVideo: false } file)
        {
            return;
        }

        await RunMediaActionAsync("Couldn't resize this image", async () =>
        {
            var bitmap = await LoadAsync(file.Path);
            var sizer = new ResizeWindow(bitmap.PixelWidth, bitmap.PixelHeight) { Owner = this };
            if (sizer.ShowDialog() != true)
            {
                return;
            }

            var save = new SaveFileDialog
            {
                InitialDirectory = Path.GetDirectoryName(file.Path),
                FileName = $"{Path.GetFileNameWithoutExtension(file.Name)} - Resized",
                Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
                DefaultExt = ".png",
            };
            if (save.ShowDialog(this) != true)
            {
                return;
            }

            int width = sizer.PixelWidth, height = sizer.PixelHeight;
            int quality = Math.Clamp(_settings.JpegQuality, 1, 100);
            await Task.Run(() => SaveResizedImage(bitmap, width, height, save.FileName, quality));
            ShowToast("Resized image saved");
        });
    }

    /// <summary>
    /// Draws the bitmap stretched into a width×height rectangle and renders it at 96 DPI, where one
    /// device-independent unit equals one pixel, so the output has exactly the requested pixel
    /// size. The format follows the chosen extension: ".jpg" or ".jpeg" gives JPEG, anything else
    /// PNG.
    /// </summary>
    private static void SaveResizedImage(BitmapSource bitmap, int width, int height, string path, int quality)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(bitmap, new Rect(0, 0, width, height));
        }

        var target = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        string extension = Path.GetExtension(path).ToLowerInvariant();
        var format = extension is ".jpg" or ".jpeg" ? ExportFormat.Jpeg : ExportFormat.Png;
        SaveEncodedImage(target, path, format, quality);
    }

    /// <summary>
    /// Encodes to a dot-prefixed temporary file in the same folder, then moves it over the target.
    /// An existing file is only replaced once encoding has fully succeeded, and the same-folder
    /// move is a rename on the same volume.
    /// </summary>
    private static void SaveEncodedImage(BitmapSource bitmap, string path, ExportFormat format, int quality)
    {
        string directory = Path.GetDirectoryName(path)!;
        string temporaryPath = Path.Combine(directory, $".lumen-{Guid.NewGuid():N}{Path.GetExtension(path)}");
        try
        {
            WriteImage(bitmap, temporaryPath, format, quality);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, and `File.Delete` does
            // nothing for a missing file; after a failure this removes the partly written
            // temporary file.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Any format without its own case is written as PNG. `CreateNew` makes the write fail rather
    /// than truncate an existing file.
    /// </summary>
    private static void WriteImage(BitmapSource bitmap, string path, ExportFormat format, int quality)
    {
        BitmapEncoder encoder = format switch
        {
            ExportFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = quality },
            ExportFormat.Tiff => new TiffBitmapEncoder(),
            ExportFormat.Bmp => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder(),
        };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        encoder.Save(stream);
    }

    private void Filmstrip_Click(object sender, RoutedEventArgs e) => ToggleFilmstrip();

    /// <summary>
    /// Does nothing with an empty folder. When the strip is hidden, focus moves to `Root` so
    /// keyboard input doesn't stay on a collapsed control.
    /// </summary>
    private void ToggleFilmstrip()
    {
        if (_files.Count == 0)
        {
            return;
        }

        _settings.ShowFilmstrip = !_settings.ShowFilmstrip;
        SyncFilmstrip();
        if (!_settings.ShowFilmstrip)
        {
            Root.Focus();
        }
    }

    /// The filmstrip toggle says its state plainly in its tooltip and name.
    /// The colour is the state's tint, not a tick: the button already is the
    /// toggle, so a "checked" mark on top of it would read as a rendering bug.
    private void SyncFilmstrip()
    {
        // The strip only shows when the setting is on, there are files, and neither the grid nor
        // the duplicates view is open, so closing those views and calling this brings it back.
        bool shown = _settings.ShowFilmstrip && _files.Count > 0 && !GridOpen && !DupesOpen;
        Filmstrip.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        string label = shown ? "Hide filmstrip" : "Show filmstrip";
        FilmstripButton.ToolTip = label + " (F)";
        AutomationProperties.SetName(FilmstripButton, label);
        FilmstripButton.Foreground = Res(shown ? "Accent" : "Text");

        // ItemsControl doesn't virtualise, so every frame the strip was visible
        // kept a decoded 120px thumbnail for every file in the folder - the bulk
        // of why RAM climbed the longer it was left open. Hidden, it holds
        // nothing; the grid keeps its images, so this costs nothing.
        if (!shown)
        {
            Filmstrip.ItemsSource = null;
            return;
        }

        // This flag makes `Filmstrip_SelectionChanged` ignore the selection changes made here, so
        // syncing to `_index` doesn't trigger a second navigation.
        _syncingFilmstrip = true;
        try
        {
            // Setting `ItemsSource` again only when it differs avoids rebuilding every thumbnail
            // each time the current photo changes.
            if (!ReferenceEquals(Filmstrip.ItemsSource, _files))
            {
                Filmstrip.ItemsSource = _files;
            }
            Filmstrip.SelectedIndex = _index;
            if (Current is { } current)
            {
                Filmstrip.ScrollIntoView(current);
            }
        }
        finally
        {
            _syncingFilmstrip = false;
        }
    }

    /// <summary>
    /// Responds to user selection in the strip. A multi-selection, or re-selecting the photo
    /// already shown, only refreshes the selection info; a different single file becomes `_index`
    /// and is displayed.
    /// </summary>
    private async void Filmstrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingFilmstrip)
        {
            return;
        }

        if (Filmstrip.SelectedItems.Count > 1)
        {
            UpdateSelectionInfo();
            return;
        }

        if (Filmstrip.SelectedItem is not MediaFile file)
        {
            return;
        }

        int index = _files.IndexOf(file);
        // An index of −1 means the file is no longer in `_files`; in that case the view is left
        // where it is.
        if (index < 0 || index == _index)
        {
            UpdateSelectionInfo();
            return;
        }

        _index = index;
        await ShowCurrentAsync();
    }

    /// Files sit in one row: let the wheel move along it instead of down the page.
    private void Filmstrip_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Relies on the strip's template having a scroll viewer named PART_ScrollViewer; without
        // it the wheel keeps its default behaviour.
        if (Filmstrip.Template.FindName("PART_ScrollViewer", Filmstrip) is not ScrollViewer scroll)
        {
            return;
        }

        // A negative delta is the wheel rolled toward the user, taken here as forward along the
        // row.
        if (e.Delta < 0)
        {
            scroll.LineRight();
        }
        else
        {
            scroll.LineLeft();
        }

        // Marking the event handled stops an outer scroll viewer from also scrolling vertically.
        e.Handled = true;
    }

    private void Slideshow_Click(object sender, RoutedEventArgs e) => ToggleSlideshow();

    /// <summary>
    /// Acts as a toggle: a running slideshow stops. Starting needs at least two files, since one
    /// file has nothing to advance to.
    /// </summary>
    private void ToggleSlideshow()
    {
        if (_slideshowTimer.IsEnabled)
        {
            StopSlideshow();
            return;
        }

        if (_files.Count < 2)
        {
            return;
        }

        // Remember how it started so stopping puts the window back how it was.
        _slideshowEnteredFullscreen = !_fullscreen;
        if (_slideshowEnteredFullscreen)
        {
            ToggleFullscreen();
        }

        _slideshowTimer.Start();
    }

    private void StopSlideshow()
    {
        _slideshowTimer.Stop();
        // Also checks `_fullscreen`, because the user may have left fullscreen during the show and
        // toggling again would re-enter it.
        if (_slideshowEnteredFullscreen && _fullscreen)
        {
            ToggleFullscreen();
        }

        _slideshowEnteredFullscreen = false;
    }

    /// <summary>
    /// Moves to the next file, wrapping at the end: with 5 files, index 4 becomes (4 + 1) % 5 = 0.
    /// Falling below two files stops the show.
    /// </summary>
    private async void AdvanceSlideshow()
    {
        if (_files.Count < 2)
        {
            StopSlideshow();
            return;
        }

        // Skips a step while the previous one is still loading, a menu is open, or the window is
        // inactive; the show keeps running and a later call can advance it.
        if (_slideshowAdvancing || Menu.IsOpen || !IsActive)
        {
            return;
        }

        _slideshowAdvancing = true;
        try
        {
            // With `_index` at −1 this lands on 0, the first file.
            _index = (_index + 1) % _files.Count;
            await ShowCurrentAsync();
        }
        finally
        {
            _slideshowAdvancing = false;
        }
    }

    /// <summary>
    /// Refreshes item states each time the File menu opens, so they follow the current file:
    /// sharing, opening with and saving need any file, while export and print need a still.
    /// </summary>
    private void FileMenu_Opened(object sender, RoutedEventArgs e)
    {
        bool hasFile = Current is not null;
        FileShare.IsEnabled = FileOpenWith.IsEnabled = hasFile;
        FileSaveAs.IsEnabled = FileExplorer.IsEnabled = hasFile;
        bool canExport = Current is { IsVideo: false };
        FileExport.IsEnabled = FilePrint.IsEnabled = canExport;
    }

    private void EditMenu_Opened(object sender, RoutedEventArgs e)
    {
        bool hasFile = Current is not null;
        bool isImage = Current is { IsVideo: false };
        // Star ratings are keyed by the file's path; with no file the rating counts as 0, which
        // leaves every star item unchecked.
        int stars = hasFile ? _stars.Get(Current!.Path) : 0;
        EditUndo.IsEnabled = _undo.Count > 0;
        // The Undo item names the most recent entry, the last element of `_undo`.
        EditUndo.Header = _undo.Count > 0 ? $"_Undo {_undo[^1].Label}" : "_Undo";
        EditCopy.IsEnabled = EditCopyPath.IsEnabled = EditDelete.IsEnabled = hasFile;
        // With a multi-selection the header shows how many files `Targets()` will delete.
        EditDelete.Header = HasMultiSelection ? $"_Delete {Targets().Count} files" : "_Delete";
        EditSelectAll.IsEnabled = _files.Count > 1;
        EditRate.IsEnabled = EditBookmark.IsEnabled = EditMoveTo.IsEnabled = EditCopyTo.IsEnabled = hasFile;
        EditStarClear.IsEnabled = hasFile && stars > 0;
        EditStar1.IsChecked = stars == 1;
        EditStar2.IsChecked = stars == 2;
        EditStar3.IsChecked = stars == 3;
        EditStar4.IsChecked = stars == 4;
        EditStar5.IsChecked = stars == 5;
        FillMoveMenu(EditMoveTo, copy: false);
        FillMoveMenu(EditCopyTo, copy: true);
        EditRotateLeft.IsEnabled = EditRotateRight.IsEnabled = hasFile;
        EditEdit.IsEnabled = EditResize.IsEnabled = EditLockScreen.IsEnabled = isImage;
        EditBatch.IsEnabled = _files.Count > 0;
        // Duplicate finding and comparison both need at least two stills; videos are not counted.
        EditDupes.IsEnabled = _files.Count(f => !f.IsVideo) > 1;
        EditCompare.IsEnabled = _files.Count(f => !f.IsVideo) > 1;
        // A video can only become the background once it has opened, because `SetWallpaperAsync`
        // takes the player's current frame.
        EditBackground.IsEnabled = isImage || (Current?.IsVideo == true && _videoOpened);
    }

    private void ViewMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Example: at index 0 of 3 files, Previous is off and Next is on; at index 2 Next is off;
        // with index −1 both are off.
        ViewPrevious.IsEnabled = _index > 0;
        ViewNext.IsEnabled = _index >= 0 && _index < _files.Count - 1;
        ViewFit.IsEnabled = ViewFilmstrip.IsEnabled = Current is not null;
        ViewStarred.IsEnabled = _folder is not null;

        // The check follows the strip's real visibility, not the setting, because `SyncFilmstrip`
        // hides it while the grid or duplicates view is open even when the setting is on.
        ViewFilmstrip.IsChecked = Filmstrip.Visibility == Visibility.Visible;
        ViewDetails.IsChecked = _settings.ShowDetails;
        ViewStatusBar.IsChecked = _settings.ShowStatusBar;
        ViewStarred.IsChecked = _settings.StarredOnly;
        ViewFilter.IsChecked = FilterBar.Visibility == Visibility.Visible;
        ViewGrid.IsChecked = GridOpen;
        ViewGrid.IsEnabled = _files.Count > 0;
        ViewSubfolders.IsChecked = _settings.IncludeSubfolders;
        ViewSubfolders.IsEnabled = _folder is not null;
        ViewSortName.IsChecked = _settings.Sort == SortMode.Name;
        ViewSortDate.IsChecked = _settings.Sort == SortMode.DateNewest;
        ViewFullscreen.IsChecked = _fullscreen;

        FillThemeMenu();
    }

    /// The menu lists whatever palettes are loaded and marks the active one,
    /// rebuilt each time the menu opens.
    private void FillThemeMenu()
    {
        ViewTheme.Items.Clear();
        // A saved theme name that is no longer loaded falls back to the first palette, so exactly
        // one item is checked.
        string active = Palettes.Names.Contains(_settings.Theme) ? _settings.Theme : Palettes.All[0].Name;
        foreach (string name in Palettes.Names)
        {
            // The palette named "System" is shown to the user as "Match Windows".
            var item = new MenuItem { Header = name == "System" ? "Match Windows" : name, IsChecked = name == active };
            // Each handler captures its own `name`, because a foreach variable is new on every
            // iteration. A click saves the choice before applying it, so the theme is kept for the
            // next run.
            item.Click += (_, _) =>
            {
                _settings.Theme = name;
                _settings.Save();
                Palettes.Apply(name);
            };
            ViewTheme.Items.Add(item);
        }
    }
}
