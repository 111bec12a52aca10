/*
 * Runs one MagServer host in-process for every test class in the "server" collection. It listens
 * on a port the OS picks, has the test endpoints turned on, and serves the files of a temporary
 * config folder under /config. Clients made here point at that host with a fresh device id unless
 * one is given. Helper calls to the test endpoints credit coins and grant the publishing right.
 */
using System.Net.Http.Json;
using Elvilin.Core;
using Elvilin.Core.Network;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Elvilin.Tests;

/// <summary>The server stand-in, started in-process on a free loopback port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public string Url { get; private set; } = "";
    public string ConfigDir { get; } = Directory.CreateTempSubdirectory("elvilin-config-").FullName;

    public async Task InitializeAsync()
    {
        _app = MagServer.MagServerHost.Create(["--urls", "http://127.0.0.1:0", "--TestEndpoints", "true", "--ConfigDir", ConfigDir]);
        await _app.StartAsync();
        // Port 0 is only resolved after start, so the real address is read from the server's
        // address feature.
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    public MagServiceClient NewClient(string? deviceId = null, string? url = null)
        => new(new AppData { MagserverUrl = url ?? Url, VipName = "", Password = "", DeviceId = deviceId ?? Guid.NewGuid().ToString("N") });

    /// <summary>A new account, registered and signed in (which binds the client's device to it).</summary>
    public async Task<MagServiceClient> SignedInClientAsync(string? userId = null, string? deviceId = null, string? url = null)
    {
        var client = NewClient(deviceId, url);
        // A random id, "u" plus 10 hex characters, is used when none is given.
        userId ??= "u" + Guid.NewGuid().ToString("N")[..10];
        Assert.True((await client.RegisterAccountAsync(new() { UserId = userId, Password = "secret1", ConfirmPassword = "secret1" })).IsSuccess);
        Assert.True((await client.LoginAccountAsync(userId, "secret1")).IsSuccess);
        return client;
    }

    /// <summary>
    /// Posts to a test-only endpoint and throws on a non-success status.
    /// </summary>
    public async Task CreditAsync(string userId, double amount)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/test/credit", new { user_id = userId, amount })).EnsureSuccessStatusCode();
    }

    public async Task GrantPublishingAsync(string userId)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/test/publish_right", new { user_id = userId })).EnsureSuccessStatusCode();
    }
}

/// <summary>
/// Binds the "server" name to this fixture, so every class in that collection shares one instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
