/*
 * Lets the user convert photos, rename files, or do both, applied either to a selection of more
 * than one file or to everything in view. Every control change goes through Changed, which copies
 * the controls into the shared Options object, updates enabled panels, labels and the run button,
 * and restarts a 250 ms timer. When the timer fires, a preview is planned off the UI thread from a
 * cloned snapshot of Options. Running re-reads and validates the options, plans the whole file
 * list and passes the items to the caller's Runner with a progress reporter. A null result closes
 * the dialog with success; otherwise the message stays on screen and Cancel becomes Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Lumen;

/// <summary>The convert & rename dialog.</summary>
public partial class BatchWindow : Window
{
	private readonly IReadOnlyList<MediaFile> _selected;
	private readonly IReadOnlyList<MediaFile> _all;
	/// <summary>
	/// Each Changed call stops and restarts this timer, so the preview is only replanned 250 ms
	/// after the last change in a burst.
	/// </summary>
	private readonly DispatcherTimer _previewDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
	public BatchOptions Options { get; } = new();

	/// <summary>Asked for on run. Receives the planned work, returns a failure message or null.</summary>
	public Func<List<BatchItem>, BatchOptions, IProgress<double>, Task<string?>>? Runner { get; set; }

	public BatchWindow(IReadOnlyList<MediaFile> selected, IReadOnlyList<MediaFile> all, int jpegQuality)
	{
		InitializeComponent();
		_selected = selected;
		_all = all;
		// The window handle exists only once the native window is created, so title bar styling
		// waits for SourceInitialized.
		SourceInitialized += (_, _) => Native.StyleTitleBar(new WindowInteropHelper(this).Handle);

		ScopeSelected.Content = $"{selected.Count} selected";
		ScopeAll.Content = $"Everything in view ({all.Count})";

		// The selection is only offered when more than one file is selected; otherwise everything in view is used.
		ScopeSelected.Visibility = selected.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
		(selected.Count > 1 ? ScopeSelected : ScopeAll).IsChecked = true;

		ConvertOn.IsChecked = true;
		FormatJpeg.IsChecked = true;
		// An out-of-range starting quality is pulled into range, so 0 shows as 1 and 150 shows as
		// 100.
		QualityInput.Text = Math.Clamp(jpegQuality, 1, 100).ToString();
		ShrinkOn.IsChecked = false;
		MaxSideInput.Text = "2048";

		IntoFolder.IsChecked = true;
		RenameOn.IsChecked = false;
		StyleDate.IsChecked = true;
		BaseNameInput.Text = "Photo";

		// One handler for every choice and box.
		foreach (Control control in new Control[]
		         {
			         ScopeSelected, ScopeAll, ConvertOn, FormatJpeg, FormatPng, ShrinkOn, IntoFolder,
			         BesideOriginals, RenameOn, StyleDate, StyleDateNumber, StyleName
		         })
		{
			// Radio buttons only need Checked, because switching a grouped radio off turns another
			// on, which raises its own Checked; check boxes also need Unchecked.
			switch (control)
			{
				case RadioButton radio: radio.Checked += (_, _) => Changed(); break;
				case CheckBox check:
					check.Checked += (_, _) => Changed();
					check.Unchecked += (_, _) => Changed();
					break;
			}
		}

		foreach (var box in new[] { QualityInput, MaxSideInput, BaseNameInput })
			box.TextChanged += (_, _) => Changed();

		_previewDelay.Tick += async (_, _) =>
		{
			// Stopping first makes the timer fire once per burst of changes instead of repeating
			// every 250 ms.
			_previewDelay.Stop();
			await RefreshPreviewAsync();
		};

		RunButton.Click += async (_, _) => await RunAsync();

		// Changed returns early until this flag is set, and the call that follows builds the
		// initial labels, button and preview.
		_ready = true;
		Changed();
	}

	private bool _ready;
	/// <summary>
	/// Raised by each preview refresh so that only the newest plan is drawn.
	/// </summary>
	private int _previewVersion;

	/// <summary>Which photos the options apply to.</summary>
	public IReadOnlyList<MediaFile> Files
		=> ScopeSelected.IsChecked == true ? _selected : _all;

	/// <summary>Updates the labels and the run button, then schedules a new preview.</summary>
	private void Changed()
	{
		if (!_ready)
			return;

		ReadOptions();

		ConvertOptions.IsEnabled = Options.Convert;
		ConvertOptions.Opacity = Options.Convert ? 1 : .45;
		RenameOptions.IsEnabled = Options.Rename;
		RenameOptions.Opacity = Options.Rename ? 1 : .45;

		QualityLabel.Visibility = QualityInput.Visibility = Options.Format == BatchFormat.Jpeg
			? Visibility.Visible
			: Visibility.Collapsed;
		BaseNameInput.Visibility = Options.Style == RenameStyle.NameNumber ? Visibility.Visible : Visibility.Collapsed;

		RenameNote.Text = Options.Convert
			? "The new names go on the copies."
			: "Renames the files themselves. Undo (Ctrl+Z) puts the old names back.";

		// Conversion counts only photos while renaming counts every file, so 10 files with 3
		// videos read as "Convert 7 files" or "Rename 10 files".
		int photos = Files.Count(f => !f.IsVideo);
		int files = Options.Convert ? photos : Files.Count;
		string noun = files == 1 ? "1 file" : $"{files} files";

		RunButton.Content = Options.Convert && Options.Rename
			? "Convert and rename " + noun
			: Options.Convert
				? "Convert " + noun
				: Options.Rename
					? "Rename " + noun
					: "Choose something to do";

		// Validate runs twice: once to gate the button, and again to fetch the message text.
		RunButton.IsEnabled = (Options.Convert || Options.Rename) && files > 0 && Validate(out _);
		Message.Text = Validate(out string problem) ? "" : problem;

		// Debounced, so typing doesn't replan on every keystroke.
		_previewDelay.Stop();
		_previewDelay.Start();
	}

	/// <summary>Copies what the boxes say, clamps nothing delicate, just reads.</summary>
	private void ReadOptions()
	{
		Options.Convert = ConvertOn.IsChecked == true;
		Options.Format = FormatPng.IsChecked == true ? BatchFormat.Png : BatchFormat.Jpeg;
		// Unparsable text becomes 0, which fails the range checks in Validate; MaxSide stays null
		// when shrinking is off, so no size check applies then.
		Options.Quality = int.TryParse(QualityInput.Text, out int q) ? q : 0;
		Options.MaxSide = ShrinkOn.IsChecked == true
			? (int.TryParse(MaxSideInput.Text, out int side) ? side : 0)
			: null;
		Options.IntoSubfolder = IntoFolder.IsChecked == true;

		Options.Rename = RenameOn.IsChecked == true;
		Options.Style = StyleDateNumber.IsChecked == true
			? RenameStyle.DateNumber
			: StyleName.IsChecked == true
				? RenameStyle.NameNumber
				: RenameStyle.DateTaken;
		Options.BaseName = BaseNameInput.Text;
	}

	/// <summary>Explains the first thing wrong, empty string when there's nothing.</summary>
	private bool Validate(out string problem)
	{
		problem = "";
		// Only the first problem found is reported, and quality is checked only for JPEG
		// conversion, so a bad quality value is ignored when PNG is chosen.
		if (Options.Convert && Options.Format == BatchFormat.Jpeg && Options.Quality is < 1 or > 100)
			problem = "JPEG quality goes from 1 to 100.";
		else if (Options.Convert && Options.MaxSide is { } side && side is < 64 or > 30000)
			problem = "Enter a longest side from 64 to 30000 pixels.";
		else if (Options.Rename && Options.Style == RenameStyle.NameNumber && string.IsNullOrWhiteSpace(Options.BaseName))
			problem = "Type a name for the files.";

		return problem.Length == 0;
	}

	/// <summary>A few lines showing what the first files become. Version-guarded, so a slow replan can't clobber a newer one.</summary>
	private async Task RefreshPreviewAsync()
	{
		// The version is taken before the await; if a newer refresh has started in the meantime,
		// this result is dropped.
		int version = ++_previewVersion;
		// The preview plans at most 400 files to keep the background work small, and it shows only
		// five rows.
		var files = Files.Take(400).ToList();
		// The snapshot keeps the background plan from reading Options while the UI thread changes
		// it.
		var options = Clone(Options);
		var plan = await Task.Run(() => Batch.Plan(files, options));
		if (version != _previewVersion)
			return;

		PreviewRows.Children.Clear();
		if (!options.Convert && !options.Rename)
		{
			PreviewRows.Children.Add(Row("Nothing to do yet", ""));
			return;
		}

		foreach (var item in plan.Take(5))
		{
			// Moved out of its folder into Converted when the subfolder option is on.
			string target = options.Convert && options.IntoSubfolder
				? Path.Combine(Batch.SubfolderName, Path.GetFileName(item.Destination))
				: Path.GetFileName(item.Destination);
			PreviewRows.Children.Add(Row(item.File.Name, target));
		}

		// The remainder is counted from the full list, not from the 400 planned, so 1000 photos to
		// convert show five rows and "and 995 more".
		int photos = Options.Convert ? Files.Count(f => !f.IsVideo) : Files.Count;
		int shown = Math.Min(5, plan.Count);
		int more = photos - shown;
		if (more > 0)
			PreviewRows.Children.Add(new System.Windows.Controls.TextBlock
			{
				Text = $"and {more} more",
				Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
				Margin = new Thickness(0, 4, 0, 0)
			});
	}

	/// <summary>
	/// Builds three columns: the source name, a 28-pixel arrow column and the destination; the
	/// arrow is left blank when there is no destination, as in the "Nothing to do yet" row.
	/// </summary>
	private FrameworkElement Row(string from, string to)
	{
		var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 2, 0, 2) };
		grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(28) });
		grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

		grid.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = from,
			Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
			TextTrimming = TextTrimming.CharacterEllipsis
		});

		var arrow = new System.Windows.Controls.TextBlock
		{
			Text = to.Length > 0 ? "→" : "",
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			Foreground = (System.Windows.Media.Brush)FindResource("Muted")
		};
		System.Windows.Controls.Grid.SetColumn(arrow, 1);
		grid.Children.Add(arrow);

		var dest = new System.Windows.Controls.TextBlock { Text = to, TextTrimming = TextTrimming.CharacterEllipsis };
		System.Windows.Controls.Grid.SetColumn(dest, 2);
		grid.Children.Add(dest);
		return grid;
	}

	/// <summary>
	/// Copies each option the dialog reads, so any new option must be added here or neither
	/// previews nor runs will see it.
	/// </summary>
	private static BatchOptions Clone(BatchOptions o) => new()
	{
		Convert = o.Convert,
		Format = o.Format,
		Quality = o.Quality,
		MaxSide = o.MaxSide,
		IntoSubfolder = o.IntoSubfolder,
		Rename = o.Rename,
		Style = o.Style,
		BaseName = o.BaseName
	};

	/// <summary>Runs the job, shows progress, closes on success so the caller can reload.</summary>
	private async Task RunAsync()
	{
		ReadOptions();
		if (!Validate(out string problem))
		{
			Message.Text = problem;
			return;
		}

		if (Runner is null)
			return;

		// During the run only a failure re-enables a control, namely Cancel relabelled Close; Run
		// stays disabled after a failure.
		RunButton.IsEnabled = CancelButton.IsEnabled = false;
		ConvertOn.IsEnabled = RenameOn.IsEnabled = false;
		Progress.Visibility = Visibility.Visible;
		Message.Text = "Working…";

		var options = Clone(Options);
		// Unlike the preview, the run plans every file in scope.
		var files = Files.ToList();
		var items = await Task.Run(() => Batch.Plan(files, options));

		// A Progress created on the UI thread posts its callbacks back to that thread, so the
		// Runner can report from any thread.
		var progress = new Progress<double>(p => Progress.Value = p);
		string? failure = await Runner(items, options, progress);
		if (failure is not null)
		{
			Message.Text = failure;
			CancelButton.IsEnabled = true;
			CancelButton.Content = "Close";
			return;
		}

		try
		{
			// Setting DialogResult throws InvalidOperationException when the window was not opened
			// with ShowDialog, so Close is used instead.
			DialogResult = true;
		}
		catch (InvalidOperationException)
		{
			Close();
		}
	}
}
