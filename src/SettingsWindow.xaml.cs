/*
 * Backs the settings dialog. The constructor copies a Settings object into check boxes and two
 * number boxes. Typing in the search box shows only the cards and rows whose text contains the
 * query. Save checks both numbers and closes the dialog only when they are in range. The caller
 * then uses ApplyTo to copy the choices back. ApplyTo writes whatever interval and quality are
 * held in the two fields, so it depends on the constructor or a successful TryReadValues having
 * set them.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Lumen;

/// <summary>The Lumen settings dialog, with a search box that filters its rows.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Slideshow seconds (1 to 60) and JPEG quality (1 to 100). Set by the constructor's clamp and
    /// by TryReadValues, and read by ApplyTo.
    /// </summary>
    int _interval;
    int _quality;
    internal bool ShowDetails => DetailsSetting.IsChecked == true;

    public SettingsWindow(Settings settings)
    {
        InitializeComponent();

        FilmstripSetting.IsChecked = settings.ShowFilmstrip;
        DetailsSetting.IsChecked = settings.ShowDetails;
        LocationSetting.IsChecked = settings.ShowLocation;
        EnlargeSetting.IsChecked = settings.EnlargeSmallImages;
        // Checked only for DateNewest; any other sort mode shows unchecked, and ApplyTo then saves
        // it as Name.
        SortSetting.IsChecked = settings.Sort == SortMode.DateNewest;
        MutedSetting.IsChecked = settings.Muted;
        LoopSetting.IsChecked = settings.LoopVideos;
        NextSetting.IsChecked = settings.PlayNextVideo;
        HardwareSetting.IsChecked = settings.HardwareDecoding;
        UpdatesSetting.IsChecked = settings.CheckForUpdates;
        // Clamping keeps out-of-range stored values from reaching the boxes: a stored 0 shows as 1
        // and 90 as 60.
        _interval = Math.Clamp(settings.SlideshowSeconds, 1, 60);
        _quality = Math.Clamp(settings.JpegQuality, 1, 100);
        IntervalSetting.Text = _interval.ToString();
        QualitySetting.Text = _quality.ToString();

        // The title bar needs a native window handle, which exists only once SourceInitialized
        // fires.
        SourceInitialized += (_, _) => Native.StyleTitleBar(new WindowInteropHelper(this).Handle);
        // Trimming makes " loop " filter like "loop"; an empty query shows every card again.
        SettingsSearch.TextChanged += (_, _) => FilterSettings(SettingsSearch.Text.Trim());
        Loaded += (_, _) => SettingsSearch.Focus();

    }

    void FilterSettings(string query)
    {
        // Counts shown cards so the no-match message appears only when all of them are hidden.
        int visibleCards = 0;
        foreach (Border card in SettingsCards.Children.OfType<Border>())
        {
            // A card whose child is a DockPanel is a single row, matched and hidden as a whole.
            if (card.Child is DockPanel row)
            {
                bool match = query.Length == 0 || RowText(row).Contains(query, StringComparison.OrdinalIgnoreCase);
                foreach (FrameworkElement part in row.Children.OfType<FrameworkElement>())
                    part.Visibility = Visibility.Visible;
                card.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match) visibleCards++;
                continue;
            }
            // A card whose child is not a Panel yields no rows, so it ends up collapsed while a
            // query is active or not.
            var parts = card.Child is Panel section
                ? section.Children.OfType<FrameworkElement>().ToList()
                : new List<FrameworkElement>();
            string heading = parts.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
            // A heading match keeps every row in that section; an empty query never counts as a
            // heading match.
            bool keepHeading = query.Length > 0 && heading.Contains(query, StringComparison.OrdinalIgnoreCase);
            int rows = 0;
            foreach (FrameworkElement part in parts)
            {
                // Every TextBlock directly in the section, the heading included, is skipped, so it
                // is neither hidden nor counted.
                if (part is TextBlock) continue;
                // A row matches on its own label alone, not any interactive text it contains.
                string rowText = RowText(part);
                bool match = query.Length == 0 || keepHeading || rowText.Contains(query, StringComparison.OrdinalIgnoreCase);
                part.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match) rows++;
            }
            card.Visibility = rows > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (rows > 0) visibleCards++;
        }
        SettingsNoMatch.Visibility = visibleCards == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Walks the logical tree depth first and joins string content and TextBlock text with spaces.
    /// Underscores are dropped because WPF uses them as access-key markers, so "_Loop videos"
    /// matches "loop videos".
    /// </summary>
    static string RowText(DependencyObject d)
    {
        var parts = new List<string>();
        void gather(DependencyObject node)
        {
            if (node is ContentControl { Content: string s }) parts.Add(s.Replace("_", ""));
            else if (node is TextBlock { } tb) parts.Add(tb.Text);
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) gather(child);
        }
        gather(d);
        return string.Join(" ", parts);
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // On bad input the dialog stays open with the message shown.
        if (!TryReadValues()) return;
        DialogResult = true;
    }

    bool TryReadValues()
    {
        // "abc", "0" and "61" fail; "30" passes and is stored in the field.
        if (!int.TryParse(IntervalSetting.Text, out _interval) || _interval < 1 || _interval > 60)
        {
            ValidationMessage.Text = "Enter a slideshow delay from 1 to 60 seconds.";
            IntervalSetting.Focus();
            return false;
        }
        if (!int.TryParse(QualitySetting.Text, out _quality) || _quality < 1 || _quality > 100)
        {
            ValidationMessage.Text = "Enter a JPEG quality from 1 to 100.";
            QualitySetting.Focus();
            return false;
        }
        // Clears a message left from an earlier failed attempt.
        ValidationMessage.Text = "";
        return true;
    }

    /// <summary>Writes the dialog's values into the given settings object.</summary>
    internal void ApplyTo(Settings settings)
    {
        // IsChecked is a nullable bool; comparing with true turns the indeterminate state into
        // false.
        settings.ShowFilmstrip = FilmstripSetting.IsChecked == true;
        settings.ShowDetails = ShowDetails;
        settings.ShowLocation = LocationSetting.IsChecked == true;
        settings.EnlargeSmallImages = EnlargeSetting.IsChecked == true;
        settings.Sort = SortSetting.IsChecked == true ? SortMode.DateNewest : SortMode.Name;
        settings.Muted = MutedSetting.IsChecked == true;
        settings.LoopVideos = LoopSetting.IsChecked == true;
        settings.PlayNextVideo = NextSetting.IsChecked == true;
        settings.HardwareDecoding = HardwareSetting.IsChecked == true;
        settings.CheckForUpdates = UpdatesSetting.IsChecked == true;
        // These are the numbers from the constructor or from the last successful TryReadValues.
        settings.SlideshowSeconds = _interval;
        settings.JpegQuality = _quality;
    }
}
