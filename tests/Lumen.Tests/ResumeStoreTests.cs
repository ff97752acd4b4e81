/*
 * Tests that ResumeStore keeps playback positions across new instances and matches paths without
 * regard to case. It also checks that a full store evicts the least recently watched entry, and
 * that positions near either end or in short videos drop the entry. Update takes a path, a
 * position, a length and a minimum length.
 */
using Xunit;

namespace Lumen.Tests;

[Collection(TestFolder.Shared)]
public sealed class ResumeStoreTests
{
    const long Minute = 60_000;

    [Fact]
    public void PositionIsRememberedAcrossSessions()
    {
        new ResumeStore().Update("/videos/Trip.mp4", Minute, 10 * Minute, 10 * Minute);

        Assert.Equal(Minute, new ResumeStore().Get("/videos/Trip.mp4"));
        Assert.Equal(Minute, new ResumeStore().Get("/VIDEOS/trip.mp4"));    // paths differ only in case on Windows
    }

    [Fact]
    public void AFullStoreDropsTheLeastRecentlyWatched()
    {
        var store = new ResumeStore();
        // The test treats 300 as the store's capacity. Touching 0.mp4 leaves 1.mp4 the oldest, so
        // adding new.mp4 should evict 1.mp4.
        for (int i = 0; i < 300; i++) store.Update($"/videos/{i}.mp4", Minute, 10 * Minute, 0);

        store.Update("/videos/0.mp4", 2 * Minute, 10 * Minute, 0);
        store.Update("/videos/new.mp4", Minute, 10 * Minute, 0);

        Assert.Equal(2 * Minute, store.Get("/videos/0.mp4"));
        Assert.Equal(Minute, store.Get("/videos/new.mp4"));
        Assert.Equal(0, store.Get("/videos/1.mp4"));
    }

    [Theory]
    [InlineData(Minute, 2 * Minute - 1, 2 * Minute)]          // video too short
    [InlineData(15_000L, 10 * Minute, 0L)]                    // still near the start
    [InlineData(10 * Minute - 20_000, 10 * Minute, 0L)]       // near the end: watched
    public void PositionNearTheEdgesOrInShortVideoDropsTheEntry(long position, long length, long minLength)
    {
        var store = new ResumeStore();
        // Stores a valid position first, so each case shows that the second Update removes it.
        store.Update("/videos/talk.mp4", Minute, 10 * Minute, 0);

        store.Update("/videos/talk.mp4", position, length, minLength);

        Assert.Equal(0, store.Get("/videos/talk.mp4"));
        Assert.Equal(0, new ResumeStore().Get("/videos/talk.mp4"));
    }
}
