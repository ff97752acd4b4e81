/*
 * Menu and keyboard actions for the viewer window: enabling Playback menu items, toggling
 * settings, selecting files, and deleting, moving or copying them with undo. Delete, move and copy
 * all act on Targets(), which is the grid selection, a multi-selection in the filmstrip, or else
 * the current file. Each completed operation pushes an UndoStep onto _undo, and UndoAsync pops the
 * newest one and reverses it. Network deletions are not done at once: their paths wait in _held
 * until _heldTimer fires, the window closes or another network batch starts. Until then, a rescan
 * hides those files and Undo can release them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace Lumen;

public partial class MainWindow
{
    /// <summary>
    /// Runs each time the Playback menu opens, so every item's state reflects the moment of
    /// opening. Pause and seek items follow VideoBar. Frame, speed and frame-capture items also
    /// need the video to be opened. Volume items only need the current file to be a video.
    /// </summary>
    private void PlaybackMenu_Opened(object sender, RoutedEventArgs e)
    {
        var media = Current?.IsVideo == true && _videoOpened;
        PlaybackPause.IsEnabled = PlaybackBack.IsEnabled
            = PlaybackForward.IsEnabled = VideoBar.IsEnabled;
        PlaybackNextFrame.IsEnabled = PlaybackSpeed.IsEnabled
            = PlaybackSaveFrame.IsEnabled = PlaybackCopyFrame.IsEnabled = media;
        var hasVideo = Current?.IsVideo == true;
        PlaybackVolumeUp.IsEnabled = PlaybackVolumeDown.IsEnabled = hasVideo;
        PlaybackLoop.IsEnabled = PlaybackClip.IsEnabled = VideoReady;
        PlaybackLoop.IsChecked = _looping;
        PlaybackClip.IsChecked = ClipOpen;
        FillSpeedItems(PlaybackSpeed.Items);
        FillTrackMenus();
        PlaybackPause.Header = _videoPaused ? "_Resume video" : "_Pause video";
        PlaybackMute.IsChecked = _settings.Muted;
        PlaybackNext.IsChecked = _settings.PlayNextVideo;
        // The item stays enabled while the slideshow runs, even with one file, so it can still be
        // stopped.
        PlaybackSlideshow.IsEnabled = _files.Count > 1 || _slideshowTimer.IsEnabled;
        PlaybackSlideshow.Header = _slideshowTimer.IsEnabled
            ? "_Stop slideshow" : "_Start slideshow";
    }

    /// <summary>
    /// Click handlers that forward to the shared actions. Back and Forward jump by VideoJumpSeconds
    /// in opposite directions, and the rotate pair passes +1 or -1 quarter turn.
    /// </summary>
    private void OpenFile_Click(object sender, RoutedEventArgs e) => PickFile();
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => PickFolder();
    private void Bookmark_Click(object sender, RoutedEventArgs e) => SaveBookmark();
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void Previous_Click(object sender, RoutedEventArgs e) => Navigate(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Navigate(1);
    private void SortName_Click(object sender, RoutedEventArgs e) => SetSort(SortMode.Name);
    private void SortDate_Click(object sender, RoutedEventArgs e) => SetSort(SortMode.DateNewest);
    private void Details_Click(object sender, RoutedEventArgs e) => ToggleDetails();
    private void StarredOnly_Click(object sender, RoutedEventArgs e) => ToggleStarredOnly();
    private void Fit_Click(object sender, RoutedEventArgs e) => SetZoom(1);
    private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();
    private void Pause_Click(object sender, RoutedEventArgs e) => TogglePause();
    private void Back_Click(object sender, RoutedEventArgs e) => JumpVideo(-VideoJumpSeconds);
    private void Forward_Click(object sender, RoutedEventArgs e) => JumpVideo(VideoJumpSeconds);
    private void Mute_Click(object sender, RoutedEventArgs e) => ToggleMute();
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings();
    private async void RotateRight_Click(object sender, RoutedEventArgs e) => await RotateTargetsAsync(1);
    private async void RotateLeft_Click(object sender, RoutedEventArgs e) => await RotateTargetsAsync(-1);
    private void SelectAll_Click(object sender, RoutedEventArgs e) => SelectAll();

    /// <summary>
    /// Flips the stored flag, updates the bar and saves the settings at once.
    /// </summary>
    private void StatusBar_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowStatusBar = !_settings.ShowStatusBar;
        SyncStatusBar();
        _settings.Save();
    }

    /// <summary>
    /// The bar is shown only when the setting is on, the window isn't fullscreen and there is a
    /// file to describe.
    /// </summary>
    private void SyncStatusBar()
        => StatusBarFrame.Visibility = _settings.ShowStatusBar && !_fullscreen && Current != null
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Open the Settings dialog, apply the result, remember it.</summary>
    private void ShowSettings()
    {
        var dialog = new SettingsWindow(_settings) { Owner = this };
        // A cancelled or closed dialog leaves the settings untouched.
        if (dialog.ShowDialog() != true) return;
        ApplySettings(dialog);
    }

    private void ApplySettings(SettingsWindow dialog)
    {
        // The old details flag and sort are captured before ApplyTo overwrites them, so real
        // changes can be detected afterwards.
        bool detailsChanged = _settings.ShowDetails != dialog.ShowDetails;
        var oldSort = _settings.Sort;
        dialog.ApplyTo(_settings);
        ApplyViewingPreferences();
        // Re-sorts only when the sort actually changed, which avoids reordering the list on every
        // OK.
        if (_settings.Sort != oldSort) ApplySort();
        if (detailsChanged) SetDetailsVisible(_settings.ShowDetails);
        else if (_settings.ShowDetails && Current is { } cur) LoadDetailsAsync(cur);
        _settings.Save();
    }

    /// <summary>Settings that change how photos are drawn and how the
    /// slideshow times pass take effect right away.</summary>
    private void ApplyViewingPreferences()
    {
        // With EnlargeSmallImages on, both image layers may scale up. Otherwise they only shrink
        // to fit.
        ImageA.StretchDirection = ImageB.StretchDirection = _settings.EnlargeSmallImages
            ? StretchDirection.Both : StretchDirection.DownOnly;
        // Out-of-range values are clamped, so 0 gives a 1-second slide and 90 gives 60 seconds.
        _slideshowTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(_settings.SlideshowSeconds, 1, 60));
        SyncFilmstrip();
    }

    private void SetDetailsVisible(bool visible)
    {
        // Stores the flag without saving. Callers such as ApplySettings save afterwards.
        _settings.ShowDetails = visible;
        DetailsPanel.BeginAnimation(FrameworkElement.WidthProperty,
            Anim(visible ? DetailsWidth : 0, 240));
        if (visible && Current != null) LoadDetailsAsync(Current);
    }

    private void InitOrganize()
    {
        // The hold timer fires once, since it stops itself, and then commits the network
        // deletions.
        _heldTimer.Tick += (_, _) => { _heldTimer.Stop(); CommitHeldDeletes(); };
        // Commits on close, so held deletions are still carried out when the window shuts.
        Closing += (_, _) => CommitHeldDeletes();
        // Extended mode lets Ctrl and Shift clicks build the multi-selection that Targets() reads.
        Filmstrip.SelectionMode = SelectionMode.Extended;
    }

    /// <summary>UNC shares and mapped network drives.</summary>
    private static bool IsNetworkPath(string path)
    {
        // A leading double backslash marks a UNC path.
        if (path.StartsWith(@"\\")) return true;
        // Any exception, such as from a path without a root, counts as local.
        try { return new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network; }
        catch { return false; }
    }

    /// <summary>All selected files, in folder order.</summary>
    private List<MediaFile> Targets()
    {
        if (GridOpen) return GridTargets();
        if (Filmstrip.Visibility == Visibility.Visible && Filmstrip.SelectedItems.Count > 1)
            return Filmstrip.SelectedItems.Cast<MediaFile>().OrderBy(f => _files.IndexOf(f)).ToList();
        return Current == null ? [] : [Current];
    }

    /// <summary>
    /// Uses the same rule as Targets(), so it is true exactly when Targets() would return several
    /// files.
    /// </summary>
    private bool HasMultiSelection => GridOpen
        ? _gridSel.Count > 1
        : Filmstrip.Visibility == Visibility.Visible && Filmstrip.SelectedItems.Count > 1;

    private void SelectAll()
    {
        if (_files.Count == 0) return;
        if (GridOpen)
        {
            // The grid keeps its own selection set, so only a repaint is needed.
            foreach (var f in _files) _gridSel.Add(f);
            GridRepaint();
            return;
        }
        // Selecting all in the filmstrip needs it visible, so it is turned on first.
        if (!_settings.ShowFilmstrip)
        {
            _settings.ShowFilmstrip = true;
            SyncFilmstrip();
        }
        _syncingFilmstrip = true;                      // ignore SelectionChanged while we set many items at once
        try { Filmstrip.SelectAll(); } finally { _syncingFilmstrip = false; }
        UpdateSelectionInfo();
    }

    private void ClearSelection()
    {
        if (GridOpen)
        {
            _gridSel.Clear();
            // ClearSelection leaves the grid with the current file selected, never empty.
            if (Current != null) _gridSel.Add(Current); // one cell stays as the target
            GridRepaint();
            return;
        }
        _syncingFilmstrip = true;
        try
        {
            Filmstrip.SelectedItems.Clear();
            // Re-selecting _index leaves exactly the displayed file selected.
            Filmstrip.SelectedIndex = _index;           // selection follows the displayed frame
        }
        finally { _syncingFilmstrip = false; }
        UpdateSelectionInfo();
    }

    private void UpdateSelectionInfo()
    {
        if (GridOpen) { GridRepaint(); return; }        // highlight only, no title/layout churn
        UpdateInfo();
        // Replaces the counter text that UpdateInfo just wrote with the selection size.
        if (HasMultiSelection) CounterText.Text = $"{Filmstrip.SelectedItems.Count} selected";
    }

    private Task DeleteTargetsAsync() => DeleteFilesAsync(Targets(), true);

    /// <summary>
    /// Send these files to the Recycle Bin. Local files are recycled at once.
    /// Network files are only held back here: nothing happens on the server
    /// until the hold time runs out, and Undo just releases them.
    /// </summary>
    private async Task DeleteFilesAsync(List<MediaFile> files, bool refresh = true)
    {
        if (files.Count == 0) return;

        // A video can't be deleted while it's playing; release the file first.
        if (files.Any(f => f.Path.Equals(_videoPath, StringComparison.OrdinalIgnoreCase)))
        {
            await StopVideoAsync();
            // Waits briefly after stopping playback before the file is recycled.
            await Task.Delay(100);
        }
        // Each target is dropped from the cache before deletion.
        foreach (var f in files) _cache.Remove(f.Path);

        // Splits the batch by location. Local files go to the Recycle Bin now, and network files
        // are held.
        var local = files.Where(f => !IsNetworkPath(f.Path)).ToList();
        var network = files.Where(f => IsNetworkPath(f.Path)).ToList();
        var gone = new List<MediaFile>();

        if (local.Count > 0)
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            var (code, cancelled) = await Task.Run(() => Native.Recycle(hwnd, local.Select(f => f.Path)));

            // Files still on disk without a cancel: wait a moment and try once
            // more, then take the answer from whatever is really on disk.
            if (local.Any(f => File.Exists(f.Path)) && !cancelled)
            {
                await Task.Delay(500);
                (code, cancelled) = await Task.Run(() => Native.Recycle(hwnd,
                    local.Where(f => File.Exists(f.Path)).Select(f => f.Path)));
            }

            var recycled = local.Where(f => !File.Exists(f.Path)).ToList();
            // Only files that really disappeared become undoable.
            if (recycled.Count > 0) PushUndo(new RecycledStep(recycled.Select(f => f.Path).ToList()));

            gone.AddRange(recycled);
            // A partial result is reported. For example, 3 local files with 1 left behind and no
            // cancel give "Couldn't delete 1 file(s)" with the hex code.
            if (recycled.Count < local.Count)
                ShowToast(cancelled ? "Delete cancelled"
                    : $"Couldn't delete {local.Count - recycled.Count} file(s) (code 0x{code:X})");
        }

        if (network.Count > 0)
        {
            // Finish any previous network batch first.
            CommitHeldDeletes();
            foreach (var f in network) _held.Add(f.Path);
            PushUndo(new HeldDeleteStep(network.Select(f => f.Path).ToList()));
            _heldTimer.Stop();
            // Restarting the timer gives this batch the full hold time.
            _heldTimer.Start();                         // the real deletion happens when this fires
            // Held files count as gone, so they leave the lists at once.
            gone.AddRange(network);
        }

        if (gone.Count == 0)
        {
            // Nothing was removed. If the current file is a video, it is shown again, since it may
            // have been stopped above.
            if (refresh && Current?.IsVideo == true) await ShowCurrentAsync();
            return;
        }

        RemoveFromLists(gone);
        var message = gone.Count == 1 ? "Deleted" : $"Deleted {gone.Count} files";
        // The toast mentions the undo window whenever this batch included network files.
        ShowUndoToast(network.Count > 0
            ? $"{message} (undo within {(int)NetworkDeleteDelay.TotalSeconds} s on network drives)"
            : message);
        if (refresh) await ShowCurrentAsync();
    }

    /// <summary>
    /// Put this batch's network deletions into effect. Called by the hold
    /// timer, before another network batch starts and on close, so a
    /// deletion is never left behind.
    /// </summary>
    private void CommitHeldDeletes()
    {
        // Stopping the timer first means a call from close or a new batch doesn't fire a second
        // commit later.
        _heldTimer.Stop();
        if (_held.Count == 0) return;
        // The paths are copied and _held is cleared before deleting, so a later call finds nothing
        // to repeat.
        var batch = _held.ToList();
        _held.Clear();
        _undo.RemoveAll(s => s is HeldDeleteStep);     // the hold has ended; no longer undoable
        // Deletion here skips the Recycle Bin. Files still present afterwards are logged with the
        // returned code.
        int code = Native.DeletePermanently(new WindowInteropHelper(this).Handle, batch).code;
        if (batch.Any(File.Exists)) Debug($"held delete left files behind (0x{code:X})");
    }

    /// <summary>Drop files from both lists without re-scanning; keep showing the file after them.</summary>
    private void RemoveFromLists(IEnumerable<MediaFile> files)
    {
        // A set gives constant-time membership checks while both lists are filtered.
        var set = new HashSet<MediaFile>(files);
        var current = Current;
        int oldIndex = _index;
        _allFiles = _allFiles.Where(f => !set.Contains(f)).ToList();
        _files = _files.Where(f => !set.Contains(f)).ToList();
        // Stars of removed paths are reset, so a later file at the same path doesn't inherit them.
        foreach (var f in set) if (_stars.Get(f.Path) > 0) _stars.Set(f.Path, 0);  // don't leave a stale star behind
        // Keep showing the same file when it's still listed, else the one that took its place.
        if (current != null && !set.Contains(current)) _index = _files.IndexOf(current);
        else _index = Math.Min(oldIndex, _files.Count - 1);
        // An empty list leaves -1, meaning no current file.
        if (_files.Count == 0) _index = -1;
    }

    // ---------------------------------------------------------- move / copy

    private List<string> MoveTargets => _settings.MoveTargets
        .Where(Directory.Exists).Take(MaxTargets).ToList();

    /// <summary>Ctrl+1..Ctrl+9 or Ctrl+Shift+1..Ctrl+Shift+9.</summary>
    private async Task MoveOrCopyToTargetAsync(int number, bool copy)
    {
        var targets = MoveTargets;
        // number is 1-based, so Ctrl+1 maps to targets[0]. A number with no matching target only
        // shows a hint.
        if (number < 1 || number > targets.Count)
        {
            ShowToast($"No folder {number} yet. Use {(copy ? "Copy to" : "Move to")} > Choose folder first");
            return;
        }
        await MoveOrCopyAsync(targets[number - 1], copy);
    }

    private async Task ChooseFolderAndMoveAsync(bool copy)
    {
        var dlg = new OpenFolderDialog
        {
            Title = copy ? "Copy to folder" : "Move to folder",
            InitialDirectory = MoveTargets.FirstOrDefault() ?? _folder ?? ""
        };
        if (dlg.ShowDialog(this) != true) return;

        // The folder is remembered before the move, so it gets a shortcut even if the move fails.
        RememberTarget(dlg.FolderName);
        await MoveOrCopyAsync(dlg.FolderName, copy);
    }

    private void RememberTarget(string folder)
    {
        // The folder is removed case-insensitively, then added at the end, and the oldest entries
        // at the front are dropped beyond MaxTargets.
        var list = _settings.MoveTargets
            .Where(t => !t.Equals(folder, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Add(folder);                               // newest last
        while (list.Count > MaxTargets) list.RemoveAt(0);
        _settings.MoveTargets = list;
        _settings.Save();
    }

    private async Task MoveOrCopyAsync(string folder, bool copy)
    {
        var files = Targets();
        if (files.Count == 0) return;

        // Only a move needs the playing video released. Copying just reads the file.
        if (!copy && files.Any(f => f.Path.Equals(_videoPath, StringComparison.OrdinalIgnoreCase)))
            await StopVideoAsync();

        ShowToast((copy ? "Copying" : "Moving") + " " + (files.Count == 1 ? files[0].Name : $"{files.Count} files") + "…");

        var done = new List<(MediaFile file, string newPath)>();
        string? error = null;
        await Task.Run(() =>
        {
            foreach (var f in files)
            {
                try
                {
                    // Files already in the destination folder are skipped, and count neither as
                    // done nor as errors.
                    if (Path.GetDirectoryName(f.Path)!.Equals(folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        continue;
                    var dest = UniquePath(Path.Combine(folder, f.Name));
                    // Each file is tried on its own. A failure records its message and the loop
                    // continues.
                    if (copy) File.Copy(f.Path, dest); else File.Move(f.Path, dest);
                    done.Add((f, dest));
                }
                catch (Exception ex) { error = ex.Message; }
            }
        });

        if (done.Count > 0)
        {
            // A copy is undone by deleting the new paths, and a move by moving each file back to
            // its old path.
            if (copy) PushUndo(new CopiedStep(done.Select(d => d.newPath).ToList()));
            else
            {
                PushUndo(new MovedStep(done.Select(d => (d.file.Path, d.newPath)).ToList()));
                // Carry stars to the new location.
                foreach (var (file, newPath) in done)
                {
                    int stars = _stars.Get(file.Path);
                    if (stars > 0) _stars.Set(newPath, stars);
                }
                bool intoCurrentTree = _settings.IncludeSubfolders && _folder != null
                    && (folder.TrimEnd('\\') + '\\').StartsWith(_folder.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);
                if (!intoCurrentTree) RemoveFromLists(done.Select(d => d.file));
            }
        }

        var destName = Path.GetFileName(folder.TrimEnd('\\'));
        if (error != null)
            ShowToast($"{done.Count} of {files.Count} {(copy ? "copied" : "moved")}: {error}");
        else ShowUndoToast((copy ? "Copied" : "Moved") + " to " + destName);

        // After a copy the originals remain, so only the selection is reset. After a move, the
        // shown file is refreshed.
        if (copy) ClearSelection(); else await ShowCurrentAsync();
    }

    /// <summary>Name (2).jpg, Name (3).jpg, … until the name is free.</summary>
    private static string UniquePath(string path)
    {
        // Example: if photo.jpg and photo (2).jpg exist, the result is photo (3).jpg.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{name} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>(Re)fill a Move-to / Copy-to menu with its targets.</summary>
    private void FillMoveMenu(MenuItem menu, bool copy)
    {
        menu.Items.Clear();
        var targets = MoveTargets;
        for (int i = 0; i < targets.Count; i++)
        {
            // n is a fresh variable each pass, so every handler captures its own number rather
            // than the final loop value.
            int n = i + 1;
            var item = new MenuItem
            {
                Header = Path.GetFileName(targets[i].TrimEnd('\\')) is { Length: > 0 } label
                    ? label : targets[i],
                ToolTip = targets[i],
                InputGestureText = copy ? $"Ctrl+Shift+{n}" : $"Ctrl+{n}"
            };
            item.Click += async (_, _) => await MoveOrCopyToTargetAsync(n, copy);
            menu.Items.Add(item);
        }
        if (targets.Count > 0) menu.Items.Add(new Separator());
        var choose = new MenuItem { Header = "Choose folder…" };
        choose.Click += async (_, _) => await ChooseFolderAndMoveAsync(copy);
        menu.Items.Add(choose);

        if (targets.Count > 0)
        {
            var clear = new MenuItem { Header = "Forget these folders" };
            clear.Click += (_, _) =>
            {
                // Clears the saved list. The menu is only rebuilt the next time it is filled.
                _settings.MoveTargets = [];
                _settings.Save();
                ShowToast("Folder list cleared");
            };
            menu.Items.Add(clear);
        }
    }

    // ---------------------------------------------------------------- undo

    private void PushUndo(UndoStep step)
    {
        _undo.Add(step);
        // The history is capped at MaxUndo, dropping the oldest step.
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
    }

    private async Task UndoAsync()
    {
        if (_undo.Count == 0) { ShowToast("Nothing to undo"); return; }
        // Steps are popped newest first, and the step is removed before it is reversed.
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);

        string? show = null;
        int failed = 0;

        if (step is HeldDeleteStep held)
        {
            // The files never really left the server. Release them and we're done.
            foreach (var p in held.Paths) _held.Remove(p);
            // With nothing left held, the timer is stopped so it doesn't fire with an empty batch.
            if (_held.Count == 0) _heldTimer.Stop();
            show = held.Paths[0];
        }
        else if (step is RecycledStep rec)
        {
            // Paths the bin can't restore are counted as failed.
            await Task.Run(() => { foreach (var p in rec.Paths) if (!RecycleBin.Restore(p)) failed++; });
            show = rec.Paths[0];
        }
        else if (step is MovedStep moved)
        {
            await Task.Run(() =>
            {
                foreach (var (from, to) in moved.Moves)
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(from);
                        if (dir != null) Directory.CreateDirectory(dir);
                        // A move is reversed only when the file is at its new path and the old
                        // path is free. Otherwise it counts as failed.
                        if (File.Exists(to) && !File.Exists(from)) File.Move(to, from);
                        else failed++;
                    }
                    catch { failed++; }
                }
            });
            // Stars follow the files back, and the star at the new path is cleared.
            foreach (var (from, to) in moved.Moves)
            {
                int stars = _stars.Get(to);
                if (stars > 0) { _stars.Set(from, stars); _stars.Set(to, 0); }
            }
            show = moved.Moves[0].From;
        }
        else if (step is CopiedStep copied)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var existing = copied.Created.Where(File.Exists).ToList();
            if (existing.Count > 0)
                await Task.Run(() => Native.DeletePermanently(hwnd, existing));
            // Failures are counted as copies still on disk after the delete. This branch shows its
            // own toast and returns without a rescan.
            failed = existing.Count(File.Exists);
            ShowToast(failed > 0 ? $"Undo {step.Label}: {failed} copy(ies) couldn't be removed"
                : copied.Created.Count == 1 ? "Copy removed" : $"{copied.Created.Count} copies removed");
            return;
        }
        else if (step is RotatedStep rotated)
        {
            // Rotating back by the negated quarter turns reverses the rotation.
            await RotateFileAsync(rotated.Path, -rotated.QuarterTurns, false, false);
            await RescanAsync();
            ShowToast("Rotation undone");
            return;
        }

        // Rescans and shows the first restored file where possible.
        await RescanKeepingAsync(show);
        ShowToast(failed > 0
            ? $"Undo {step.Label}: {failed} file(s) couldn't be restored"
            : "Undid " + step.Label);
    }

    /// <summary>Reload the folder listing without touching the loaded files, and keep `path` current.</summary>
    private async Task RescanKeepingAsync(string? path)
    {
        // The folder is captured so a scan that finishes after navigation can be detected and
        // dropped.
        var folder = _folder;
        if (folder == null) return;
        bool deep = _settings.IncludeSubfolders;
        List<MediaFile> fresh;
        try { fresh = await Task.Run(() => MediaFile.Scan(folder, deep)); }
        catch { return; }
        if (folder != _folder) return;                 // navigated away meanwhile
        // Files still waiting in a network hold stay hidden, though they remain on disk.
        fresh.RemoveAll(f => _held.Contains(f.Path));
        MediaFile.SortList(fresh, _settings.Sort);
        _allFiles = fresh;
        // Falls back to the current file when no path is given.
        ApplyFilter(path ?? Current?.Path);
        await ShowCurrentAsync();
    }

    /// <summary>
    /// The task is discarded, so the click returns while the undo runs.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e) => _ = UndoAsync();
}
