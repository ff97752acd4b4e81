using System.Windows.Input;

namespace Lumen;

public partial class MainWindow
{
    /// <summary>
    /// Every key of the window, first to whatever is open over the stage (info card, search box, editor,
    /// compare, duplicates, grid), then to the viewer. Keys a text box or an open menu takes stay with it.
    /// </summary>
    private async void OnKey(object sender, KeyEventArgs e)
    {
        Key key = e.Key;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (InfoCardOpen && key == Key.Escape) { CloseInfoCard(); e.Handled = true; return; }
        if (FilterSearch.IsKeyboardFocusWithin) { e.Handled = FilterSearchKey(key); return; }
        if (Menu.IsOpen || MenuBar.IsKeyboardFocusWithin) return;

        if (Editing || Comparing)
        {
            Task<bool> taking = Editing ? EditKeyAsync(key) : CompareKeyAsync(key);
            // Whether the key is taken is known before the handler's first await; the work may go on after it.
            e.Handled = !taking.IsCompleted || taking.Result;
            await taking;
            return;
        }
        if (DupesOpen) { e.Handled = DupesKey(key); return; }
        if (GridOpen && GridKey(key, ctrl, shift)) { e.Handled = true; return; }

        e.Handled = ctrl ? ControlKey(key, shift) : ViewerKey(key);
    }

    /// <summary>Ctrl+1..9 moves to the remembered folders (with Shift, copies), Ctrl+F the filter bar, Ctrl+Z undo.</summary>
    private bool ControlKey(Key key, bool shift)
    {
        switch (key)
        {
            case >= Key.D1 and <= Key.D9: _ = MoveOrCopyToTargetAsync(key - Key.D0, shift); return true;
            case Key.F: ToggleFilterBar(); return true;
            case Key.Z: _ = UndoAsync(); return true;
            default: return false;
        }
    }

    /// <summary>The viewer's own keys. On a video S walks the subtitles, elsewhere it shows only starred files.</summary>
    private bool ViewerKey(Key key)
    {
        bool video = Current?.IsVideo == true;
        switch (key)
        {
            case Key.Delete: _ = DeleteTargetsAsync(); return true;
            case >= Key.D1 and <= Key.D5: ToggleStar(key - Key.D0); return true;
            case Key.S: if (video) CycleSubtitles(); else ToggleStarredOnly(); return true;
            case Key.G: ToggleGrid(); return true;
            case Key.F: ToggleFilmstrip(); return true;
            case Key.I: ToggleDetails(); return true;
            case Key.C: _ = StartCompareAsync(); return true;
            case Key.Left: Navigate(-1); return true;
            case Key.Right: Navigate(1); return true;
            case Key.Home: Navigate(-_files.Count); return true;
            case Key.End: Navigate(_files.Count); return true;
            case Key.Escape when _slideshowTimer.IsEnabled: StopSlideshow(); return true;
            case Key.Escape when _fullscreen: ToggleFullscreen(); return true;
            case Key.Space when video: TogglePause(); return true;
            case Key.L when video: CycleLoop(); return true;
            case Key.OemOpenBrackets when video: StepSpeed(-1); return true;
            case Key.OemCloseBrackets when video: StepSpeed(1); return true;
            default: return false;
        }
    }
}
