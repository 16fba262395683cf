// Stand-in for the music service the player talks to: the auth server (sign-in tokens), the hub
// (shelves and search) and the dist server (each user's library feed, the public sample feeds),
// in one program on the address its command line gives. Its accounts, albums and libraries are in
// music.json beside it, the sample feeds in feeds/.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace JalveTor.MusicServer;

/// <summary>An account that can sign in.</summary>
public sealed record Account(string UserId, string Email, string Password);

/// <summary>A catalogue album, shelved by its genre.</summary>
public sealed record Album(string Id, string Title, string Artist, int Year, string Genre);

/// <summary>A track of a user's library; File is its stream link, relative to the feed.</summary>
public sealed record LibraryTrack(string Title, string Artist, string File, int Duration);

/// <summary>The contents of music.json.</summary>
public sealed record MusicData(List<Account> Accounts, List<Album> Albums, Dictionary<string, List<LibraryTrack>> Libraries);

/// <summary>The body of a sign-in request.</summary>
public sealed record LoginRequest(string? Email, string? Password);

/// <summary>
/// Builds and runs the service.
/// </summary>
public static class MusicServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: JalveTor.MusicServer http://127.0.0.1:5080/");
            return;
        }

        await Build(args[0]).RunAsync();
    }

    /// <summary>The service, listening on url once started.</summary>
    public static WebApplication Build(string url)
    {
        var folder = AppContext.BaseDirectory;
        var data = JsonSerializer.Deserialize<MusicData>(File.ReadAllText(Path.Combine(folder, "music.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var tokens = new JsonWebTokenHandler();
        var key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));

        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add(url);

        // The user id of the request's session cookie, when it holds a live token this service issued.
        async Task<string?> SessionUser(HttpRequest request)
        {
            var result = await tokens.ValidateTokenAsync(request.Cookies["session"] ?? "", new TokenValidationParameters
            {
                IssuerSigningKey = key,
                ValidateIssuer = false,
                ValidateAudience = false,
            });
            return result.IsValid ? result.Claims["sub"] as string : null;
        }

        app.MapPost("/api/auth/login", (LoginRequest login) =>
        {
            var account = data.Accounts.FirstOrDefault(a =>
                string.Equals(a.Email, login.Email, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
            if (account == null)
            {
                return Results.Unauthorized();
            }

            var token = tokens.CreateToken(new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object> { ["sub"] = account.UserId, ["email"] = account.Email },
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
            });
            return Results.Json(new { token });
        });

        app.MapGet("/music/{userId}/all.rss", async (string userId, HttpRequest request) =>
        {
            if (await SessionUser(request) != userId)
            {
                return Results.Unauthorized();
            }

            XNamespace itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
            var feed = new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "itunes", itunes),
                new XElement("channel", new XElement("title", "Library"),
                    data.Libraries.GetValueOrDefault(userId, []).Select(t => new XElement("item",
                        new XElement("title", t.Title),
                        new XElement(itunes + "author", t.Artist),
                        new XElement("enclosure", new XAttribute("url", t.File), new XAttribute("type", "audio/mpeg")),
                        new XElement(itunes + "duration", t.Duration)))));
            return Results.Text(feed.ToString(), "application/rss+xml");
        });

        app.MapGet("/api/shelves", async (int limit, string genres, HttpRequest request) =>
        {
            if (await SessionUser(request) == null)
            {
                return Results.Unauthorized();
            }

            var shelves = genres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(genre => new
                {
                    genre,
                    title = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(genre),
                    albums = data.Albums.Where(a => a.Genre.Equals(genre, StringComparison.OrdinalIgnoreCase)).Take(limit)
                        .Select(a => new { a.Id, a.Title, a.Artist, a.Year }),
                });
            return Results.Json(new { shelves });
        });

        app.MapGet("/api/search", async (string q, HttpRequest request) =>
        {
            if (await SessionUser(request) == null)
            {
                return Results.Unauthorized();
            }

            bool Matches(string text) => text.Contains(q, StringComparison.OrdinalIgnoreCase);
            var albums = data.Albums.Where(a => Matches(a.Title) || Matches(a.Artist)).Select(a => new { a.Title, a.Artist });
            var artists = data.Albums.Select(a => a.Artist).Distinct().Where(Matches).Select(name => new { name });
            return Results.Json(new { albums, artists });
        });

        app.MapGet("/feeds/{file}", (string file) =>
        {
            var path = Path.Combine(folder, "feeds", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/xml") : Results.NotFound();
        });

        return app;
    }
}
