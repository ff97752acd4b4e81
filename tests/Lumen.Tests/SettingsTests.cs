/*
 * Tests that Settings round-trips through settings.json, with unset window values reading back as
 * NaN. It also checks that a missing or unparseable file gives defaults, with IsNew true only when
 * there is no file.
 */
using Xunit;

namespace Lumen.Tests;

[Collection(TestFolder.Shared)]
public sealed class SettingsTests
{
    static string FilePath => Path.Combine(Settings.Folder, "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        new Settings { Top = 40, Width = 900, Sort = SortMode.DateNewest, Theme = "Paper", MoveTargets = ["/photos/best"] }.Save();

        var loaded = Settings.Load();

        Assert.True(double.IsNaN(loaded.Left));
        Assert.Equal(40, loaded.Top);
        Assert.Equal(900, loaded.Width);
        Assert.Equal(SortMode.DateNewest, loaded.Sort);
        Assert.Equal("Paper", loaded.Theme);
        Assert.Equal("/photos/best", Assert.Single(loaded.MoveTargets));
        Assert.False(loaded.IsNew);
    }

    [Theory]
    [InlineData(null, true)]            // first run: no file yet
    [InlineData("{ \"Width\": ", false)] // unreadable: defaults, but not a first run
    public void MissingOrBrokenFileGivesDefaults(string? content, bool isNew)
    {
        Directory.CreateDirectory(Settings.Folder);
        // Both branches are needed because a file saved by another test in the shared collection
        // may already be there.
        if (content is null) File.Delete(FilePath);
        else File.WriteAllText(FilePath, content);

        var loaded = Settings.Load();

        Assert.Equal(1280, loaded.Width);
        Assert.True(double.IsNaN(loaded.Top));
        Assert.Equal(isNew, loaded.IsNew);
    }
}
