/*
 * Narrows the in-memory file list by media type, minimum stars, modified date and name text.
 * InitFilter builds radio-button chips from value/label pairs; checking a chip stores its value
 * and calls Refilter, while the search box goes through the _searchDelay timer first. Refilter
 * applies the filter while keeping the current path, updates the bar and the grid, and reloads the
 * viewer only if the current file changed. The _syncingFilterBar flag is set while code writes
 * into the bar, so those writes don't trigger another refilter.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lumen;

    public partial class MainWindow
{
    // ===================================================================
    // Filter bar
    // -------------------------------------------------------------------
    // Pure narrowing of the in-memory list. Does not touch the scanner.
    // ===================================================================
    private bool FilterActive => _typeFilter != TypeFilter.All || _dateFilter != DateFilter.Any
                              || EffectiveMinStars > 0 || _nameFilter.Length > 0;
    /// <summary>
    /// The StarredOnly setting acts as a floor of 1: _minStars 0 with StarredOnly set gives 1, and
    /// _minStars 3 gives 3.
    /// </summary>
    private int EffectiveMinStars => Math.Max(_minStars, _settings.StarredOnly ? 1 : 0);

    private void InitFilter()
    {
        // In each array, even indexes hold the filter value and odd indexes hold the chip label.
        AddChips(FilterTypes, "type", new object[] { TypeFilter.All, "All", TypeFilter.Photos, "Photos", TypeFilter.Videos, "Videos" }, v => _typeFilter = (TypeFilter)v);
        AddChips(FilterStars, "stars", new object[] { 0, "Any ★", 1, "1+", 2, "2+", 3, "3+", 4, "4+", 5, "5 ★" },
            v => { _minStars = (int)v; _settings.StarredOnly = false; });
        AddChips(FilterDates, "date", new object[] { DateFilter.Any, "Any time", DateFilter.Week, "Last 7 days",
            DateFilter.Month, "Last 30 days", DateFilter.Year, "This year", DateFilter.Older, "Older" }, v => _dateFilter = (DateFilter)v);

        FilterSearch.TextChanged += (_, _) =>
        {
            // Text set by ClearFilter or SyncFilterBar is ignored here.
            if (_syncingFilterBar) return;
            _searchDelay.Stop();                 // type-while-it-filters, but not name-by-name
            _searchDelay.Start();
        };
        // Stopping on the first tick makes the timer one-shot; the trimmed text becomes the name
        // filter.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); _nameFilter = FilterSearch.Text.Trim(); Refilter(); };
        FilterClear.Click += (_, _) => ClearFilter();
        FilterClose.Click += (_, _) => ToggleFilterBar();
        SyncFilterBar();
    }

    private void AddChips(Panel host, string group, object[] items, Action<object> pick)
    {
        for (int i = 0; i < items.Length; i += 2)
        {
            object value = items[i];
            // The per-group GroupName keeps exactly one chip checked within each group.
            var rb = new RadioButton { Content = (string)items[i + 1], GroupName = "filter-" + group, Style = (Style)FindResource("Chip") };
            // value is declared inside the loop, so each handler captures its own chip's value.
            rb.Checked += (_, _) => { if (!_syncingFilterBar) { pick(value); Refilter(); } };
            // Keys hold boxed values that compare with Equals, so SyncFilterBar must look chips up
            // with the same type: an int for stars, the enum for type and date.
            _chips[(group, value)] = rb;
            host.Children.Add(rb);
        }
    }

    private bool PassesFilter(MediaFile f)
    {
        if (_typeFilter == TypeFilter.Photos && f.IsVideo) return false;
        if (_typeFilter == TypeFilter.Videos && !f.IsVideo) return false;

        int min = EffectiveMinStars;
        // Files rated below the minimum are dropped.
        if (min > 0 && _stars.Get(f.Path) < min) return false;

        if (_dateFilter != DateFilter.Any)
        {
            // Dates are compared in local time. Week and Month count back 7 or 30 days from this
            // moment, while Year and Older compare calendar years.
            var local = f.Modified.ToLocalTime();
            var now = DateTime.Now;
            bool ok = _dateFilter switch
            {
                DateFilter.Week => local >= now.AddDays(-7),
                DateFilter.Month => local >= now.AddDays(-30),
                DateFilter.Year => local.Year == now.Year,
                DateFilter.Older => local.Year < now.Year,
                _ => true,
            };
            if (!ok) return false;
        }

        if (_nameFilter.Length > 0)
        {
            // With subfolders on, the match runs against the path relative to _folder, so for
            // C:\Pics\Trip\a.jpg the search "trip" matches "Trip\a.jpg".
            var hay = _settings.IncludeSubfolders && _folder != null
                ? Path.GetRelativePath(_folder, f.Path) : f.Name;
            // This is a case-insensitive substring match.
            if (hay.IndexOf(_nameFilter, StringComparison.OrdinalIgnoreCase) < 0) return false;
        }
        return true;
    }

    private async void Refilter()
    {
        // The path is captured rather than the object, so after filtering it can be checked
        // whether the same file is still current.
        string? keep = Current?.Path;        // "keep the photo under the cursor"
        ApplyFilter(keep);
        SyncFilterBar();
        GridRefresh();
        // If nothing was current, or the current file changed, the viewer reloads; otherwise only
        // the filmstrip and info are refreshed.
        if (keep == null || Current?.Path != keep) await ShowCurrentAsync();
        else { SyncFilmstrip(); UpdateInfo(); }
    }

    private void ClearFilter()
    {
        _typeFilter = TypeFilter.All;
        _dateFilter = DateFilter.Any;
        _minStars = 0;
        _settings.StarredOnly = false;
        _nameFilter = "";
        // The guard stops the text change from restarting the search delay; Refilter is then
        // called once, directly.
        _syncingFilterBar = true;
        FilterSearch.Text = "";
        _syncingFilterBar = false;
        Refilter();
    }

    /// <summary>Mirrors the filter state into the bar. Guarded so chip events fired here can't refilter.</summary>
    private void SyncFilterBar()
    {
        // Check only sets a chip true, and the radio group unchecks the others; a value with no
        // chip changes nothing.
        void Check(string g, object v) { if (_chips.TryGetValue((g, v), out var rb)) rb.IsChecked = true; }
        _syncingFilterBar = true;
        try
        {
            Check("type", _typeFilter);
            Check("stars", EffectiveMinStars);
            Check("date", _dateFilter);
            // The text is rewritten only when it differs after trimming, so a trailing space the
            // user just typed is not wiped mid-typing.
            if (FilterSearch.Text.Trim() != _nameFilter) FilterSearch.Text = _nameFilter;
        }
        finally { _syncingFilterBar = false; }
        // With 120 files of which 30 pass, this shows "30 of 120"; with no filter, "120 files";
        // with no files, nothing.
        FilterCount.Text = _allFiles.Count == 0 ? ""
            : FilterActive ? $"{_files.Count} of {_allFiles.Count}" : $"{_allFiles.Count} files";
        FilterClear.Visibility = FilterActive ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleFilterBar()
    {
        bool open = FilterBar.Visibility != Visibility.Visible;
        FilterBar.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            SyncFilterBar();
            // In fullscreen the menu bar is shown while the filter bar is open, and hidden again
            // when it closes.
            if (_fullscreen) MenuBarFrame.Visibility = Visibility.Visible;
            // Focus is deferred to Input priority, so it runs after the bar has become visible.
            Dispatcher.BeginInvoke(new Action(() => { FilterSearch.Focus(); FilterSearch.SelectAll(); }),
                                   DispatcherPriority.Input);
        }
        else
        {
            if (_fullscreen) MenuBarFrame.Visibility = Visibility.Collapsed;
            Root.Focus();                      // give shortcuts back to the image
        }
    }

    /// <summary>Returns true if handled. Esc while searching clears the text (and so the filter) first.</summary>
    private bool FilterSearchKey(Key key)
    {
        switch (key)
        {
            case Key.Escape:
                // Clearing the text goes through TextChanged and the search delay, so the name
                // filter empties too; a second Escape then closes the bar.
                if (FilterSearch.Text.Length > 0) FilterSearch.Text = "";
                else ToggleFilterBar();
                return true;
            // Moves focus back to the image and leaves the filter in place.
            case Key.Enter: case Key.Down:
                Root.Focus();
                return true;
            // Ctrl+F while typing closes the bar, matching the toggle used to open it.
            case Key.F when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                ToggleFilterBar();
                return true;
            default:
                return false;
        }
    }

    private void FilterBar_Click(object sender, RoutedEventArgs e) => ToggleFilterBar();
}
