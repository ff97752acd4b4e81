/*
 * Tests that FolderBookmark saves a file name and index into a folder and reads back the latest
 * one, or null when nothing usable is there.
 */
using Xunit;

namespace Lumen.Tests;

public sealed class FolderBookmarkTests
{
    readonly string _folder = Directory.CreateDirectory(Path.Combine(TestFolder.Root, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void ReadGivesBackTheLastSave()
    {
        new FolderBookmark("IMG_0001.jpg", 0).Save(_folder);
        new FolderBookmark("IMG_0042.jpg", 41).Save(_folder);

        Assert.Equal(new FolderBookmark("IMG_0042.jpg", 41), FolderBookmark.Read(_folder));
    }

    [Theory]
    [InlineData(null)]            // never bookmarked
    [InlineData("not a bookmark")] // unreadable
    public void ReadWithoutAUsableBookmarkIsNull(string? content)
    {
        if (content != null)
        {
            new FolderBookmark("a.jpg", 1).Save(_folder);
            // Saving is expected to create exactly one file, which is then overwritten with text
            // that isn't a bookmark.
            var file = Assert.Single(Directory.GetFiles(_folder));
            File.WriteAllText(file, content);
        }

        Assert.Null(FolderBookmark.Read(_folder));
    }
}
