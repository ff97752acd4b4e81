using System;
using System.Collections.Generic;
using System.IO;

namespace Lumen;

/// <summary>One media file found by a scan</summary>
public sealed record MediaFile(string Path, string Name, DateTime Modified, bool IsVideo)
{
    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico", ".heic", ".heif", ".avif", ".jxr", ".wdp",
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".raf", ".pef",
        ".srw", ".3fr", ".erf", ".kdc", ".mrw", ".x3f", ".rwl", ".iiq"
    };

    /// <summary>
    /// A subset of ImageExtensions: a raw file is scanned as an image, and this set only marks it
    /// as raw.
    /// </summary>
    public static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".raf", ".pef",
        ".srw", ".3fr", ".erf", ".kdc", ".mrw", ".x3f", ".rwl", ".iiq"
    };

    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp" };

    /// <summary>Caps a subfolder scan to this many files, so it never grinds forever</summary>
    public const int MaxRecursiveFiles = 100_000;

    public static bool IsMedia(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        return ImageExtensions.Contains(ext) || VideoExtensions.Contains(ext);
    }

    /// <summary>
    /// The timestamp is the UTC last-write time, not the date taken. A file counts as a video by
    /// its extension alone.
    /// </summary>
    public static MediaFile From(FileInfo f) =>
        new(f.FullName, f.Name, f.LastWriteTimeUtc, VideoExtensions.Contains(f.Extension));

    /// <summary>Lists a folder's media, optionally including subfolders</summary>
    public static List<MediaFile> Scan(string folder, bool includeSubfolders = false)
    {
        List<MediaFile> files = [];
        // Hidden and system files are skipped, and folders that can't be opened are passed over
        // instead of throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = includeSubfolders, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        foreach (var info in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            if (!IsMedia(info.Name)) continue;
            files.Add(From(info));
            // The cap applies only to subfolder scans; a single folder is always listed in full.
            if (includeSubfolders && files.Count >= MaxRecursiveFiles) break;
        }
        return files;
    }

    /// <summary>Sorts by folder and name, natural-order so "2" comes before "10", or by date, newest first</summary>
    public static void SortList(List<MediaFile> list, SortMode mode)
    {
        // List.Sort isn't stable, so each order ends with a name comparison. That makes equal keys
        // come out the same every time.
        if (mode != SortMode.DateNewest)
            list.Sort((a, b) =>
            {
                // A path with no directory part sorts as an empty folder name.
                var byFolder = Native.StrCmpLogicalW(System.IO.Path.GetDirectoryName(a.Path) ?? "", System.IO.Path.GetDirectoryName(b.Path) ?? "");
                return byFolder != 0 ? byFolder : Native.StrCmpLogicalW(a.Name, b.Name);
            });
        else
            list.Sort((a, b) => { var c = b.Modified.CompareTo(a.Modified); return c != 0 ? c : Native.StrCmpLogicalW(a.Name, b.Name); });
    }
}

/// <summary>One labeled metadata line</summary>
public sealed record MetaRow(string Label, string Value);

/// <summary>A titled group of metadata lines</summary>
public sealed record MetaSection(string Title, List<MetaRow> Rows);

/// <summary>What one file's details read gives: its sections, in panel order</summary>
public sealed record MetaResult(List<MetaSection> Sections);
