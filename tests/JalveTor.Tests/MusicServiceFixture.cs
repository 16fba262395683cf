using JalveTor.MusicServer;
using Microsoft.AspNetCore.Builder;

namespace JalveTor.Tests;

/// <summary>
/// Starts the music service stand-in on a free loopback port and points the three base address
/// settings at it, before any test makes a MusicShellService.
/// </summary>
public sealed class MusicServiceFixture : IAsyncLifetime
{
    private readonly WebApplication _server = MusicServer.MusicServer.Build("http://127.0.0.1:0");

    /// <summary>The service's address, without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        BaseUrl = _server.Urls.Single().TrimEnd('/');
        foreach (var name in new[] { "JALVETOR_AUTH_BASE", "JALVETOR_HUB_BASE", "JALVETOR_DIST_BASE" })
        {
            Environment.SetEnvironmentVariable(name, BaseUrl);
        }
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}
