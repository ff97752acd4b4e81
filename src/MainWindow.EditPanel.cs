/*
 * Runs the photo editor inside the main window, along with deletion and key handling for the
 * duplicates view. StartEdit loads the current photo and keeps it in _editSource. It copies a
 * downscaled Bgra32 copy of the pixels into _editBase and a WriteableBitmap, builds the editing
 * UI, and defers LayoutEditFrame until layout has run. The crop is held in _crop as fractions from
 * 0 to 1 of the frame. LayoutCrop, HookCropMove, DragCorner and SetCropRatio all convert screen
 * pixels through FrameSize. Straighten updates the view at once, while the tone sliders queue work
 * that the debounce timer later passes to ApplyPreviewAdjustments.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Lumen;

/// <summary>
/// The editing surface: a frame around the picture, a crop rectangle, straighten, brightness, contrast and saturation.
/// <para/>
/// While the sliders move, a downscaled preview is painted for responsiveness; the untouched original is kept for saving.
/// Saving is always a copy; the original is never touched.
/// </summary>
public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------- duplicates

    /// <summary>Send the marked duplicates to the Recycle Bin and drop them from their groups.</summary>
    private async Task DeleteMarkedDupesAsync()
    {
        // Only marks that are still in _files count, so a photo already removed elsewhere is
        // skipped; with nothing left the method returns and the groups stay as they were.
        var marked = _dupeDelete.Where(f => _files.Contains(f)).ToList();
        if (marked.Count == 0) return;

        await DeleteFilesAsync(marked, false);

        // A delete counts as done by checking _files afterwards, not by the call returning, so a
        // file that was not removed stays marked and stays in its group.
        var gone = marked.Where(f => !_files.Contains(f)).ToHashSet();
        _dupeDelete.ExceptWith(gone);
        // Groups are rebuilt rather than edited in place. A group left with one photo has no
        // duplicate any more and is dropped, so a pair that lost one member disappears.
        _dupeGroups = _dupeGroups
            .Select(g => new DuplicateGroup(g.Photos.Where(p => !gone.Contains(p.File)).ToList(), g.Spread))
            .Where(g => g.Photos.Count > 1)
            .ToList();
        RenderDupes();
        // The summary text is replaced only when no groups remain; otherwise whatever RenderDupes
        // shows stays.
        if (_dupeGroups.Count == 0)
            DupesSummary.Text = $"Done. {gone.Count} {(gone.Count == 1 ? "photo" : "photos")} moved to the Recycle Bin.";
    }

    /// <summary>Keys while the duplicates view is open: Esc closes it, Delete removes the marked ones. Every key is taken.</summary>
    private bool DupesKey(Key key)
    {
        // Every branch returns true, including default, so no other key handling runs while this
        // view is open.
        switch (key)
        {
            case Key.Escape:
                CloseDupes();
                return true;
            case Key.Delete:
                // The task is discarded, so the key handler returns before the delete has
                // finished.
                _ = DeleteMarkedDupesAsync();
                return true;
            default:
                return true;
        }
    }

    // ---------------------------------------------------------------------- UI

    private bool Editing => EditHost.Visibility == Visibility.Visible;

    /// <summary>
    /// Stopping the timer inside its own tick makes it fire once per start, so
    /// ApplyPreviewAdjustments runs once after a burst of changes.
    /// </summary>
    private void InitEdit() => _editDebounce.Tick += (_, _) =>
    {
        _editDebounce.Stop();
        ApplyPreviewAdjustments();
    };

    /// <summary>Open the editor on the current photo. A video has nothing to do here.</summary>
    private async void StartEdit()
    {
        // The pattern rejects both "no current item" and videos.
        if (Current is not { IsVideo: false } file) { ShowToast("Edit works on photos"); return; }

        BitmapSource source;
        // Loading happens before any editor state changes, so a failed load leaves the slideshow
        // and the earlier edit fields as they were.
        try { source = await LoadAsync(file.Path); }
        catch (Exception ex) { ShowToast("Can't edit this file: " + ex.Message); return; }

        StopSlideshow();

        // Each session starts from the whole frame (crop 0,0,1,1), no ratio, and every adjustment
        // at zero.
        _editFile = file;
        _editSource = source;
        _crop = new Rect(0, 0, 1, 1);
        _cropRatio = null;
        _angle = _brightness = _contrast = _saturation = 0;

        // The preview is at most 1600 pixels on its long side; the full-resolution image is kept for saving.
        var scale = Math.Min(1.0, PreviewMax / (double)Math.Max(source.PixelWidth, source.PixelHeight));
        // Math.Min caps scale at 1, so a small photo is never enlarged. Converting to Bgra32 fixes
        // the layout at 4 bytes per pixel, which the stride below relies on.
        var rendered = new FormatConvertedBitmap(
            scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source,
            PixelFormats.Bgra32, null, 0);

        // Rows are packed with no padding, e.g. a 1600-pixel-wide preview gives 6400 bytes per
        // row.
        var stride = rendered.PixelWidth * 4;
        _editBase = new byte[stride * rendered.PixelHeight];
        rendered.CopyPixels(_editBase, stride, 0);

        // _editPreview is a separate bitmap seeded from _editBase at 96 dpi, so the two hold the
        // same pixels at the start.
        _editPreview = new WriteableBitmap(rendered.PixelWidth, rendered.PixelHeight, 96, 96, PixelFormats.Bgra32, null);
        _editPreview.WritePixels(new(0, 0, rendered.PixelWidth, rendered.PixelHeight), _editBase, stride, 0);

        // The UI must be built first because BuildEditUi creates _editImage, which is assigned on
        // the following lines.
        BuildEditUi();
        EditHost.Visibility = Visibility.Visible;
        _editImage!.Source = _editPreview;
        // Deferring to Loaded priority lets the new grid be measured first, so LayoutEditFrame
        // sees real ActualWidth and ActualHeight values.
        Dispatcher.BeginInvoke(LayoutEditFrame, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void BuildEditUi()
    {
        // Everything is rebuilt on each StartEdit. The first column takes the remaining width and
        // the second is a fixed 300-pixel side panel.
        EditHost.Children.Clear();
        EditHost.ColumnDefinitions.Clear();
        EditHost.ColumnDefinitions.Add(new ColumnDefinition());
        EditHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new(300) });

        // ---- the picture, with the crop on top ------------------------------------------------------------
        var host = new Grid { Margin = new(28) };
        host.ClipToBounds = false;       // the rotated picture is allowed to run past its frame
        host.SizeChanged += (_, _) => LayoutEditFrame();
        _editFrame = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _editFrame.ClipToBounds = true;      // this one is not: it carries the crop and its stroke must stop at the picture's edge

        // With Stretch.Fill, the image fills exactly the size LayoutEditFrame gives it. The centre
        // origin makes the scale and rotation pivot on the middle of the picture.
        _editImage = new Image { Stretch = Stretch.Fill, RenderTransformOrigin = new(.5, .5) };
        RenderOptions.SetBitmapScalingMode(_editImage, BitmapScalingMode.HighQuality);
        var transforms = new TransformGroup();
        // The scale comes first in the group and the rotation is applied after it.
        transforms.Children.Add(_editScale);
        transforms.Children.Add(_editRotate);
        _editImage.RenderTransform = transforms;
        _editFrame.Children.Add(_editImage);

        // The overlay shares the image's grid cell and gets the same size in LayoutEditFrame, so
        // overlay coordinates are frame coordinates.
        _editOverlay = new Canvas();
        _editFrame.Children.Add(_editOverlay);

        for (var i = 0; i < 4; i++)
        {
            _shade[i] = new Rectangle { Fill = Res("Shade"), IsHitTestVisible = false };
            _editOverlay.Children.Add(_shade[i]);
        }
        // A transparent fill, rather than none, makes the whole inside of the rectangle
        // hit-testable, so dragging anywhere inside moves the crop.
        _cropBorder = new Rectangle { Stroke = Brushes.White, StrokeThickness = 1.5, Fill = Brushes.Transparent, Cursor = Cursors.SizeAll };
        HookCropMove(_cropBorder);
        _editOverlay.Children.Add(_cropBorder);
        for (var i = 0; i < 4; i++)
        {
            // The index is copied for the closure. Corner 0 is top-left, 1 top-right, 2
            // bottom-left and 3 bottom-right, matching the point order in LayoutCrop and the
            // movesLeft/movesTop tests in DragCorner.
            var corner = i;
            _corners[i] = new Thumb { Width = 16, Height = 16, Cursor = corner is 0 or 3 ? Cursors.SizeNWSE : Cursors.SizeNESW, Template = CornerTemplate() };
            _corners[i].DragDelta += (_, e) => DragCorner(corner, e.HorizontalChange, e.VerticalChange);
            _editOverlay.Children.Add(_corners[i]);
        }
        host.Children.Add(_editFrame);
        EditHost.Children.Add(host);

        // ---- the panel ------------------------------------------------------------------------------------
        var panel = new StackPanel { Margin = new(20, 18, 20, 18) };
        panel.Children.Add(new TextBlock { Text = "Edit", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Res("Text"), Margin = new(0, 0, 0, 14) });

        panel.Children.Add(Label("Crop"));
        var ratios = new WrapPanel { Margin = new(-3, 0, 0, 10) };
        _ratioButtons.Clear();
        // Each button's Tag carries its ratio: null means Free, and -1 is resolved to the photo's
        // own shape in SetCropRatio and HighlightRatio.
        foreach (var (name, ratio) in new (string, double?)[]
        {
            ("Free", null),
            ("Original", -1),                 // -1 = the photo's own
            ("1:1", 1), ("4:3", 4.0 / 3), ("3:2", 3.0 / 2), ("16:9", 16.0 / 9),
        })
        {
            var button = TextButton(name, 0);
            button.Tag = ratio;
            button.Click += (_, _) => SetCropRatio(ratio);
            _ratioButtons.Add(button);
            ratios.Children.Add(button);
        }
        var flip = TextButton("Portrait ⇄", 0);
        flip.ToolTip = "Swap the ratio between landscape and portrait";
        // Inverts the active ratio, e.g. 4:3 (1.333) becomes 0.75. raw skips the -1 lookup, and
        // under Free nothing happens.
        flip.Click += (_, _) => { if (_cropRatio is { } r) SetCropRatio(1 / r, raw: true); };
        ratios.Children.Add(flip);
        panel.Children.Add(ratios);

        // Straighten applies at once through UpdateStraighten; the three tone sliders only record
        // the value and call QueueAdjust.
        panel.Children.Add(EditSlider("Straighten", -45, 45, v => { _angle = v; UpdateStraighten(); }, "0.0°"));
        panel.Children.Add(EditSlider("Brightness", -100, 100, v => { _brightness = v; QueueAdjust(); }));
        panel.Children.Add(EditSlider("Contrast", -100, 100, v => { _contrast = v; QueueAdjust(); }));
        panel.Children.Add(EditSlider("Saturation", -100, 100, v => { _saturation = v; QueueAdjust(); }));

        var row = new WrapPanel { Margin = new(-3, 18, 0, 0) };
        var save = TextButton("Save a copy", 110);
        save.Foreground = Res("Accent");
        save.Click += async (_, _) => await SaveEditAsync();
        var cancel = TextButton("Cancel", 70); cancel.Click += (_, _) => EndEdit();
        var reset = TextButton("Reset", 60); reset.Click += (_, _) => ResetEdit();
        row.Children.Add(save); row.Children.Add(cancel); row.Children.Add(reset);
        panel.Children.Add(row);

        panel.Children.Add(new TextBlock { Text = "Enter saves, Esc cancels. The original is never changed.", Foreground = Res("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });

        var side = new Border { Background = Res("Panel"), BorderBrush = Res("Line"), BorderThickness = new(1, 0, 0, 0) };
        side.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        Grid.SetColumn(side, 1);
        EditHost.Children.Add(side);

        HighlightRatio();
    }

    private TextBlock Label(string text) => new() { Text = text, Foreground = Res("Muted"), FontSize = 12.5, Margin = new(0, 6, 0, 6) };

    private Button TextButton(string text, double width) => new()
    {
        Content = text,
        Style = (Style)FindResource("IconButton"),
        FontFamily = (FontFamily)FindResource("UiFont"),
        FontSize = 12.5,
        Height = 30,
        Margin = new(3),
        Width = width > 0 ? width : Math.Max(44, text.Length * 7.5 + 18),
    };

    private FrameworkElement EditSlider(string name, double min, double max, Action<double> changed, string format = "0")
    {
        var value = new TextBlock { Foreground = Res("Text"), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right, Text = 0.ToString(format) };
        var head = new DockPanel { Margin = new(0, 8, 0, 2) };
        DockPanel.SetDock(value, Dock.Right);
        head.Children.Add(value);
        head.Children.Add(new TextBlock { Text = name, Foreground = Res("Muted"), FontSize = 12.5 });

        var slider = new Slider
        {
            Minimum = min, Maximum = max, Value = 0,
            SmallChange = name == "Straighten" ? .1 : 1,
            LargeChange = name == "Straighten" ? 1 : 10,
        };
        AutomationProperties.SetName(slider, name);
        slider.ValueChanged += (_, e) =>
        {
            // Straighten snaps to tenths and the others to whole numbers; the snapped value is
            // both shown and passed on, e.g. 12.46 becomes 12.5°.
            var snapped = name == "Straighten" ? Math.Round(e.NewValue, 1) : Math.Round(e.NewValue);
            value.Text = snapped.ToString(format);
            changed(snapped);
        };
        // Double-clicking the heading resets the value to 0 through the slider itself, so
        // ValueChanged and the change callback run as usual.
        head.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) slider.Value = 0; };
        // Sliders are keyed by name, so rebuilding the UI replaces the earlier entries.
        _editSliders[name] = slider;

        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(slider);
        return stack;
    }

    /// <summary>
    /// A new template is built on each call: a white rounded square with a dark one-pixel border,
    /// shown at the 16-pixel thumb size.
    /// </summary>
    private static ControlTemplate CornerTemplate()
    {
        var template = new ControlTemplate(typeof(Thumb));
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.BackgroundProperty, Brushes.White);
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        factory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(11, 11, 13)));
        factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        template.VisualTree = factory;
        return template;
    }

    // ---------------------------------------------------------------------- geometry

    private Size FrameSize => _editFrame is null ? Size.Empty : new(_editFrame.Width, _editFrame.Height);

    /// <summary>Fit the picture into the space it has, at its own shape.</summary>
    private void LayoutEditFrame()
    {
        // Nothing happens until the frame is in the tree and a preview exists.
        if (_editFrame?.Parent is not FrameworkElement parent || _editPreview is null) return;
        // The floor of 50 keeps a zero size before layout from producing a zero-sized frame.
        var maxW = Math.Max(50, parent.ActualWidth);
        var maxH = Math.Max(50, parent.ActualHeight);
        // The fit tries full width first and falls back to full height, e.g. aspect 1.333 in
        // 800×500 gives height 600, so it is clamped to 500×666.7.
        var photo = _editPreview.PixelWidth / (double)_editPreview.PixelHeight;
        var w = maxW;
        var h = w / photo;
        if (h > maxH) { h = maxH; w = h * photo; }
        _editFrame.Width = w;
        _editFrame.Height = h;
        _editImage!.Width = w;
        _editImage.Height = h;
        _editOverlay!.Width = w;
        _editOverlay.Height = h;
        // Straighten is reapplied after every resize.
        UpdateStraighten();
    }

    private void LayoutCrop()
    {
        if (_editOverlay is null || _cropBorder is null) return;
        var size = FrameSize;
        // Fractions become pixels, e.g. crop (0.25, 0, 0.5, 1) on an 800×600 frame gives x=200 and
        // w=400.
        var x = _crop.X * size.Width;
        var y = _crop.Y * size.Height;
        var w = _crop.Width * size.Width;
        var h = _crop.Height * size.Height;

        // The shade sits over everything outside the crop rectangle.
        static void Place(FrameworkElement element, double left, double top, double width, double height)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            element.Width = Math.Max(0, width);
            element.Height = Math.Max(0, height);
        }
        // The top and bottom strips span the full width, and the side strips only the crop's
        // height, so the four never overlap. Place clamps to zero when the crop touches an edge.
        Place(_shade[0], 0, 0, size.Width, y);
        Place(_shade[1], 0, y + h, size.Width, size.Height - y - h);
        Place(_shade[2], 0, y, x, h);
        Place(_shade[3], x + w, y, size.Width - x - w, h);
        Place(_cropBorder, x, y, w, h);

        // The order matches the corner indices, and subtracting 8 centres each 16-pixel thumb on
        // its point.
        Point[] points = [new(x, y), new(x + w, y), new(x, y + h), new(x + w, y + h)];
        for (var i = 0; i < 4; i++)
        {
            Canvas.SetLeft(_corners[i], points[i].X - 8);
            Canvas.SetTop(_corners[i], points[i].Y - 8);
        }
    }

    private void HookCropMove(Rectangle border)
    {
        // The drag is measured from the press point against the crop as it was at the press, so
        // rounding does not build up across moves.
        Point? start = null;
        Rect startCrop = default;
        border.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(_editOverlay);
            startCrop = _crop;
            // Capturing the mouse keeps move events arriving even when the pointer leaves the
            // rectangle.
            border.CaptureMouse();
            e.Handled = true;
        };
        border.MouseMove += (_, e) =>
        {
            if (start is not {} s) return;
            var size = FrameSize;
            var delta = e.GetPosition(_editOverlay) - s;
            // Move the whole rectangle, staying inside the photo.
            var x = Math.Clamp(startCrop.X + delta.X / size.Width, 0, 1 - startCrop.Width);
            var y = Math.Clamp(startCrop.Y + delta.Y / size.Height, 0, 1 - startCrop.Height);
            _crop = new(x, y, startCrop.Width, startCrop.Height);
            LayoutCrop();
        };
        border.MouseLeftButtonUp += (_, e) => { start = null; border.ReleaseMouseCapture(); e.Handled = true; };
    }

    /// <summary>Resize by one corner, holding the opposite corner still — and holding the ratio when one is set.</summary>
    private void DragCorner(int corner, double dx, double dy)
    {
        var size = FrameSize;
        double left = _crop.Left, top = _crop.Top, right = _crop.Right, bottom = _crop.Bottom;
        // The thumb deltas are converted to fractions of the frame so they can be compared with
        // _crop.
        double fx = dx / size.Width, fy = dy / size.Height;

        bool movesLeft = corner is 0 or 2, movesTop = corner is 0 or 1;
        const double minSize = .04;          // never let the crop collapse
        // Each moved edge stays within 0 to 1 and at least minSize from the opposite edge.
        if (movesLeft) left = Math.Clamp(left + fx, 0, right - minSize);
        else right = Math.Clamp(right + fx, left + minSize, 1);
        if (movesTop) top = Math.Clamp(top + fy, 0, bottom - minSize);
        else bottom = Math.Clamp(bottom + fy, top + minSize, 1);

        var w = right - left;
        var h = bottom - top;
        if (_cropRatio is { } ratio)
        {
            // Keep the shape: if the drag made the crop the wrong shape, push the moved edge until it fits again.
            var wanted = ratio * size.Height / size.Width;   // ratio is width/height on screen
            // Whichever side is too long is shrunk, e.g. w=0.6, h=0.3, wanted 1.333: 0.6 / 1.333 =
            // 0.45 > 0.3, so w becomes 0.4.
            if (w / wanted > h) w = h * wanted; else h = w / wanted;

            // Holding one corner still means growing must stop at the edge, not squeeze the shape.
            var maxW = movesLeft ? _crop.Right : 1 - _crop.Left;
            var maxH = movesTop ? _crop.Bottom : 1 - _crop.Top;
            if (w > maxW) { w = maxW; h = w / wanted; }
            if (h > maxH) { h = maxH; w = h * wanted; }

            // Under a ratio the moved edges are recomputed from that fixed edge, replacing the
            // clamped values above.
            if (movesLeft) left = _crop.Right - w; else right = left + w;
            if (movesTop) top = _crop.Bottom - h; else bottom = top + h;
        }

        _crop = new(left, top, right - left, bottom - top);
        LayoutCrop();
    }

    /// <summary>Constrain the rectangle to a shape, keeping its centre where it can.</summary>
    private void SetCropRatio(double? ratio, bool raw = false)
    {
        if (_editPreview is null) return;
        // -1 becomes the preview's own aspect unless raw is set.
        if (!raw && ratio is { } r && r == -1) ratio = _editPreview.PixelWidth / (double)_editPreview.PixelHeight;
        _cropRatio = ratio;
        HighlightRatio();
        if (ratio is not { } wanted) return;       // free: leave whatever they dragged

        var size = FrameSize;
        // Work out the largest rectangle of this shape that fits the picture.
        var h = wanted * size.Height / size.Width;  // ratio is width/height on screen
        double w = 1, hh = 1 / h;
        if (hh > 1) { hh = 1; w = h; }

        // The old centre is kept and then clamped so the new rectangle stays inside 0 to 1.
        var centre = new Point(_crop.X + _crop.Width / 2, _crop.Y + _crop.Height / 2);
        var left = Math.Clamp(centre.X - w / 2, 0, 1 - w);
        var top = Math.Clamp(centre.Y - hh / 2, 0, 1 - hh);
        _crop = new(left, top, w, hh);
        LayoutCrop();
    }

    private void HighlightRatio()
    {
        foreach (var button in _ratioButtons)
        {
            // Free is lit only when no ratio is set. Other buttons match within .001 because
            // ratios are doubles, and Original is compared through the preview's aspect.
            var current = button.Tag is null
                ? _cropRatio is null
                : button.Tag is double ratio && _cropRatio is { } c && _editPreview is not null &&
                  Math.Abs((ratio == -1 ? _editPreview.PixelWidth / (double)_editPreview.PixelHeight : ratio) - c) < .001;
            button.Foreground = Res(current ? "Accent" : "Text");
        }
    }

    /// <summary>The zoom that keeps a straightened picture from showing its transparent corners.</summary>
    private static double CoverScale(double w, double h, double degrees)
    {
        // Abs makes the sign of the angle irrelevant. The result is the rotated picture's bounding
        // box divided by its own sides, taking the larger factor, e.g. 10° on a square gives 0.985
        // + 0.174 = 1.158.
        var r = Math.Abs(degrees) * Math.PI / 180;
        var cos = Math.Cos(r);
        var sin = Math.Sin(r);
        return Math.Max((w * cos + h * sin) / w, (w * sin + h * cos) / h);
    }
}
