/*
 * Hands a media file to other Windows features: the Share UI, Clipchamp, the app picker, and the
 * lock screen or desktop wallpaper. Each action first resolves the path to a WinRT StorageFile. If
 * that throws an IO or access error, it shows a toast and stops. Wallpaper renders the image, or
 * the current video frame, to a temporary PNG, applies it and then deletes that file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Lumen;

public partial class MainWindow : Window
{
    private async void OpenWith(MediaFile file)
    {
        Windows.Storage.StorageFile storageFile;
        try { storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowToast("Couldn't open Windows Share"); return; }
        // The share manager is created and its DataRequested handler attached only on the first
        // share, so later shares reuse it without subscribing twice.
        if (_shareManager is null)
        {
            _shareManager = DataTransferManagerInterop.GetForWindow(WindowHandle);
            _shareManager.DataRequested += OnShareRequested;
        }
        // Kept in a field because ShowShareUIForWindow takes only the window handle, not the file.
        _shareFile = storageFile;
        DataTransferManagerInterop.ShowShareUIForWindow(WindowHandle);
    }

    private async void OpenInClipchamp(MediaFile file)
    {
        Windows.Storage.StorageFile storageFile;
        try { storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowToast("Couldn't open this file in Clipchamp"); return; }
        var options = new LauncherOptions
        {
            TargetApplicationPackageFamilyName = ClipchampPackage
        };
        // LaunchFileAsync returns false when the launch doesn't happen, and that case gets its own
        // toast.
        if (!await Launcher.LaunchFileAsync(storageFile, options))
            ShowToast("Clipchamp isn't available for this file");
    }

    private async void OpenWithPicker(MediaFile? file)
    {
        if (file is null) return;
        Windows.Storage.StorageFile storageFile;
        try { storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowToast("Couldn't open the Windows app picker"); return; }
        var options = new LauncherOptions { DisplayApplicationPicker = true };
        // Ties the launcher's picker to this window's handle.
        WinRT.Interop.InitializeWithWindow.Initialize(options, WindowHandle);
        await Launcher.LaunchFileAsync(storageFile, options);
    }

    /// <summary>Puts the image on the Windows lock screen or desktop wallpaper and confirms it</summary>
    private async void Wallpaper(MediaFile file, bool lockScreen)
    {
        var target = lockScreen ? "Lock screen" : "Desktop wallpaper";
        try
        {
            // Videos use the player's current frame, which is null when there is no player; images
            // are loaded from disk.
            var bitmap = file.IsVideo ? _vlc?.CurrentFrame() : await LoadAsync(file.Path);
            if (bitmap is null) { ShowToast("Nothing here we can set"); return; }
            var tempPath = Path.Combine(Path.GetTempPath(), $"Lumen-wp-{file.Path.GetHashCode()}.png");
            // Encoding runs on a worker thread, and the PNG is fully written before a StorageFile
            // is requested for it.
            await Task.Run(() => WriteImage(bitmap, tempPath, ExportFormat.Png, 92));
            var img = await Windows.Storage.StorageFile.GetFileFromPathAsync(tempPath);
            // The finally below deletes the temp PNG whether or not setting succeeds and ignores
            // delete failures; set errors still reach the outer catch.
            try
            {
                if (lockScreen)
                    await Windows.System.UserProfile.LockScreen.SetImageFileAsync(img);
                else
                    await Native.SetWallpaperAsync(WindowHandle, img);
                ShowToast($"{target} updated");
            }
            finally { try { File.Delete(tempPath); } catch { } }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or COMException or ArgumentException or InvalidOperationException)
        { ShowToast($"{target} could not be changed"); }
    }
}
