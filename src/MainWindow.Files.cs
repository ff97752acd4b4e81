/*
 * Opens a folder or a file picked in a dialog, copies the current file's path, changes the sort
 * order, prepares the viewer's context menu, and saves and restores the window's size and
 * position. After sorting, the list is filtered again, passing in the path of the item that was
 * shown, and then the grid, filmstrip and info are refreshed. Placement is stored in the shared
 * _settings object.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Lumen;

/// <summary>
/// Folder picking, path copying, sorting, the viewer's context menu and window placement.
/// </summary>
public partial class MainWindow : Window
{
    private async void PickFolder()
    {
        var d = new OpenFolderDialog { InitialDirectory = _folder ?? "" };
        if (d.ShowDialog(this) == true) await OpenPathAsync(d.FolderName);
    }

    private async void PickFile()
    {
        // Each extension x becomes "*" + x, and they are joined with semicolons, which is the
        // pattern-list format the dialog filter expects after the pipe.
        var patterns = string.Join(";", MediaFile.ImageExtensions.Concat(MediaFile.VideoExtensions).Select(x => "*" + x));
        var d = new OpenFileDialog { InitialDirectory = _folder ?? "", Filter = "Photos and videos|" + patterns };
        if (d.ShowDialog(this) == true) await OpenPathAsync(d.FileName);
    }

    private void CopyPath()
    {
        if (Current == null) return;
        // Clipboard.SetText can throw when another process holds the clipboard. The error is
        // swallowed, and no toast is shown.
        try { Clipboard.SetText(Current.Path); ShowToast("Path copied"); } catch { }
    }

    // ---- sorting -----------------------------------------------------------
    private void SetSort(SortMode mode)
    {
        // Picking the active mode does nothing, so no re-sort and no toast.
        if (_settings.Sort == mode) return;
        _settings.Sort = mode;
        ApplySort();
        ShowToast(mode == SortMode.Name ? "Sorted by name" : "Sorted by date, newest first");
    }

    private void ApplySort()
    {
        // Captured before sorting, because the sort reorders _allFiles and the filter step is
        // given this path to keep.
        var keep = Current?.Path;
        MediaFile.SortList(_allFiles, _settings.Sort);
        ApplyFilter(keep);
        GridRefresh(); SyncFilmstrip(); UpdateInfo(); Prefetch();
    }

    // ---- context menu ------------------------------------------------------
    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        bool has = Current != null;
        // The rating is read only when an item exists, which is why the null-forgiving operator is
        // used here.
        int stars = has ? _stars.Get(Current!.Path) : 0;
        MenuCopy.IsEnabled = MenuShare.IsEnabled = MenuOpenWith.IsEnabled = has;
        MenuDelete.IsEnabled = has;
        MenuDelete.Header = HasMultiSelection ? $"Delete {Targets().Count} files" : "Delete";
        MenuMoveTo.IsEnabled = MenuCopyTo.IsEnabled = has;
        // Both submenus are rebuilt on every opening. The second argument is true for the copy
        // menu.
        FillMoveMenu(MenuMoveTo, false);
        FillMoveMenu(MenuCopyTo, true);
        MenuRate.IsEnabled = MenuBookmark.IsEnabled = has;
        MenuStarClear.IsEnabled = has && stars > 0;
        // At most one star item is checked: the one matching the rating. None is checked when the
        // rating is 0.
        MenuStar1.IsChecked = stars == 1; MenuStar2.IsChecked = stars == 2; MenuStar3.IsChecked = stars == 3;
        MenuStar4.IsChecked = stars == 4; MenuStar5.IsChecked = stars == 5;
    }

    private void Star1_Click(object sender, RoutedEventArgs e) => ToggleStar(1);
    private void Star2_Click(object sender, RoutedEventArgs e) => ToggleStar(2);
    private void Star3_Click(object sender, RoutedEventArgs e) => ToggleStar(3);
    private void Star4_Click(object sender, RoutedEventArgs e) => ToggleStar(4);
    private void Star5_Click(object sender, RoutedEventArgs e) => ToggleStar(5);
    private void StarClear_Click(object sender, RoutedEventArgs e) { if (Current != null) SetStars(Current, 0); }
    private async void Delete_Click(object sender, RoutedEventArgs e) => await DeleteTargetsAsync();

    // ---- window placement --------------------------------------------------
    private void RestorePlacement()
    {
        var s = _settings;
        Width = Math.Max(MinWidth, s.Width);
        Height = Math.Max(MinHeight, s.Height);
        // Only restore a remembered monitor spot if it's still on a connected screen.
        var vs = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                          SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // NaN means no position was saved. The probe point sits 40 right and 20 below the saved
        // corner, so Left = -2000 on a screen area starting at 0 tests -1960, which is outside,
        // and the window is centred.
        if (!double.IsNaN(s.Left) && !double.IsNaN(s.Top) && vs.Contains(new Point(s.Left + 40, s.Top + 20)))
        { WindowStartupLocation = WindowStartupLocation.Manual; Left = s.Left; Top = s.Top; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (s.Maximized) WindowState = WindowState.Maximized;
    }

    private void SavePlacement()
    {
        if (_fullscreen) ToggleFullscreen();
        // When the window is not in the normal state, RestoreBounds gives its normal-state
        // rectangle.
        var b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        // An empty rectangle leaves the previously saved bounds untouched.
        if (!b.IsEmpty) { _settings.Left = b.Left; _settings.Top = b.Top; _settings.Width = b.Width; _settings.Height = b.Height; }
        _settings.Maximized = WindowState == WindowState.Maximized;
        _settings.Save();
    }
}
