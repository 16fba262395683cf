/*
 * Checks the engine fleet self-test: seven engines in a fixed display order, each passing with
 * version 0.1.0 and ABI 1.
 */
using JalveTor.WinUI.Interop;

namespace JalveTor.Tests;

/// <summary>
/// Start: the engine fleet self-test that the Account page shows.
/// </summary>
public sealed class StartTests
{
    [Fact]
    public void FleetSelfTestListsTheSevenEnginesInDisplayOrderAllPassing()
    {
        var results = MusicCoreInterop.RunFleetSelfTest();

        Assert.Equal(
            new[] { "feed-rss-parser", "queue-playback-state", "offline-cache-model", "auth-session",
                "world-catalogue-client", "search-client", "wishlist-client" },
            results.Select(e => e.Name));
        // The engine name is the assertion message, so a failing check names its engine.
        Assert.All(results, e =>
        {
            Assert.True(e.SelftestPassed, e.Name);
            Assert.Equal("0.1.0", e.Version);
            Assert.Equal(1, e.Abi);
        });
    }
}
