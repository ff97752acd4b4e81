/*
 * Tests that a StarStore rating set on one instance is read back by a fresh Load and matched by
 * path without regard to case. It also checks that Set clamps to five and removes a rating at
 * zero.
 */
using Xunit;

namespace Lumen.Tests;

[Collection(TestFolder.Shared)]
public sealed class StarStoreTests
{
    [Fact]
    public void RatingPersistsAcrossLoad()
    {
        StarStore.Load().Set("/photos/Beach.jpg", 4);

        var loaded = StarStore.Load();

        Assert.Equal(4, loaded.Get("/photos/Beach.jpg"));
        Assert.Equal(4, loaded.Get("/PHOTOS/beach.JPG"));   // paths compare as Windows does
        Assert.Equal(0, loaded.Get("/photos/other.jpg"));
    }

    [Theory]
    [InlineData(0, 0)]   // 0 removes the rating
    [InlineData(9, 5)]   // clamped to the top of the scale
    public void SetStoresRatingsWithinTheScale(int stars, int expected)
    {
        var store = StarStore.Load();
        // A rating is set first, so the zero case shows removal rather than an absent entry.
        store.Set("/photos/dog.jpg", 3);

        store.Set("/photos/dog.jpg", stars);

        Assert.Equal(expected, store.Get("/photos/dog.jpg"));
        Assert.Equal(expected, StarStore.Load().Get("/photos/dog.jpg"));
    }
}
