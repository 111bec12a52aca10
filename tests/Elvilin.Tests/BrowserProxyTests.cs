using System.Diagnostics;
using System.Net;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Network;

namespace Elvilin.Tests;

[Collection("server")]
public class BrowserProxyTests(ServerFixture server)
{
    private static readonly BrowserProxyEndpoint Endpoint = new("127.0.0.1:8443", "localhost", "cHNr", true);

    private static (BrowserProxySessionCoordinator, BrowserDailyUsageCounter, WalletDisplayProjection, BrowserProxyProcessManager) NewCoordinator(MagServiceClient client, string? corePath = null)
    {
        var usage = new BrowserDailyUsageCounter();
        var wallet = new WalletDisplayProjection();
        var core = new BrowserProxyProcessManager(corePath);
        return (new BrowserProxySessionCoordinator(client, core, new BrowserProxyTicketProvider(client), wallet, usage), usage, wallet, core);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Session_ProxiesARequest_MetersItsBytes_RecoversAKilledCore_AndStopFinishesBilling()
    {
        var client = await server.SignedInClientAsync();
        File.WriteAllText(Path.Combine(server.ConfigDir, "page.html"), new string('x', 50_000));
        var (coordinator, usage, wallet, core) = NewCoordinator(client);

        var state = await coordinator.StartAsync(Endpoint, 60);
        using (var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy("socks5://" + state.SocksAddress), UseProxy = true }))
            Assert.Equal(50_000, (await http.GetStringAsync(server.Url + "/config/page.html")).Length);
        await Until(() => usage.Snapshot.RawBytes >= 50_000);
        Assert.True(wallet.Snapshot.PendingDisplaySpend > 0);
        var sessionId = coordinator.State.Billing!.SessionId;

        Process.GetProcessById(core.ProcessId!.Value).Kill();
        await Until(() => coordinator.State is { IsActive: true, IsRecovering: false } s && s.SocksAddress != state.SocksAddress);

        await coordinator.StopAsync();
        Assert.False(coordinator.State.IsActive);
        Assert.Equal(404, (await client.GetBrowserProxySessionStateAsync(sessionId, default)).Error!.StatusCode);
    }

    [Fact]
    public async Task AMissingCoreProgram_GivesTheComponentMissingFailure()
    {
        var (coordinator, _, _, _) = NewCoordinator(await server.SignedInClientAsync(), "/nonexistent/elvilin-proxy-core");

        var error = await Assert.ThrowsAsync<BrowserProxyException>(() => coordinator.StartAsync(Endpoint, 60));

        Assert.Equal(BrowserProxyFailureKind.ProxyComponentMissing, error.Kind);
        Assert.False(coordinator.State.IsActive);
    }
}
