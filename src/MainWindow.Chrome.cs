using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lumen;

/// <summary>
/// The window around the picture: toasts, the floating controls, fullscreen, dropping files in, the details
/// panel and where the zoom controls live.
/// </summary>
public partial class MainWindow
{
    // ---- toast ---------------------------------------------------------------

    /// <summary>A short message over the stage, with a button when there is something to do about it.</summary>
    internal void ShowToast(string text, string? actionLabel = null, Action? action = null)
    {
        ToastText.Text = text;
        ToastAction.Content = actionLabel;
        ToastAction.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        _toastAction = action;
        // Only a toast with a button catches the pointer; a plain one lets clicks through to the photo.
        Toast.IsHitTestVisible = action != null;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void ShowUndoToast(string text) => ShowToast(text, "Undo", () => _ = UndoAsync());

    private void HideToast()
    {
        _toastTimer.Stop();
        Toast.Visibility = Visibility.Collapsed;
        _toastAction = null;
    }

    /// <summary>A brush of the current palette.</summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    // ---- floating controls ---------------------------------------------------

    /// <summary>Something happened: bring the floating controls up and start the idle countdown again.</summary>
    private void PokeOverlays()
    {
        FadeOverlays(true);
        _idleTimer.Stop();
        _idleTimer.Start();
    }

    private void FadeOverlays(bool show)
    {
        // They stay while the pointer is on them or a clip is being trimmed.
        if (!show && (ClipOpen || ZoomBar.IsMouseOver || VideoBar.IsMouseOver)) return;
        var fade = Anim(show ? 1 : 0, show ? 150 : 600);
        if (ZoomBar.Parent == Root) ZoomBar.BeginAnimation(OpacityProperty, fade);   // in the status bar it stays put
        VideoBar.BeginAnimation(OpacityProperty, fade);
    }

    // WPF also raises MouseMove when what's under a still pointer changes; only a real move counts.
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        Point now = e.GetPosition(this);
        if (now == _lastMouse) return;
        _lastMouse = now;
        PokeOverlays();
    }

    /// <summary>"Status" puts the zoom controls in the status bar, left of its buttons; anything else floats them over the stage.</summary>
    private void ApplyZoomPlacement()
    {
        if (_settings.ZoomPlacement != "Status") return;
        var bar = (Panel)StatusBarFrame.Child;
        Root.Children.Remove(ZoomBar);
        ZoomBar.Margin = new Thickness(0, 0, 8, 0);
        ZoomBar.Padding = new Thickness(0);
        ZoomBar.BorderThickness = new Thickness(0);
        ZoomBar.Background = Brushes.Transparent;
        DockPanel.SetDock(ZoomBar, Dock.Right);
        bar.Children.Insert(bar.Children.Count - 1, ZoomBar);   // the last child fills what's left
    }

    // ---- window ----------------------------------------------------------------

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            _preFullscreenState = WindowState;
            WindowStyle = WindowStyle.None;
            // A window already maximized keeps its old frame's size until it's maximized again.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _preFullscreenState;
        }
        // The filter bar brings the menu bar with it in fullscreen.
        MenuBarFrame.Visibility = !_fullscreen || FilterBar.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        SyncStatusBar();
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            await OpenPathAsync(paths[0]);
    }

    private void ToggleDetails()
    {
        SetDetailsVisible(!_settings.ShowDetails);
        _settings.Save();
    }
}
