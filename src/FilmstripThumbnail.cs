/*
 * Shows a small picture of a MediaFile, loading it on a thread-pool task whenever File or
 * DecodeSize changes. Both properties share one change handler. It clears the old picture,
 * captures the file and size, and after the await sets Source only if neither property has changed
 * meanwhile. Photos are decoded by WPF at the requested size and turned upright, while videos use
 * the Windows shell thumbnail. Failures go to the debug log and leave the image empty.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Lumen;

/// <summary>
/// The small picture of one file in the filmstrip, grid and duplicate tiles. It loads off the UI thread
/// at DecodeSize and drops a result that arrives after the tile has moved on to another file.
/// </summary>
public class FilmstripThumbnail : Image
{
    public static readonly DependencyProperty FileProperty = DependencyProperty.Register(
        nameof(File), typeof(MediaFile), typeof(FilmstripThumbnail), new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty DecodeSizeProperty = DependencyProperty.Register(
        nameof(DecodeSize), typeof(int), typeof(FilmstripThumbnail), new PropertyMetadata(160, OnChanged));

    public MediaFile? File
    {
        get => (MediaFile?)GetValue(FileProperty);
        set => SetValue(FileProperty, value);
    }

    /// <summary>Pixels along the picture's shorter side.</summary>
    public int DecodeSize
    {
        get => (int)GetValue(DecodeSizeProperty);
        set => SetValue(DecodeSizeProperty, value);
    }

    static async void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thumb = (FilmstripThumbnail)d;
        // Clearing first means a tile given another file shows nothing, not the previous file's
        // picture, while the new one loads.
        thumb.Source = null;
        if (thumb.File is not { } file) return;

        // Captured before the await, so a later change to either property marks this result as
        // stale.
        int size = thumb.DecodeSize;
        try
        {
            BitmapSource bmp = await Task.Run(() => file.IsVideo ? VideoAsync(file.Path, size) : Task.FromResult(Photo(file.Path, size)));
            // Each change starts its own handler, so if File switches from A to B while A decodes,
            // this check fails, A's picture is dropped, and B's call sets the picture.
            if (Equals(thumb.File, file) && thumb.DecodeSize == size) thumb.Source = bmp;
        }
        catch (Exception ex)
        {
            MainWindow.Debug($"thumbnail {file.Name}: {ex.Message}");
        }
    }

    static BitmapSource Photo(string path, int size)
    {
        using var stream = System.IO.File.OpenRead(path);
        // This pass reads only the header and metadata to get the orientation and pixel size,
        // without decoding the pixels.
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        ushort orientation = ImageLoader.Orientation(frame);
        bool portrait = frame.PixelWidth < frame.PixelHeight;

        // The same stream is decoded again, so it is rewound, and OnLoad reads it fully before the
        // using disposes it.
        stream.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Fixes the shorter side at size and keeps the aspect ratio: a 4000×3000 landscape at 160
        // decodes to about 213×160.
        if (portrait) bmp.DecodePixelWidth = size; else bmp.DecodePixelHeight = size;
        bmp.StreamSource = stream;
        bmp.EndInit();
        return ImageLoader.Upright(bmp, orientation);
    }

    // Windows' own video thumbnail, the one Explorer shows.
    static async Task<BitmapSource> VideoAsync(string path, int size)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using StorageItemThumbnail thumbnail = await file.GetThumbnailAsync(ThumbnailMode.VideosView, (uint)size);
        using Stream stream = thumbnail.AsStreamForRead();
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();
        // Frozen so a bitmap made on the pool thread can be set as Source on the UI thread.
        bmp.Freeze();
        return bmp;
    }
}
