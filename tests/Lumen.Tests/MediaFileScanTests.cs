/*
 * Tests that MediaFile.Scan picks media by file extension, marks videos and gives full paths. It
 * also checks that the scan goes into subfolders only when asked. Each instance works in a fresh
 * folder under TestFolder.Root, and Add creates any missing parent folders before writing its
 * one-character file.
 */
using Xunit;

namespace Lumen.Tests;

public sealed class MediaFileScanTests
{
    readonly string _folder = Directory.CreateDirectory(Path.Combine(TestFolder.Root, Guid.NewGuid().ToString("N"))).FullName;

    string Add(string relative)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void ScanFindsImagesAndVideosByExtensionOnly()
    {
        Add("beach.jpg");
        Add("scan.PNG");
        Add("holiday.mp4");
        Add("notes.txt");
        Add("README");
        // The hidden jpg is expected to be absent from the results, as are the files without a
        // media extension.
        File.SetAttributes(Add(".hidden.jpg"), FileAttributes.Hidden);

        // Sorted so that the assertions don't depend on the order of the scan.
        var found = MediaFile.Scan(_folder).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();

        Assert.Equal(["beach.jpg", "holiday.mp4", "scan.PNG"], found.Select(f => f.Name));
        Assert.Equal([false, true, false], found.Select(f => f.IsVideo));
        Assert.Equal(Path.Combine(_folder, "holiday.mp4"), found[1].Path);
    }

    [Theory]
    [InlineData(false, new[] { "top.jpg" })]
    [InlineData(true, new[] { "clip.mov", "deep.jpg", "top.jpg" })]
    public void ScanGoesIntoSubfoldersOnlyWhenAsked(bool includeSubfolders, string[] expected)
    {
        Add("top.jpg");
        Add(Path.Combine("2024", "deep.jpg"));
        Add(Path.Combine("2024", "June", "clip.mov"));

        var found = MediaFile.Scan(_folder, includeSubfolders);

        Assert.Equal(expected, found.Select(f => f.Name).Order(StringComparer.Ordinal));
    }
}
