/*
 * Shows _files as rows of GridItem cards whose size comes from the host width and the _gridTile
 * target. A multi-selection (_gridSel) and a range anchor (_gridAnchor) sit alongside the current
 * index _index. GridRefresh rebuilds the rows, but gives the list new rows only when the layout
 * really changed; GridRepaint updates only selection and star visuals. Clicks and arrow keys all
 * go through GridSetCurrent. Width changes are debounced through _gridRelayout, and Ctrl+wheel
 * scales the tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lumen;

    public partial class MainWindow
{
    private bool GridOpen => GridHost.Visibility == Visibility.Visible;

    private void InitGrid()
    {
        GridHost.SizeChanged += (_, e) =>
        {
            // Only width changes larger than 1 pixel matter, because height doesn't change the
            // column count.
            if (GridOpen && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1) { _gridRelayout.Stop(); _gridRelayout.Start(); }
        };
        _gridRelayout.Tick += (_, _) => { _gridRelayout.Stop(); GridRefresh(); };
        GridList.PreviewMouseWheel += (_, e) =>                // ctrl+wheel resizes tiles
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // Each wheel notch multiplies or divides the tile size by 1.15, within 120..520, so
            // 200 becomes 230.
            _gridTile = Math.Clamp(_gridTile * (e.Delta > 0 ? 1.15 : 1 / 1.15), 120, 520);
            GridRefresh();
            e.Handled = true;
        };
    }

    private void GridView_Click(object sender, RoutedEventArgs e) => ToggleGrid();

    private async void ToggleGrid()
    {
        // The grid can't open or close while editing or comparing.
        if (Editing || Comparing) return;
        if (!GridOpen)
        {
            // Opening with an empty list does nothing.
            if (_files.Count == 0) return;
            StopSlideshow();
            await StopVideoAsync();
            _gridSel.Clear();
            if (Current is not null) _gridSel.Add(Current);
            // The selection starts as the current file, and the anchor is set to it for Shift
            // ranges.
            _gridAnchor = _index;
            GridHost.Visibility = Visibility.Visible;
            ZoomBar.Visibility = Visibility.Collapsed;
            SyncFilmstrip();
            GridRefresh();
            // The scroll is deferred to Loaded priority so the new rows exist before it runs.
            Dispatcher.BeginInvoke(new Action(GridScrollToCurrent), DispatcherPriority.Loaded);
            Root.Focus();
        }
        else
        {
            GridHost.Visibility = Visibility.Collapsed;
            _gridSel.Clear();
            SyncFilmstrip();
            // Closing shows whichever file is current now, which may have changed while in the
            // grid.
            await ShowCurrentAsync();
        }
    }

    private void GridRefresh()
    {
        if (!GridOpen) return;
        // Card = padding + tile. The visible width is the host minus its padding, minus a vertical scrollbar we may not have.
        double avail = Math.Max(200, GridHost.ActualWidth - GridList.Padding.Left - GridList.Padding.Right - SystemParameters.VerticalScrollBarWidth - 2);
        // cols counts how many tile+gap widths fit in avail+gap, since the last card needs no
        // trailing gap. With avail 1000, tile 200 and a 10-pixel gap, that is 1010/210 = 4
        // columns; side is then floor(250 - 10) = 240 and thumbH is 180.
        int cols = Math.Max(1, (int)((avail + GridGap) / (_gridTile + GridGap)));
        double side = Math.Floor(avail / cols - GridGap);
        double thumbH = Math.Round(side * 0.75);

        // An open file can vanish from a rescan; drop its item, or it would keep a stale selection forever.
        var live = new HashSet<MediaFile>(_files);
        // Items are cached per MediaFile, so unchanged files keep the same GridItem object and
        // RowsSame can compare by reference.
        foreach (var dead in _gridItems.Keys.Where(k => !live.Contains(k)).ToList()) _gridItems.Remove(dead);
        _gridSel.RemoveWhere(f => !live.Contains(f));
        // An empty selection falls back to the current file.
        if (_gridSel.Count == 0 && Current is not null) { _gridSel.Add(Current); _gridAnchor = _index; }

        bool multi = _gridSel.Count > 1;
        var current = Current;
        // The row count is rounded up: 10 files in 4 columns make 3 rows, and the last row holds 2
        // cells.
        var rows = new List<GridRow>((_files.Count + cols - 1) / cols);
        for (int i = 0; i < _files.Count; i += cols)
        {
            var cells = new GridItem[Math.Min(cols, _files.Count - i)];
            for (int k = 0; k < cells.Length; k++)
            {
                var f = _files[i + k];
                if (!_gridItems.TryGetValue(f, out var item)) _gridItems[f] = item = new GridItem(f);
                // Every cached item is resized on each refresh, so a tile-size change reaches the
                // existing cards.
                item.Size(side, thumbH, GridGap);
                cells[k] = item;
            }
            rows.Add(new GridRow(cells));
        }
        // Selection/star state is cheap, so refresh it every time even when the layout didn't change.
        foreach (var (f, item) in _gridItems)
        {
            item.Selected = _gridSel.Contains(f);
            item.Multi = multi;
            item.IsCurrent = ReferenceEquals(f, current);
            int stars = _stars.Get(f.Path);
            item.Stars = stars > 0 ? new('★', stars) : "";
        }

        // RowsSame runs only when both row counts are equal, so it can index b row by row without
        // going out of range.
        bool changed = cols != _gridCols || rows.Count != _gridRows.Count || !RowsSame(rows, _gridRows);
        _gridCols = cols;
        if (changed)                                          // ItemsSource only on a real change, or selected cards twitch mid-arrow
        {
            _gridRows = rows;
            GridList.ItemsSource = _gridRows;
        }
        UpdateGridInfo();
    }

    private static bool RowsSame(List<GridRow> a, List<GridRow> b)
    {
        for (int r = 0; r < a.Count; r++)
        {
            if (a[r].Items.Length != b[r].Items.Length) return false;
            for (int c = 0; c < a[r].Items.Length; c++) if (!ReferenceEquals(a[r].Items[c], b[r].Items[c])) return false;
        }
        return true;
    }

    /// <summary>Selection changed but the layout didn't: update visuals only, then scroll.</summary>
    private void GridRepaint()
    {
        if (!GridOpen) return;
        bool multi = _gridSel.Count > 1;
        var current = Current;
        foreach (var (f, item) in _gridItems)
        {
            item.Selected = _gridSel.Contains(f);
            item.Multi = multi;
            item.IsCurrent = ReferenceEquals(f, current);
            int stars = _stars.Get(f.Path);
            item.Stars = stars > 0 ? new('★', stars) : "";
        }
        UpdateGridInfo();
    }

    private void UpdateGridInfo()
    {
        UpdateInfo();
        if (_gridSel.Count > 1) CounterText.Text = $"{_gridSel.Count} selected";
        // With several files selected, the title shows the count instead of a file name.
        Title = _gridSel.Count > 1 ? $"{_gridSel.Count} selected - Lumen" : Current is not null ? Current.Name + " - Lumen" : "Lumen";
    }

    /// <summary>Scroll so the current item, not the whole selection, is on screen.</summary>
    private void GridScrollToCurrent()
    {
        if (!GridOpen || _index < 0 || _gridCols <= 0) return;
        // For example, index 9 with 4 columns is row 2.
        int row = _index / _gridCols;
        if (row < _gridRows.Count) GridList.ScrollIntoView(_gridRows[row]);
    }

    /// <summary>New current item. With a modifier, extends or toggles the selection; with none, it replaces it.</summary>
    private void GridSetCurrent(int index, bool extend, bool toggle)
    {
        if (index < 0 || index >= _files.Count) return;
        _index = index;
        var f = _files[index];
        // Shift replaces the selection with the range from the anchor to index, and leaves the
        // anchor where it is, so further Shift moves grow or shrink the range from the same point.
        if (extend && _gridAnchor >= 0)
        {
            _gridSel.Clear();
            // hi is clamped to the last index in case the anchor points past a list that has
            // shrunk.
            int lo = Math.Min(_gridAnchor, index), hi = Math.Min(Math.Max(_gridAnchor, index), _files.Count - 1);
            for (int i = lo; i <= hi; i++) _gridSel.Add(_files[i]);
        }
        else if (toggle)
        {
            // Ctrl toggles the clicked file and moves the anchor to it; the file becomes current
            // even when it is deselected.
            if (!_gridSel.Remove(f)) _gridSel.Add(f);
            _gridAnchor = index;
        }
        else
        {
            _gridSel.Clear();
            _gridSel.Add(f);
            _gridAnchor = index;
        }
        GridRepaint();
        GridScrollToCurrent();
        // Details load without being awaited, so the selection change doesn't wait for them.
        if (_settings.ShowDetails) LoadDetailsAsync(f);
    }

    private void GridTile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GridItem it) return;
        // A file no longer in _files gives -1, and the click is ignored.
        int index = _files.IndexOf(it.File);
        if (index < 0) return;
        // A double-click makes that file current and leaves the grid to view it.
        if (e.ClickCount == 2) { _index = index; ToggleGrid(); e.Handled = true; return; }
        var mods = Keyboard.Modifiers;
        GridSetCurrent(index, (mods & ModifierKeys.Shift) != 0, (mods & ModifierKeys.Control) != 0);
        Root.Focus();                              // grid keys are Root.PreviewKeyDown, so focus has to be there
        e.Handled = true;
    }

    private void GridTile_RightDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GridItem it) return;
        // Right-clicking inside the selection leaves it untouched; right-clicking outside it
        // selects only that file.
        if (_gridSel.Contains(it.File)) return;           // keep the selection so the menu acts on it
        int index = _files.IndexOf(it.File);
        if (index >= 0) GridSetCurrent(index, false, false);
    }

    /// <summary>Grid keyboard navigation. Returns true if the key was handled.</summary>
    private bool GridKey(Key key, bool ctrl, bool shift)
    {
        // Home and End step by the whole count, which the clamp turns into the first or last
        // index; the page keys move 4 rows.
        int step = key switch
        {
            Key.Left => -1, Key.Right => 1,
            Key.Up => -_gridCols, Key.Down => _gridCols,
            Key.PageUp => -_gridCols * 4, Key.PageDown => _gridCols * 4,
            Key.Home => -_files.Count, Key.End => _files.Count,
            _ => 0,
        };
        if (step != 0)
        {
            // With an empty list the key is still reported as handled.
            if (_files.Count == 0) return true;
            // The clamp keeps Right on the last file, and Up on the first row, where they are.
            int to = Math.Clamp(_index + step, 0, _files.Count - 1);
            GridSetCurrent(to, extend: shift, toggle: false);
            return true;
        }
        switch (key)
        {
            case Key.Enter: ToggleGrid(); return true;
            // Ctrl+G isn't handled here and falls through to return false.
            case Key.G: if (!ctrl) { ToggleGrid(); return true; } break;
            case Key.Escape:
                // Drop a multi-selection first; with a single item, leave the grid.
                if (_gridSel.Count > 1) { _gridSel.Clear(); if (Current is not null) _gridSel.Add(Current); GridRepaint(); return true; }
                ToggleGrid(); return true;
            case Key.A:
                // Ctrl+A adds every file to the selection without changing the current one.
                if (ctrl) { foreach (var f in _files) _gridSel.Add(f); GridRepaint(); return true; }
                break;
            case Key.Space:
                // Space toggles whether the current file is selected.
                if (Current is not null) { if (!_gridSel.Remove(Current)) _gridSel.Add(Current); GridRepaint(); return true; }
                break;
        }
        return false;
    }
}
