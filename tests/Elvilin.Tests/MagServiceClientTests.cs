/*
 * Tests MagServiceClient against the in-process server. It covers account registration, login and
 * sign-out, error codes, access token refresh, wallet transfers, paid publishing and purchase, and
 * heartbeat billing. Most tests make fresh random accounts through the fixture. The fixed ids
 * "alice" and "bob" can be registered only once while the shared server runs. Coins are added
 * through the fixture's test credit endpoint.
 */
using System.Text;
using Elvilin.Core.Api;
using Elvilin.Core.Download;
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Network;

namespace Elvilin.Tests;

[Collection("server")]
public class MagServiceClientTests(ServerFixture server)
{
    [Fact]
    public async Task RegisterThenLogin_FillsTheTokens_AndRaisesSessionChanged()
    {
        var client = server.NewClient();
        var changes = 0;
        // Counted across registration and login, the event must fire exactly once, as the
        // assertion below requires.
        client.AccountSessionChanged += () => changes++;
        Assert.True((await client.RegisterAccountAsync(new() { UserId = "alice", Password = "secret1", ConfirmPassword = "secret1" })).IsSuccess);

        var login = await client.LoginAccountAsync("alice", "secret1");

        Assert.True(login.IsSuccess);
        Assert.True(client.AppData.HasUnifiedAccountSession);
        Assert.Equal("alice", client.AppData.VipName);
        Assert.NotEqual("", client.AppData.RefreshToken);
        Assert.True(client.AppData.AccessTokenExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task SignOut_ClearsTheSessionAndTheMemberRights()
    {
        var client = await server.SignedInClientAsync();
        // All five rights are set to "1", so the concatenation below proves each one was cleared
        // to an empty string.
        client.AppData.BookRight = client.AppData.MovieRight = client.AppData.FuncRight = client.AppData.BindDevice = client.AppData.DevelopRight = "1";

        await client.LogoutAccountAsync();
        // Sign-out here takes two calls: the server logout and then the local session reset.
        client.ClearAccountSession();

        Assert.False(client.AppData.HasUnifiedAccountSession);
        Assert.Equal("", client.AppData.BookRight + client.AppData.MovieRight + client.AppData.FuncRight + client.AppData.BindDevice + client.AppData.DevelopRight);
    }

    [Fact]
    public async Task AccountErrors_CarryTheServerCodes()
    {
        var client = await server.SignedInClientAsync("bob");
        var other = server.NewClient();

        // Each refusal carries the server's error code in Error.Message.
        Assert.Equal("invalid_credentials", (await other.LoginAccountAsync("bob", "wrong!!")).Error!.Message);
        Assert.Equal("user_exists", (await other.RegisterAccountAsync(new() { UserId = "bob", Password = "secret1", ConfirmPassword = "secret1" })).Error!.Message);
        Assert.Equal("password_mismatch", (await other.RegisterAccountAsync(new() { UserId = "x1", Password = "secret1", ConfirmPassword = "secret2" })).Error!.Message);
        Assert.Equal("weak_password", (await other.RegisterAccountAsync(new() { UserId = "x1", Password = "abc", ConfirmPassword = "abc" })).Error!.Message);
    }

    [Fact]
    public async Task AnExpiredAccessToken_IsRefreshedOnce_AndTheCallSucceeds()
    {
        var client = await server.SignedInClientAsync();
        var refreshToken = client.AppData.RefreshToken;
        var changes = 0;
        client.AccountSessionChanged += () => changes++;
        // An expiry time in the past plus an unusable token forces the client to refresh before
        // the balance call.
        client.AppData.AccessToken = "revoked";
        client.AppData.AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);

        var balance = await client.GetUserBalanceAsync();

        Assert.True(balance.IsSuccess);
        // One refresh raises the event once and replaces the refresh token as well as the access
        // token.
        Assert.Equal(1, changes);
        Assert.NotEqual(refreshToken, client.AppData.RefreshToken);
        Assert.NotEqual("revoked", client.AppData.AccessToken);
    }

    [Fact]
    public async Task Transfer_MovesCoins_AndOneAboveTheBalanceIsRefused()
    {
        var payer = await server.SignedInClientAsync();
        var payee = await server.SignedInClientAsync();
        await server.CreditAsync(payer.AppData.VipName, 10);

        // From 10 coins, sending 4 leaves 6, so a further 7 exceeds the balance and gets 402.
        var sent = await payer.WalletTransferAsync(new() { ToUser = payee.AppData.VipName, Amount = 4 });
        var tooMuch = await payer.WalletTransferAsync(new() { ToUser = payee.AppData.VipName, Amount = 7 });

        Assert.Equal(6, sent.Value!.WalletBalance);
        Assert.Equal(402, tooMuch.Error!.StatusCode);
        Assert.Equal(4, (await payee.GetUserBalanceAsync()).Value!.WalletBalance);
        var history = await payee.WalletTransactionsAsync(page: 1, pageSize: 10);
        // The payee's history holds a single incoming entry for the transfer.
        Assert.Equal("in", Assert.Single(history!.Items).Direction);
    }

    [Fact]
    public async Task Purchase_IsRefusedWith402UntilTheBuyerIsCredited_ThenTheTorrentComesBack()
    {
        var publisher = await server.SignedInClientAsync();
        var buyer = await server.SignedInClientAsync();
        var torrent = Encoding.ASCII.GetBytes("d4:infod4:name1:aee");
        UpdatePublishedResourceRequest request = new() { InfoHash = new string('a', 40), Title = "T", PricingMode = "paid", ResourcePrice = 3, TorrentData = Convert.ToBase64String(torrent) };
        // Publishing is refused with 403 until the test endpoint grants the right.
        Assert.Equal(403, (await publisher.PublishResourceAsync(request)).Error!.StatusCode);
        await server.GrantPublishingAsync(publisher.AppData.VipName);
        var published = await publisher.PublishResourceAsync(request);
        var id = published.Value!.Resource!.Id;

        // With no coins, the buyer gets 402 both for the torrent and for the purchase.
        Assert.Equal(402, (await buyer.FetchPublishedResourceTorrentAsync(id)).Error!.StatusCode);
        Assert.Equal(402, (await buyer.PurchasePublishedResourceAsync(id)).Error!.StatusCode);
        await server.CreditAsync(buyer.AppData.VipName, 5);
        // 5 coins less the price of 3 leaves 2. Buying again is marked idempotent and charges
        // nothing more.
        var bought = await buyer.PurchasePublishedResourceAsync(id);
        var again = await buyer.PurchasePublishedResourceAsync(id);

        Assert.Equal((2d, false), (bought.Value!.WalletBalance, bought.Value.Idempotent));
        Assert.Equal((2d, true), (again.Value!.WalletBalance, again.Value.Idempotent));
        Assert.Equal(torrent, (await buyer.FetchPublishedResourceTorrentAsync(id)).Value);
        Assert.Equal(404, (await publisher.UpdatePublishedResourceAsync(id + 999, new() { Title = "x" })).Error!.StatusCode);
    }

    /// <summary>
    /// Runs one heartbeat tick for a stub session whose next drain returns the given payload. It
    /// checks the payload was committed once and returns the single balance item the scheduler
    /// reported.
    /// </summary>
    private static async Task<HeartbeatBalanceItem> TickAsync(MagServiceClient client, HeartbeatPayload payload)
    {
        var session = new StubMagTorrentSession(payload.InfoHash, "", "") { NextDrain = payload };
        await using var scheduler = new HeartbeatScheduler(client, TimeSpan.FromHours(1));
        IReadOnlyList<HeartbeatBalanceItem>? committed = null;
        scheduler.BalanceItemsCommitted += (items, _) => { committed = items; return Task.CompletedTask; };
        scheduler.Register(session);
        await scheduler.TickOnceAsync();
        Assert.Equal(1, session.CommitCount);
        return Assert.Single(committed!);
    }

    [Fact]
    public async Task Heartbeats_BillAcceleratingAsFarAsTheWalletCovers_PayTheUploaderOnlyThat_AndTheSpendShowsAsAnExpense()
    {
        var downloader = await server.SignedInClientAsync();
        var uploader = await server.SignedInClientAsync();
        await server.CreditAsync(downloader.AppData.VipName, 1.5);
        var hash = new string('b', 40);

        // This is a 2 GiB accelerated download from a wallet holding 1.5 coins, so the charge
        // stops at the 1.5 the wallet covers.
        var spent = await TickAsync(downloader, new() { EventId = "d1", InfoHash = hash, Status = ResourceStatus.Leeching, UploadMode = UploadMode.Paid, DownloadDelta = 2L << 30, Accelerate = true });
        // 4 GiB is uploaded for the same hash, yet the uploader earns only the 1.5 that was
        // actually paid.
        var earned = await TickAsync(uploader, new() { EventId = "u1", InfoHash = hash, Status = ResourceStatus.Seeding, UploadMode = UploadMode.Paid, UploadDelta = 4L << 30 });
        // Settling moves the downloader's spend out of the wallet, leaving 0 and a download_cost
        // entry paid to __platform__.
        await downloader.WalletSettleAsync();

        Assert.Equal((0d, 1.5), (spent.Earned, spent.Spent));
        Assert.Equal((1.5, 0d), (earned.Earned, earned.Spent));
        Assert.Equal(1.5, (await uploader.GetUserBalanceAsync()).Value!.PendingNet);
        Assert.Equal(0, (await downloader.GetUserBalanceAsync()).Value!.WalletBalance);
        var cost = (await downloader.WalletTransactionsAsync(page: 1, pageSize: 10))!.Items.Single(t => t.TxType == "download_cost");
        Assert.Equal(("out", "__platform__", 1.5), (cost.Direction, cost.ToUser, cost.Amount));
    }
}
