namespace Lumen;

public partial class MainWindow
{
    // ================================================================= stars

    /// <summary>Rates the targets n stars, or clears them when the current file already has n.</summary>
    private void ToggleStar(int n)
    {
        if (Current is not { } current)
        {
            return;
        }

        int stars = _stars.Get(current.Path) == n ? 0 : n;
        foreach (var f in Targets()) SetStars(f, stars);
    }

    /// <summary>Stores the rating; the status bar, grid and compare captions follow.</summary>
    private void SetStars(MediaFile file, int stars)
    {
        _stars.Set(file.Path, stars);
        foreach (var c in _compare) if (c.File == file) UpdateCompareCaption(c);

        // Under a stars filter the file may no longer pass, and then it leaves the view.
        if (EffectiveMinStars > 0) Refilter();
        else UpdateSelectionInfo();
    }

    private void ToggleStarredOnly()
    {
        _settings.StarredOnly = !_settings.StarredOnly;
        _settings.Save();
        Refilter();
        ShowToast(_settings.StarredOnly ? "Showing starred files only" : "Starred filter off");
    }
}
