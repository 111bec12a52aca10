/*
 * Drives a browser proxy session end to end against the in-process server. The coordinator starts
 * the proxy core, and a SOCKS5 client pulls a file through it. The test then checks the billed
 * bytes, the daily usage counter and the wallet projection, all fed by that one session. The same
 * session is then used to check two more rules: a killed core comes back on a new SOCKS address,
 * and an emptied wallet makes the next start fail with QuotaExceeded. A second test checks that a
 * core program path that does not exist fails before any session becomes active.
 */
using System.Diagnostics;
using System.Net;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Network;

namespace Elvilin.Tests;

[Collection("server")]
public class BrowserProxyTests(ServerFixture server)
{
    /// <summary>The proxy server's address is the server stand-in's, which meters the bytes.</summary>
    private BrowserProxyEndpoint Endpoint => new(new Uri(server.Url).Authority, "localhost", "cHNr", true);

    /// <summary>
    /// Builds the coordinator and also hands back the usage counter, wallet projection and process
    /// manager it was given, so tests can read what the session wrote into them and reach the core
    /// process directly.
    /// </summary>
    private static (BrowserProxySessionCoordinator, BrowserDailyUsageCounter, WalletDisplayProjection, BrowserProxyProcessManager) NewCoordinator(MagServiceClient client, string? corePath = null)
    {
        var usage = new BrowserDailyUsageCounter();
        var wallet = new WalletDisplayProjection();
        var core = new BrowserProxyProcessManager(corePath);
        return (new BrowserProxySessionCoordinator(client, core, new BrowserProxyTicketProvider(client), wallet, usage), usage, wallet, core);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 100 ms for up to 150 rounds, about 15 seconds, then asserts the condition
        // once more so that a timeout fails the test.
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Session_BillsTheBytesPastTheFreeQuotaAtFinish_RecoversAKilledCore_AndAnEmptyWalletIsThenRefused()
    {
        var client = await server.SignedInClientAsync();
        await server.CreditAsync(client.AppData.VipName, 1);
        // Large enough to go past the free quota, so part of the traffic has to be billed.
        const long size = 110L << 20;
        using (var file = File.Create(Path.Combine(server.ConfigDir, "big.bin"))) file.SetLength(size);
        var (coordinator, usage, wallet, core) = NewCoordinator(client);

        var state = await coordinator.StartAsync(Endpoint, 60);
        // A zero connection lifetime stops the handler from reusing the first connection, so the
        // second request opens a new one through the proxy.
        var proxy = new SocketsHttpHandler { Proxy = new WebProxy("socks5://" + state.SocksAddress), UseProxy = true, PooledConnectionLifetime = TimeSpan.Zero };
        using (var http = new HttpClient(proxy))
        {
            await using (var body = await http.GetStreamAsync(server.Url + "/config/big.bin")) await body.CopyToAsync(Stream.Null);
            // Once the ticket is swapped for one the server never issued, the next request through
            // the proxy fails.
            await core.InstallTicketAsync(new BrowserProxyTicket("not-issued", 0, 0));
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(server.Url + "/config/big.bin"));
        }
        // Billing totals only change through RefreshStateAsync, so it is polled until the whole
        // file shows as downloaded.
        for (var i = 0; i < 150 && coordinator.State.Billing!.RawDownloadBytes < size; i++)
        {
            await Task.Delay(100);
            await coordinator.RefreshStateAsync();
        }
        Assert.Equal("magcoin", coordinator.State.Billing!.SettlementStage);
        Assert.True(usage.Snapshot.RawBytes >= size);
        Assert.True(wallet.Snapshot.PendingDisplaySpend > 0);

        Process.GetProcessById(core.ProcessId!.Value).Kill();
        await Until(() => coordinator.State is { IsActive: true, IsRecovering: false } s && s.SocksAddress != state.SocksAddress);
        await coordinator.StopAsync();

        // 10 MiB (plus the HTTP headers) past the 100 MiB free quota, at 1 GiB per coin.
        var balance = (await client.GetUserBalanceAsync()).Value!.WalletBalance;
        // The extra 1e-5 coin allows roughly 10.7 KB of header bytes: 1e-5 × 1 GiB ≈ 10,737 bytes.
        Assert.InRange(1 - balance, 10d / 1024, 10d / 1024 + 1e-5);
        var other = await server.SignedInClientAsync();
        // Moving the whole remaining balance to another account leaves the wallet empty for the
        // start below.
        Assert.True((await client.WalletTransferAsync(new() { ToUser = other.AppData.VipName, Amount = balance })).IsSuccess);
        var refused = await Assert.ThrowsAsync<BrowserProxyException>(() => coordinator.StartAsync(Endpoint, 60));
        Assert.Equal(BrowserProxyFailureKind.QuotaExceeded, refused.Kind);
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
