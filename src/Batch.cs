/*
 * Turns a list of media files into a plan of destination paths, then carries that plan out, either
 * by encoding each image as a new JPEG or PNG (Convert) or by moving the files to their new names
 * (RenameInPlace). Plan has to run first; the item order and names it picks are what the other two
 * act on. Plan's name choices rest on three sets built inside one call: paths already claimed, the
 * run's own source paths, and per-day counters.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lumen;

public sealed class BatchOptions {
    /// <summary>
    /// When false, Plan keeps videos and each file's own extension.
    /// </summary>
    public bool Convert { get; set; } = true;               // false = rename only
    public BatchFormat Format { get; set; } = BatchFormat.Jpeg;
    public int Quality { get; set; } = 90;
    /// <summary>
    /// Caps the longest side: 4000×3000 with 2048 gives k = 0.512, so the output is 2048×1536.
    /// </summary>
    public int? MaxSide { get; set; } = 2048;                // null = keep original size
    public bool IntoSubfolder { get; set; } = true;

    public bool Rename { get; set; }
    public RenameStyle Style { get; set; }
    public string BaseName { get; set; } = "Photo";
}

public sealed record BatchItem(MediaFile File, string Destination);

public static class Batch {
    public const string SubfolderName = "Converted";

    /// <summary>
    /// Builds the run plan: which files, where they go, what they're called. When
    /// naming by date, order follows date taken, so the first photo you shot comes first.
    /// </summary>
    public static List<BatchItem> Plan(IReadOnlyList<MediaFile> files, BatchOptions o) {
        // Only still images are converted, so videos drop out of a conversion plan.
        var list = o.Convert ? files.Where(f => !f.IsVideo).ToList() : files.ToList();
        var taken = new Dictionary<MediaFile, DateTime>();
        if (o.Rename && o.Style != RenameStyle.NameNumber) {
            // Files with no readable date taken fall back to their modified time, shown in local
            // time.
            foreach (var f in list) taken[f] = Metadata.ReadDateTaken(f.Path) ?? f.Modified.ToLocalTime();
            // The name tie-break keeps photos with identical timestamps in a repeatable order.
            list = list.OrderBy(f => taken[f]).ThenBy(f => f.Name).ToList();
        }

        // Every destination claimed so far in this run, compared case-insensitively as Windows
        // paths are, so no two items get the same name.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // In rename-only mode, a name held by another file in this run does not count as taken,
        // because that file is moved away too.
        var sources = new HashSet<string>(list.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var daily = new Dictionary<string, int>();
        // Digits in numbered names are at least 3: 12 files gives "Photo 001", while 1500 files
        // gives "Photo 0001".
        int width = Math.Max(3, list.Count.ToString().Length);
        var plan = new List<BatchItem>(list.Count);
        int n = 0;

        foreach (var f in list) {
            n++;
            string dir = Path.GetDirectoryName(f.Path)!;
            if (o.Convert && o.IntoSubfolder) dir = Path.Combine(dir, SubfolderName);

            string ext = o.Convert ? (o.Format == BatchFormat.Jpeg ? ".jpg" : ".png")
                                   : Path.GetExtension(f.Path).ToLowerInvariant();
            string stem = Path.GetFileNameWithoutExtension(f.Name);

            if (o.Rename) {
                // DateNumber counts separately per day, so two shots from one day become
                // "2024-09-03 001" and "2024-09-03 002". NameNumber uses position in the list,
                // which is only sorted by date for the date styles.
                stem = o.Style switch {
                    RenameStyle.DateTaken => taken[f].ToString("yyyy-MM-dd HH.mm.ss"),
                    RenameStyle.DateNumber => $"{taken[f]:yyyy-MM-dd} {Next(daily, taken[f].ToString("yyyy-MM-dd")):000}",
                    _ => $"{Clean(o.BaseName)} {n.ToString().PadLeft(width, '0')}",
                };
            }

            // Renaming gives up each file's own name; a converted copy leaves the original where it is.
            string dest = Unique(dir, stem, ext, planned, o.Convert ? [] : sources, o.Convert ? "" : f.Path);
            plan.Add(new BatchItem(f, dest));
        }
        return plan;
    }

    // "daily" counter: 2024-09-03 001, 002, ...
    private static int Next(Dictionary<string, int> map, string key)
        => map[key] = (map.TryGetValue(key, out var v) ? v : 0) + 1;

    private static string Clean(string name) {
        var bad = Path.GetInvalidFileNameChars();
        name = new string(name.Trim().Where(c => !bad.Contains(c)).ToArray());
        return name.Length == 0 ? "Photo" : name;
    }

    /// <summary>First free name. Never clobbers a file that isn't part of this run.</summary>
    private static string Unique(string dir, string stem, string ext,
                                 HashSet<string> planned, HashSet<string> sources, string self) {
        // Tries "stem.ext", then "stem (2).ext", "stem (3).ext", and so on; planned.Add returning
        // false means an earlier item already took that name.
        for (int i = 1; ; i++) {
            string p = Path.Combine(dir, i == 1 ? stem + ext : $"{stem} ({i}){ext}");
            // A path is blocked only when a file exists there that is neither this item's own
            // source nor any source in the run.
            bool occupiedNow = File.Exists(p) && !p.Equals(self, StringComparison.OrdinalIgnoreCase)
                                              && !sources.Contains(p);
            if (!occupiedNow && planned.Add(p)) return p;
        }
    }

    /// <summary>Converts the plan to new files. Returns (saved, failed).</summary>
    public static (List<string> saved, List<string> failed) Convert(
            List<BatchItem> plan, BatchOptions o, IProgress<double>? progress) {
        var saved = new List<string>();
        var failed = new List<string>();

        for (int i = 0; i < plan.Count; i++) {
            var item = plan[i];
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);

                BitmapSource src = ImageLoader.Load(item.File.Path);
                // Downscales only; images already within the cap keep their size.
                if (o.MaxSide is { } cap && Math.Max(src.PixelWidth, src.PixelHeight) > cap) {
                    double k = cap / (double)Math.Max(src.PixelWidth, src.PixelHeight);
                    src = new TransformedBitmap(src, new ScaleTransform(k, k));   // one resample at final size
                }
                // Bgr32 is accepted as is, and anything else is flattened to 24-bit.
                if (o.Format == BatchFormat.Jpeg && src.Format != PixelFormats.Bgr24 && src.Format != PixelFormats.Bgr32)
                    src = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);   // JPEG can't store alpha

                BitmapEncoder encoder = o.Format == BatchFormat.Jpeg
                    ? new JpegBitmapEncoder { QualityLevel = Math.Clamp(o.Quality, 1, 100) }
                    : new PngBitmapEncoder();
                // Metadata may be null when none could be read, and the frame is then written
                // without it.
                encoder.Frames.Add(BitmapFrame.Create(src, thumbnail: null, CopyDetails(item.File.Path, o.Format), colorContexts: null));

                string part = item.Destination + ".part";
                // The final name only appears after the encoder has finished. File.Move throws if
                // the destination exists by now, and that lands in the failure branch.
                using (var fs = File.Create(part)) encoder.Save(fs);
                File.Move(part, item.Destination);
                // The copy keeps the source's modified time.
                File.SetLastWriteTimeUtc(item.Destination, item.File.Modified);
                saved.Add(item.Destination);
            } catch (Exception ex) {
                // Log the real cause; the caller only gets the file name.
                MainWindow.Debug($"batch convert {item.File.Name}: {ex.Message}");
                failed.Add(item.File.Name);
                // Removes any half-written temp file so a failed item leaves nothing behind.
                try { File.Delete(item.Destination + ".part"); } catch { }
            }
            progress?.Report((i + 1) / (double)Math.Max(1, plan.Count));
        }
        return (saved, failed);
    }

    /// <summary>
    /// Only the fields that survive a format change: date taken, camera, title, comment.
    /// GPS is not copied.
    /// </summary>
    private static BitmapMetadata? CopyDetails(string source, BatchFormat format) {
        try {
            using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                                               BitmapCacheOption.None);
            // Only the first frame's metadata is read.
            if (decoder.Frames[0].Metadata is not BitmapMetadata old) return null;

            var m = new BitmapMetadata(format == BatchFormat.Jpeg ? "jpg" : "png");
            // Each field is guarded on its own, so one unreadable field doesn't lose the others.
            try { if (old.DateTaken is { } d) m.DateTaken = d; } catch { }
            try { if (old.CameraManufacturer is { } v) m.CameraManufacturer = v; } catch { }
            try { if (old.CameraModel is { } v) m.CameraModel = v; } catch { }
            try { if (old.Title is { } v) m.Title = v; } catch { }
            try { if (old.Comment is { } v) m.Comment = v; } catch { }
            return m;
        } catch {
            // Any failure here just means the output has no copied details; the conversion itself
            // goes on.
            return null;
        }
    }

    /// <summary>
    /// Renames in place. Two-phase (temp name first) so swapping A.jpg and B.jpg
    /// can't overwrite either. Returns ([from,to][], failed names).
    /// </summary>
    public static (List<(string from, string to)> moved, List<string> failed)
            RenameInPlace(List<BatchItem> plan, IProgress<double>? progress) {
        var moved = new List<(string, string)>();
        var failed = new List<string>();
        var staged = new List<(BatchItem item, string temp)>();

        foreach (var item in plan) {
            // Ordinal comparison, so a change of case only is still carried out through the temp
            // name.
            if (item.File.Path.Equals(item.Destination, StringComparison.Ordinal)) continue;
            // The temp name sits in the same folder, with a random GUID and the original
            // extension.
            string temp = Path.Combine(Path.GetDirectoryName(item.File.Path)!,
                                       $".lumen-rename-{Guid.NewGuid():N}{Path.GetExtension(item.File.Path)}");
            // Every file leaves its original name before any file takes a new one, which is what
            // makes swaps work.
            try { File.Move(item.File.Path, temp); staged.Add((item, temp)); }
            catch { failed.Add(item.File.Name); }
        }
        for (int i = 0; i < staged.Count; i++) {
            var (item, temp) = staged[i];
            try { File.Move(temp, item.Destination); moved.Add((item.File.Path, item.Destination)); }
            catch { failed.Add(item.File.Name); try { File.Move(temp, item.File.Path); } catch { moved.Add((item.File.Path, temp)); } }
            // Progress covers only the staged items, not those skipped or failed in the first
            // pass.
            progress?.Report((i + 1) / (double)Math.Max(1, staged.Count));
        }
        return (moved, failed);
    }
}
