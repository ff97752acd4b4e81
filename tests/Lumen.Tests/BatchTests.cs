/*
 * Tests that Batch.Plan turns media files and BatchOptions into BatchItem destinations for
 * converting or renaming, and that Batch.RenameInPlace carries a plan out on disk. Each test works
 * in its own temporary folder, deleted with its contents in Dispose. Make builds the MediaFile
 * inputs there, and RenameInPlace returns the moves it made and the names it could not place.
 */
using Xunit;

namespace Lumen.Tests;

public sealed class BatchTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lumen-batch-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a real file before wrapping it. The content lets the rename tests tell files apart
    /// after they move.
    /// </summary>
    MediaFile Make(string name, string content = "")
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return MediaFile.From(new FileInfo(path));
    }

    [Theory]
    [InlineData(true, BatchFormat.Jpeg, "Converted/a.jpg")]
    [InlineData(false, BatchFormat.Png, "a.png")]
    public void ConvertingPlansOnlyPhotosWithTheNewExtension(bool intoSubfolder, BatchFormat format, string expected)
    {
        var photo = Make("a.bmp");
        var options = new BatchOptions { Format = format, IntoSubfolder = intoSubfolder };

        // The mp4 is passed too, so the single result shows that videos are left out of
        // conversion.
        var plan = Batch.Plan([photo, Make("clip.mp4")], options);

        var item = Assert.Single(plan);
        Assert.Equal(photo, item.File);
        Assert.Equal(Path.Combine(_dir, expected), item.Destination);
    }

    [Fact]
    public void ConvertingBesideTheOriginalNeverPlansOntoIt()
    {
        // With the default format the planned name is the source's own, so the test expects a "
        // (2)" suffix instead.
        var item = Assert.Single(Batch.Plan([Make("a.jpg")], new BatchOptions { IntoSubfolder = false }));

        Assert.Equal(Path.Combine(_dir, "a (2).jpg"), item.Destination);
    }

    [Fact]
    public void NameAndNumberPadsAndNeverTakesAnOutsidersName()
    {
        // A file outside the run already holds number 002, so the plan must step around it. The
        // expected names also show the base name trimmed and MOV lowercased.
        Make("Trip 002.jpg", "not part of the run");
        var options = new BatchOptions { Convert = false, Rename = true, Style = RenameStyle.NameNumber, BaseName = " Trip " };

        var plan = Batch.Plan([Make("x.jpg"), Make("y.jpg"), Make("z.MOV")], options);

        Assert.Equal(new[] { "Trip 001.jpg", "Trip 002 (2).jpg", "Trip 003.mov" }, plan.Select(p => Path.GetFileName(p.Destination)));
    }

    [Fact]
    public void RenamingInPlaceSwapsTwoNames()
    {
        var options = new BatchOptions { Convert = false, Rename = true, Style = RenameStyle.NameNumber, BaseName = "Trip" };
        var plan = Batch.Plan([Make("Trip 002.jpg", "second"), Make("Trip 001.jpg", "first")], options);

        // Each file's target is the other's current name, so the assertions check that neither
        // content is lost and that no extra file is left behind.
        var (moved, failed) = Batch.RenameInPlace(plan, null);

        Assert.Equal(2, moved.Count);
        Assert.Empty(failed);
        Assert.Equal("second", File.ReadAllText(Path.Combine(_dir, "Trip 001.jpg")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(_dir, "Trip 002.jpg")));
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void RenamingInPlaceTellsWhereAFileIsLeftWhenItsNameIsTaken()
    {
        var a = Make("a.jpg", "a");
        // b.jpg is planned onto a's path while a is planned into a folder that doesn't exist, so a
        // can't move. The test expects a reported as failed, and expects its moved entry to say
        // where its content is.
        var plan = new List<BatchItem> { new(Make("b.jpg"), a.Path), new(a, Path.Combine(_dir, "missing", "x.jpg")) };

        var (moved, failed) = Batch.RenameInPlace(plan, null);

        Assert.Equal(new[] { "a.jpg" }, failed);
        Assert.Equal("a", File.ReadAllText(Assert.Single(moved, m => m.from == a.Path).to));
    }
}
