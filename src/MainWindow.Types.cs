using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lumen;

/// <summary>Main window: the single merged folder and its preview.</summary>
public partial class MainWindow : Window {
    private static readonly TimeSpan NetworkDeleteDelay = TimeSpan.FromSeconds(15);

    // The still pictures that can be turned outright: writable formats the
    // converter round-trips without generation loss.
    private static readonly HashSet<string> ResaveRotate = new(StringComparer.OrdinalIgnoreCase) { ".png", ".bmp" };

    // Playback rates offered for video: 0.25x steps from quarter to double,
    // then the usual fast jumps.
    private static readonly float[] Speeds = { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f, 4f };

    /// <summary>The "what's new" notes, newest first. Version is the release
    /// the note belongs to.</summary>
    private static readonly (string Version, (string Glyph, string Text)[] Changes)[] ReleaseNotes = {
        ("0.6", new (string, string)[] {
            ("\uE80A", "Grid view: press G to see the whole folder as big thumbnails."),
            ("\uE71C", "Filter bar: show only photos or videos, a star rating, a date range, or search by name."),
            ("\uE8C8", "Find near-duplicates: groups burst shots so you keep the best and clear the rest."),
            ("\uE8AB", "Batch convert and rename: HEIC to JPG, smaller copies for sharing, names by date taken."),
            ("\uE8C6", "Video: trim a clip, save a GIF, preview frames on the timeline, loop a section."),
            ("\uE7A7", "Undo button right on the message after delete, move, copy or rotate."),
        }),
    };

    // Restart the rescan countdown on the UI thread, so a burst of changes
    // leads to a single rescan.
    private void QueueRescan() {
        // This can be called from any thread, because the timer is only stopped and started inside
        // the dispatcher callback, on the window's thread.
        Dispatcher.BeginInvoke(new Action(() => {
            _rescanTimer.Stop();
            _rescanTimer.Start();
        }));
    }

    // One tile in grid view. Plain properties so Selected/IsCurrent can
    // drive bindings directly.
    internal sealed class GridItem : INotifyPropertyChanged {
        /// <summary>
        /// Each flag raises its events only when its value actually changes, so repeated
        /// assignments don't refresh bindings.
        /// </summary>
        private bool _selected, _current;
        private bool _multi;

        public GridItem(MediaFile file) => File = file;
        public MediaFile File { get; }
        public string Name => File.Name;
        public Visibility VideoBadge => File.IsVideo ? Visibility.Visible : Visibility.Collapsed;
        public double W { get; private set; }
        public double H { get; private set; }
        public Thickness Gap { get; private set; }
        public Geometry Clip { get; private set; }

        public bool Selected {
            get => _selected;
            set {
                if (_selected == value) return;
                _selected = value;
                Raise(nameof(Selected));
                // CheckBadge depends on the selected flag, so it is raised as well.
                Raise(nameof(CheckBadge));
            }
        }
        public bool IsCurrent {
            get => _current;
            set {
                if (_current == value) return;
                _current = value;
                Raise(nameof(IsCurrent));
            }
        }

        // The check badge is for multi-selection telling tiles apart. When
        // only one item is selected the highlight border already says which
        // one, and the badge is just noise over its thumbnail.
        public bool Multi {
            set {
                if (_multi == value) return;
                _multi = value;
                // Write-only; the value is read back only through CheckBadge.
                Raise(nameof(CheckBadge));
            }
        }
        public Visibility CheckBadge => _selected && _multi ? Visibility.Visible : Visibility.Collapsed;

        // The star rating, or empty when unrated. A string so the tile can
        // bind it straight to a TextBlock.
        private string _stars = "";
        public string Stars {
            get => _stars;
            set {
                if (_stars == value) return;
                _stars = value;
                Raise(nameof(Stars));
            }
        }

        /// <summary>Size the tile, and cut the picture off at rounded
        /// corners.</summary>
        public void Size(double w, double h, double gap) {
            // Only a change of width or height rebuilds the clip and raises change events, so
            // repeat calls with the same size cost nothing.
            if (w == W && h == H) return;
            W = w;
            H = h;
            // Each tile takes half the gap on every side, so two neighbours sit a full gap apart.
            Gap = new Thickness(gap / 2);
            // Leave room for the border drawn around the tile.
            Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, w - 8), Math.Max(0, h - 8)), 7, 7);
            // Frozen, so the geometry is immutable and bindings don't track it for changes.
            Clip.Freeze();
            Raise(nameof(W));
            Raise(nameof(H));
            Raise(nameof(Gap));
            Raise(nameof(Clip));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // One row in grid view.
    internal sealed record GridRow(GridItem[] Items);
    // One cell of the compare view: the file and the controls showing it.
    private sealed record CompareCell(MediaFile File, Border Frame, Image Picture, TextBlock Caption);

    // A step the undo button can reverse.
    private abstract record UndoStep(string Label);

    /// <summary>
    /// The label is what the undo button names. Both delete kinds share "delete", so the record
    /// type, not the label, tells them apart.
    /// </summary>
    private sealed record HeldDeleteStep(List<string> Paths) : UndoStep("delete");

    private sealed record RecycledStep(List<string> Paths) : UndoStep("delete");
    /// <summary>
    /// Each pair holds where a file was and where it went, which is enough to move it back.
    /// </summary>
    private sealed record MovedStep(List<(string From, string To)> Moves) : UndoStep("move");
    private sealed record CopiedStep(List<string> Created) : UndoStep("copy");
    private sealed partial record RotatedStep(string Path, int QuarterTurns) : UndoStep("rotate");
}
