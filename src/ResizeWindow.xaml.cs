/*
 * Asks for a new pixel width for an image and derives the height from the original aspect ratio,
 * enabling Save only for a supported size. The caller reads PixelWidth and PixelHeight once
 * DialogResult is true; both are zero while the input is invalid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Lumen;

public partial class ResizeWindow : Window
{
    readonly int _originalWidth;
    readonly int _originalHeight;

    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }

    public ResizeWindow(int width, int height)
    {
        _originalWidth = width;
        _originalHeight = height;
        InitializeComponent();
        OriginalSize.Text = $"Original size: {width:N0} × {height:N0} pixels";
        WidthInput.Text = width.ToString();
        SourceInitialized += (_, _) => Native.StyleTitleBar(new WindowInteropHelper(this).Handle);
        Loaded += (_, _) => { WidthInput.Focus(); WidthInput.SelectAll(); };
    }

    private void Width_Changed(object sender, TextChangedEventArgs e)
    {
        // Guards against text changes raised before SaveButton exists.
        if (SaveButton is null) return;
        bool valid = int.TryParse(WidthInput.Text, out int w) && w > 0;
        // Example: original 4000 × 3000 with width 800 gives 800 × 3000 / 4000 = 600; a failed
        // parse leaves w at 0, so h becomes 1 but valid stays false.
        double h = Math.Max(1, Math.Round(w * (double)_originalHeight / _originalWidth));
        valid &= w <= 32768 && h <= 32768 && w * h <= 100_000_000d;
        SaveButton.IsEnabled = valid;
        PixelWidth = valid ? w : 0;
        PixelHeight = valid ? (int)h : 0;
        ResultSize.Text = valid
            ? $"New size: {w:N0} × {h:N0} pixels"
            : "Enter a width that gives a supported image size.";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
