/*
 * Connects the UI to the native music core and the remote services, keeping the playback state in
 * between. The native library builds request URLs and bodies, checks HTTP status codes and turns
 * server replies into normalized JSON. This class sends the requests, parses the JSON into UI rows
 * and drives the media player. Signing in stores a session cookie value, which later catalogue and
 * search calls send by hand. Loading a feed replaces the native queue. The track navigation
 * methods then move the queue's position and start playback of whatever track is current.
 */
using JalveTor.WinUI.Interop;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace JalveTor.WinUI.Services;

public sealed class MusicShellService : IDisposable
{
    /// <summary>
    /// Each base address can be overridden through an environment variable, which is read once per
    /// process because these are static fields.
    /// </summary>
    private static readonly string AuthBase = Environment.GetEnvironmentVariable("JALVETOR_AUTH_BASE") ?? "https://auth.ixrevik.example";
    private static readonly string HubBase = Environment.GetEnvironmentVariable("JALVETOR_HUB_BASE") ?? "https://music.ixrevik.example";
    private static readonly string DistBase = Environment.GetEnvironmentVariable("JALVETOR_DIST_BASE") ?? "https://dist.ixrevik.example";

    /// <summary>
    /// With UseCookies off, the handler keeps no cookies of its own, so only the Cookie header set
    /// by hand on each request is sent.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false });
    /// <summary>
    /// These native handles live as long as this instance and are released in Dispose.
    /// </summary>
    private readonly IntPtr _queue = MusicCoreInterop.smq_create();
    private readonly IntPtr _wishlist = MusicCoreInterop.smwsh_create();
    private readonly MediaPlayer _player = new();

    public bool IsSignedIn { get; private set; }
    public string Email { get; private set; } = "";
    public string UserId { get; private set; } = "";
    public string CookieHeader { get; private set; } = "";
    public string NowPlayingLabel { get; private set; } = "Not Playing";
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Returns a success flag and a message instead of throwing. Each failed step returns early,
    /// before any session property is set, so a failed attempt leaves earlier sign-in state in
    /// place.
    /// </summary>
    public async Task<(bool ok, string message)> SignInAsync(string email, string password)
    {
        // An empty result from the native builder is taken as rejected input. Otherwise the JSON
        // carries the target "url" and the request "body".
        var reqJson = MusicCoreInterop.TakeString(
            MusicCoreInterop.smauth_build_login_request_json(AuthBase, email, password),
            MusicCoreInterop.smauth_free);
        if (string.IsNullOrEmpty(reqJson))
        {
            return (false, "Enter a valid email and password.");
        }

        using var reqDoc = JsonDocument.Parse(reqJson);
        var url = reqDoc.RootElement.GetProperty("url").GetString()!;
        var body = reqDoc.RootElement.GetProperty("body").GetString()!;

        using var resp = await TrySendAsync(new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        });
        if (resp is null)
        {
            return (false, "Sign in failed (no connection)");
        }

        var respBody = await resp.Content.ReadAsStringAsync();
        // The body is read before the status check, but it is only parsed once the native check
        // returns 0, which counts as success.
        if (MusicCoreInterop.smcache_validate_http_status((int)resp.StatusCode) != 0)
        {
            return (false, $"Sign in failed (HTTP {(int)resp.StatusCode})");
        }

        using var doc = JsonDocument.Parse(respBody);
        if (!doc.RootElement.TryGetProperty("token", out var tokenEl))
        {
            return (false, "No token returned.");
        }

        var token = tokenEl.GetString() ?? "";
        // The token is checked against the current Unix time in seconds, together with the dist
        // and hub bases. An empty result means the token itself could not be used.
        var policyJson = MusicCoreInterop.TakeString(
            MusicCoreInterop.smauth_session_policy_json(token, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), DistBase, HubBase),
            MusicCoreInterop.smauth_free);
        if (string.IsNullOrEmpty(policyJson))
        {
            return (false, "Invalid session token.");
        }

        using var policy = JsonDocument.Parse(policyJson);
        if (!policy.RootElement.GetProperty("isSignedIn").GetBoolean())
        {
            return (false, "Session token rejected.");
        }

        IsSignedIn = true;
        Email = policy.RootElement.GetProperty("email").GetString() ?? "";
        UserId = policy.RootElement.GetProperty("userId").GetString() ?? "";
        // The cookie value comes from the raw token, not from the policy JSON.
        CookieHeader = MusicCoreInterop.TakeString(
            MusicCoreInterop.smauth_build_cookie_value(token),
            MusicCoreInterop.smauth_free) ?? "";

        return (true, "Signed in as " + Email);
    }

    /// <summary>
    /// Clears the session fields and empties the play queue, whose tracks the guest list no longer
    /// shows; the player is left as it is.
    /// </summary>
    public void SignOut()
    {
        // This uses the same native call that LoadFeedAsync makes to fill the queue, here given an
        // empty array.
        MusicCoreInterop.smq_set_tracks_json(_queue, "[]", 0, 0);
        IsSignedIn = false;
        Email = "";
        UserId = "";
        CookieHeader = "";
    }

    /// <summary>
    /// Any failure gives an empty list: a rejected URL, no connection, a bad status or an
    /// unparsable feed. The returned list is built in the same order from the same "tracks" array
    /// the queue receives, so list positions line up with the indexes passed to PlayTrackAtIndex.
    /// </summary>
    public async Task<List<TrackItem>> LoadFeedAsync(string feedUrl)
    {
        var tracks = new List<TrackItem>();
        if (MusicCoreInterop.smrss_validate_feed_url(feedUrl) != 0)
        {
            return tracks;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, feedUrl);
        // The cookie is attached only when signed in, so anonymous feeds still load, and only for
        // the dist server, so a feed on another host never sees the session.
        if (IsSignedIn && !string.IsNullOrEmpty(CookieHeader) &&
            Uri.Compare(req.RequestUri, new Uri(DistBase), UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0)
        {
            req.Headers.TryAddWithoutValidation("Cookie", CookieHeader);
        }

        using var resp = await TrySendAsync(req);
        if (resp is null || MusicCoreInterop.smcache_validate_http_status((int)resp.StatusCode) != 0)
        {
            return tracks;
        }

        var data = await resp.Content.ReadAsByteArrayAsync();
        var json = MusicCoreInterop.TakeString(
            MusicCoreInterop.smrss_parse_feed_json(data, (nuint)data.Length, feedUrl),
            MusicCoreInterop.smrss_free);
        if (string.IsNullOrEmpty(json))
        {
            return tracks;
        }

        using var doc = JsonDocument.Parse(json);
        // If the parsed feed has no "tracks" property, the queue keeps its previous contents.
        if (doc.RootElement.TryGetProperty("tracks", out var arr))
        {
            // The queue is replaced wholesale, together with the current Unix time.
            MusicCoreInterop.smq_set_tracks_json(_queue, arr.GetRawText(), 0, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            foreach (var t in arr.EnumerateArray())
            {
                tracks.Add(new TrackItem(
                    t.GetProperty("title").GetString() ?? "Track",
                    t.GetProperty("artist").GetString() ?? "",
                    t.GetProperty("streamURL").GetString() ?? "",
                    t.TryGetProperty("duration", out var d) ? d.GetDouble() : 0));
            }
        }

        return tracks;
    }

    /// <summary>
    /// Goes through LoadFeedAsync, so it also replaces the queue. It sends the cookie only when the
    /// built URL is on the dist host.
    /// </summary>
    public async Task<List<TrackItem>> LoadUserLibraryAsync()
    {
        if (!IsSignedIn || string.IsNullOrEmpty(UserId))
        {
            return new List<TrackItem>();
        }

        var url = MusicCoreInterop.TakeString(
            MusicCoreInterop.smrss_build_user_feed_url(DistBase + "/music", UserId, "all"),
            MusicCoreInterop.smrss_free);
        return string.IsNullOrEmpty(url) ? new List<TrackItem>() : await LoadFeedAsync(url);
    }

    /// <summary>
    /// Asks the hub for shelves, with a limit of 8 and a fixed genre list, then flattens every
    /// shelf's items into a single list of rows.
    /// </summary>
    public async Task<List<CatalogueRow>> FetchExploreAsync()
    {
        var rows = new List<CatalogueRow>();
        if (!IsSignedIn)
        {
            return rows;
        }

        var url = MusicCoreInterop.TakeString(
            MusicCoreInterop.smwld_build_shelves_url(HubBase, 8, "worship,rock,classical,jazz"),
            MusicCoreInterop.smwld_free);
        if (string.IsNullOrEmpty(url))
        {
            return rows;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Unlike in LoadFeedAsync, the cookie is sent without a host check. The IsSignedIn guard
        // above is the only precondition.
        req.Headers.TryAddWithoutValidation("Cookie", CookieHeader);
        using var resp = await TrySendAsync(req);
        if (resp is null || MusicCoreInterop.smcache_validate_http_status((int)resp.StatusCode) != 0)
        {
            return rows;
        }

        var data = await resp.Content.ReadAsByteArrayAsync();
        var json = MusicCoreInterop.TakeString(
            MusicCoreInterop.smwld_normalize_shelves_json(data, (nuint)data.Length),
            MusicCoreInterop.smwld_free);
        if (string.IsNullOrEmpty(json))
        {
            return rows;
        }

        using var doc = JsonDocument.Parse(json);
        foreach (var shelf in doc.RootElement.GetProperty("shelves").EnumerateArray())
        {
            var title = shelf.GetProperty("title").GetString() ?? "";
            foreach (var item in shelf.GetProperty("items").EnumerateArray())
            {
                // The subtitle joins the shelf title and the artist. A "Jazz" shelf item by "Kay"
                // gives "Jazz · Kay", and a null artist gives "Jazz · ".
                rows.Add(new CatalogueRow(item.GetProperty("title").GetString() ?? "Album",
                    title + " · " + item.GetProperty("artist").GetString()));
            }
        }

        return rows;
    }

    public async Task<List<CatalogueRow>> SearchAsync(string query)
    {
        var rows = new List<CatalogueRow>();
        // A blank or whitespace-only query returns no rows and makes no request.
        if (!IsSignedIn || string.IsNullOrWhiteSpace(query))
        {
            return rows;
        }

        var url = MusicCoreInterop.TakeString(
            MusicCoreInterop.smsrch_build_search_url(HubBase, query),
            MusicCoreInterop.smsrch_free);
        if (string.IsNullOrEmpty(url))
        {
            return rows;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Cookie", CookieHeader);
        using var resp = await TrySendAsync(req);
        if (resp is null || MusicCoreInterop.smcache_validate_http_status((int)resp.StatusCode) != 0)
        {
            return rows;
        }

        var body = await resp.Content.ReadAsByteArrayAsync();
        var norm = MusicCoreInterop.TakeString(
            MusicCoreInterop.smsrch_normalize_unified_results_json(body, (nuint)body.Length),
            MusicCoreInterop.smsrch_free);
        if (string.IsNullOrEmpty(norm))
        {
            return rows;
        }

        using var doc = JsonDocument.Parse(norm);
        foreach (var item in doc.RootElement.GetProperty("catalogue").EnumerateArray())
        {
            // The row title falls back from "title" to "name" and then to "Match". A null string
            // value also ends up as "Match".
            var title = item.TryGetProperty("title", out var t) ? t.GetString()
                : item.TryGetProperty("name", out var n) ? n.GetString() : "Match";
            var artist = item.TryGetProperty("artist", out var a) ? a.GetString() : "";
            rows.Add(new CatalogueRow(title ?? "Match", artist ?? ""));
        }

        return rows;
    }

    /// <summary>
    /// Each of the three navigation methods starts playback only when the native queue call returns
    /// 0. Otherwise the player is left alone and the current label is returned.
    /// </summary>
    public string PlayTrackAtIndex(int index)
    {
        if (MusicCoreInterop.smq_jump(_queue, index) == 0)
        {
            return PlayCurrentFromQueue();
        }

        return NowPlayingLabel;
    }

    public string NextTrack()
    {
        if (MusicCoreInterop.smq_next(_queue) == 0)
        {
            return PlayCurrentFromQueue();
        }

        return NowPlayingLabel;
    }

    public string PreviousTrack()
    {
        if (MusicCoreInterop.smq_previous(_queue, 0) == 0)
        {
            return PlayCurrentFromQueue();
        }

        return NowPlayingLabel;
    }

    /// <summary>
    /// IsPaused reflects only the calls made here, not the player's own state.
    /// </summary>
    public void TogglePause()
    {
        if (IsPaused)
        {
            _player.Play();
            IsPaused = false;
        }
        else
        {
            _player.Pause();
            IsPaused = true;
        }
    }

    /// <summary>
    /// Reads the queue state and plays its "currentTrack" only when that value is a JSON object. A
    /// missing track, or a stream URL that is not absolute, leaves the source, IsPaused and the
    /// label as they were.
    /// </summary>
    private string PlayCurrentFromQueue()
    {
        var json = MusicCoreInterop.TakeString(MusicCoreInterop.smq_state_json(_queue), MusicCoreInterop.smq_free);
        if (string.IsNullOrEmpty(json))
        {
            return NowPlayingLabel;
        }

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("currentTrack", out var ct) &&
            ct.ValueKind == JsonValueKind.Object)
        {
            var title = ct.GetProperty("title").GetString() ?? "Track";
            var artist = ct.GetProperty("artist").GetString() ?? "";
            var stream = ct.GetProperty("streamURL").GetString() ?? "";
            if (Uri.TryCreate(stream, UriKind.Absolute, out var uri))
            {
                _player.Source = MediaSource.CreateFromUri(uri);
                _player.Play();
                IsPaused = false;
                // With title "Song" and no artist the label is "▶ Song". Adding artist "Band"
                // gives "▶ Song — Band".
                NowPlayingLabel = string.IsNullOrEmpty(artist)
                    ? "▶ " + title
                    : $"▶ {title} — {artist}";
            }
        }

        return NowPlayingLabel;
    }

    /// <summary>
    /// Sends the request; an unreachable or timed-out host gives null, which callers treat as an
    /// HTTP error.
    /// </summary>
    private async Task<HttpResponseMessage?> TrySendAsync(HttpRequestMessage req)
    {
        // Exceptions other than these two still reach the caller.
        try
        {
            return await _http.SendAsync(req);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// The player and client are disposed first. The native handles are destroyed only if creation
    /// gave a non-zero pointer.
    /// </summary>
    public void Dispose()
    {
        _player.Dispose();
        _http.Dispose();
        if (_queue != IntPtr.Zero)
        {
            MusicCoreInterop.smq_destroy(_queue);
        }

        if (_wishlist != IntPtr.Zero)
        {
            MusicCoreInterop.smwsh_destroy(_wishlist);
        }
    }
}
