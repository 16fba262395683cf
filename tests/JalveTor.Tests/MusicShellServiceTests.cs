using JalveTor.WinUI.Services;

namespace JalveTor.Tests;

/// <summary>
/// Loading and playing feeds, sign-in, Explore, Search and sign-out, through MusicShellService as
/// MainWindow calls it, against the music service stand-in.
/// </summary>
public sealed class MusicShellServiceTests : IClassFixture<MusicServiceFixture>
{
    private const string AnnEmail = "ann@example.com";
    private const string AnnPassword = "blue-note-59";

    private readonly MusicServiceFixture _fixture;

    public MusicShellServiceTests(MusicServiceFixture fixture) => _fixture = fixture;

    private string Feed(string file) => _fixture.BaseUrl + "/feeds/" + file;

    [Fact]
    public async Task LoadFeedGivesTheTracksOfRssAndAtom()
    {
        using var service = new MusicShellService();

        var rss = await service.LoadFeedAsync(Feed("sample.rss"));
        Assert.Equal(new[]
        {
            new TrackItem("First Light", "The Sample Band", "https://cdn.example.org/audio/first-light.mp3", 185),
            new TrackItem("Second Wind", "Guest Singer", _fixture.BaseUrl + "/audio/second-wind.mp3", 3723),
            new TrackItem("Third Time", "The Sample Band", "https://cdn.example.org/audio/third-time.mp3", 95),
        }, rss);

        var atom = await service.LoadFeedAsync(Feed("sample.atom"));
        // Atom entries are expected with zero duration. Proton's relative link is expected to
        // resolve against the feed's own folder, giving /feeds/audio/, not the root that Second
        // Wind got.
        Assert.Equal(new[]
        {
            new TrackItem("Electron", "Atom Ensemble", "https://cdn.example.org/audio/electron.ogg", 0),
            new TrackItem("Proton", "Solo Guest", _fixture.BaseUrl + "/feeds/audio/proton.ogg", 0),
        }, atom);
    }

    [Fact]
    public async Task LoadFeedGivesNothingForARejectedUrlAnHttpErrorOrAPrivateFeedWhileSignedOut()
    {
        using var service = new MusicShellService();

        Assert.Empty(await service.LoadFeedAsync("ftp://example.org/feed.rss"));
        Assert.Empty(await service.LoadFeedAsync("not a url"));
        Assert.Empty(await service.LoadFeedAsync(Feed("missing.rss")));
        Assert.Empty(await service.LoadFeedAsync("http://127.0.0.1:1/feed.rss"));
        Assert.Empty(await service.LoadFeedAsync(_fixture.BaseUrl + "/music/u-ann/all.rss"));
    }

    [Fact]
    public async Task PlayNextAndPreviousMoveAlongTheLoadedList()
    {
        using var service = new MusicShellService();
        await service.LoadFeedAsync(Feed("sample.rss"));

        // Next at the last track and Previous at the first stay put. Index 3 is past the three
        // tracks and leaves the current track, so the label still names First Light.
        Assert.Equal("▶ Second Wind — Guest Singer", service.PlayTrackAtIndex(1));
        Assert.Equal("▶ Third Time — The Sample Band", service.NextTrack());
        Assert.Equal("▶ Third Time — The Sample Band", service.NextTrack());
        Assert.Equal("▶ Second Wind — Guest Singer", service.PreviousTrack());
        Assert.Equal("▶ First Light — The Sample Band", service.PreviousTrack());
        Assert.Equal("▶ First Light — The Sample Band", service.PreviousTrack());
        Assert.Equal("▶ First Light — The Sample Band", service.PlayTrackAtIndex(3));
        Assert.Equal("▶ First Light — The Sample Band", service.NowPlayingLabel);
    }

    [Fact]
    public async Task TogglePauseFlipsAndPlayingAnotherTrackResetsIt()
    {
        using var service = new MusicShellService();
        await service.LoadFeedAsync(Feed("sample.atom"));
        service.PlayTrackAtIndex(0);

        service.TogglePause();
        Assert.True(service.IsPaused);
        service.TogglePause();
        Assert.False(service.IsPaused);
        service.TogglePause();
        // Playing another track clears the pause left by the third toggle.
        service.PlayTrackAtIndex(1);
        Assert.False(service.IsPaused);
    }

    [Fact]
    public async Task SignInChecksTheCredentialsThenLoadsTheUsersLibrary()
    {
        using var service = new MusicShellService();

        // A malformed email gets its own message, distinct from the HTTP 401 text for a wrong
        // password.
        Assert.Equal((false, "Enter a valid email and password."), await service.SignInAsync("ann@example", AnnPassword));
        Assert.Equal((false, "Sign in failed (HTTP 401)"), await service.SignInAsync(AnnEmail, "wrong"));
        Assert.False(service.IsSignedIn);
        Assert.Empty(await service.LoadUserLibraryAsync());

        Assert.Equal((true, "Signed in as " + AnnEmail), await service.SignInAsync(AnnEmail, AnnPassword));
        Assert.Equal("u-ann", service.UserId);
        var library = await service.LoadUserLibraryAsync();
        Assert.Equal(new[] { "Blue Hour", "Night Drive" }, library.Select(t => t.Title));
        // Relative file links resolve against /music/u-ann/all.rss, so the track lands under
        // /music/u-ann/tracks/.
        Assert.Equal(_fixture.BaseUrl + "/music/u-ann/tracks/blue-hour.mp3", library[0].StreamUrl);
        // The session cookie goes to the dist server alone, so the same feed under another host name gets none.
        Assert.Empty(await service.LoadFeedAsync(_fixture.BaseUrl.Replace("127.0.0.1", "localhost") + "/music/u-ann/all.rss"));

        // A failed sign-in leaves the earlier session as it was.
        await service.SignInAsync("bo@example.com", "wrong");
        Assert.True(service.IsSignedIn);
        Assert.Equal("u-ann", service.UserId);
    }

    [Fact]
    public async Task ExploreGivesTheShelvesOfTheFourGenresWhenSignedIn()
    {
        using var service = new MusicShellService();
        await service.SignInAsync(AnnEmail, AnnPassword);

        var rows = await service.FetchExploreAsync();

        // Rows follow the shelf order Worship, Rock, Classical, Jazz, then album order within each
        // shelf. The subtitle joins the title-cased genre and the artist with a middle dot.
        Assert.Equal(new[]
        {
            new CatalogueRow("Morning Psalms", "Worship · Grace Choir"),
            new CatalogueRow("Loud Hills", "Rock · The Stones Throw"),
            new CatalogueRow("Four Seasons Again", "Classical · Aria Quartet"),
            new CatalogueRow("Kind of Midnight", "Jazz · Miles Apart"),
            new CatalogueRow("Velvet Keys", "Jazz · Nina Low"),
        }, rows);
    }

    [Fact]
    public async Task SearchGivesMatchingAlbumsThenArtistsAndNothingForABlankQuery()
    {
        using var service = new MusicShellService();
        await service.SignInAsync(AnnEmail, AnnPassword);

        // Matching albums come first with the artist as subtitle, then matching artists with an
        // empty subtitle. A query of only spaces gives no rows.
        Assert.Equal(new[] { new CatalogueRow("Velvet Keys", "Nina Low"), new CatalogueRow("Nina Low", "") },
            await service.SearchAsync("nina"));
        Assert.Empty(await service.SearchAsync("   "));
    }

    [Fact]
    public async Task SignOutEndsTheSessionAndTheCataloguePages()
    {
        using var service = new MusicShellService();
        await service.SignInAsync(AnnEmail, AnnPassword);

        service.SignOut();

        // After sign-out, the catalogue calls and the library each give an empty list.
        Assert.False(service.IsSignedIn);
        Assert.Empty(await service.FetchExploreAsync());
        Assert.Empty(await service.SearchAsync("nina"));
        Assert.Empty(await service.LoadUserLibraryAsync());
    }
}
