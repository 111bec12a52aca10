/*
 * Tests ChatClient against the in-process server's WebSocket endpoint, and tests ChatProtocolCodec
 * on its own. Each client is built from a Host whose device token is "device-" plus the user id.
 * The account is registered with that same device id, so the chat login matches a bound device.
 * Local history and conversations live in a per-user folder under a TempDir, which is removed when
 * the test class instance is disposed. The polling helper waits for asynchronous delivery before
 * the assertions run.
 */
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Protocol;
using Elvilin.Chat.Core.Services;

namespace Elvilin.Tests;

[Collection("server")]
public class ChatClientTests(ServerFixture server) : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// DeviceId and PasswordOrDeviceToken are the same string, matching the device id that
    /// LoggedInAsync registers the account with.
    /// </summary>
    private sealed record Host(string CurrentUserId, Uri WebSocketUrl, string DataDirectory) : IChatHostContext
    {
        public string DisplayName => CurrentUserId;
        public string PasswordOrDeviceToken => "device-" + CurrentUserId;
        public string DeviceId => PasswordOrDeviceToken;
        public string BundleId => "melmeno.windows";
        public string TermType => "windows";
        public string SoftVersion => "1.0";
        public int CodeVersion => 4;
    }

    /// <summary>A new account whose device the chat signs in with; another data folder is the same account elsewhere.</summary>
    private async Task<ChatClient> LoggedInAsync(string user, string? dataDir = null)
    {
        // Registration only happens for a new account. Passing a data folder opens another client
        // of an account that already exists, with empty local storage.
        if (dataDir is null) await server.SignedInClientAsync(user, "device-" + user);
        var client = new ChatClient(new Host(user, new Uri(server.Url.Replace("http://", "ws://") + "/ws"), dataDir ?? Path.Combine(_dir.Path, user)));
        await client.ConnectAsync();
        await Until(() => Task.FromResult(client.Status == ChatConnectionStatus.LoggedIn));
        return client;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Up to 100 checks 50 ms apart, about 5 seconds, before giving up with TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Six hex characters of a new GUID keep user and group ids from colliding between tests that
    /// share one server.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task AConnectWhileTheServerIsDown_EndsDisconnected_AndOnceItIsUpALaterConnectLogsIn()
    {
        // Binding port 0 and stopping at once yields a free loopback port with nothing listening
        // on it until the host below starts there.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var url = "http://" + probe.LocalEndpoint;
        probe.Stop();
        var user = Unique("a");
        await using var client = new ChatClient(new Host(user, new Uri(url.Replace("http://", "ws://") + "/ws"), Path.Combine(_dir.Path, user)));

        await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());
        Assert.Equal(ChatConnectionStatus.Disconnected, client.Status);
        // The send fails, but the message is still written to local history, marked Failed.
        await Assert.ThrowsAnyAsync<Exception>(() => client.SendGroupTextAsync("grp", "hello"));
        Assert.Equal(ChatSendState.Failed, Assert.Single(await client.LoadLocalHistoryAsync("grp")).SendState);

        await using var up = MagServer.MagServerHost.Create(["--urls", url]);
        await up.StartAsync();
        // The account must exist on this new server, with the same device token, before the client
        // can log in.
        await server.SignedInClientAsync(user, "device-" + user, url);
        await client.ConnectAsync();
        await Until(() => Task.FromResult(client.Status == ChatConnectionStatus.LoggedIn));
    }

    [Fact]
    public void WithASessionKey_DirectTextReadsBackFromItsCipher_AndTextThatIsNotItsCipherIsDropped()
    {
        var codec = new ChatProtocolCodec(new Host("me", new Uri("ws://127.0.0.1/ws"), _dir.Path), new ChatCrypto());
        // The login response carries a session key as 64 hex characters; from then on, direct text
        // is encrypted with it.
        codec.ApplyLoginResponse(JsonDocument.Parse("{\"sessionKey\":\"" + string.Concat(Enumerable.Repeat("0f", 32)) + "\"}").RootElement);
        // Wraps the given text in an incoming chat frame from "peer". Decode parses the frame, and
        // DecodeNewChat returns the message, or null when the text does not decrypt.
        ChatMessage? Received(string? text) => codec.DecodeNewChat(codec.Decode(JsonSerializer.Serialize(new { cmd = "chat", from = "peer", to = "me", text, time = 1 }))!.Json);

        var cipher = JsonDocument.Parse(codec.BuildSendChat("peer", "hello")).RootElement.GetProperty("text").GetString();
        Assert.Equal("hello", Received(cipher)!.Text);
        Assert.Null(Received("hello"));
    }

    [Fact]
    public async Task TwoClients_ExchangeTextBothWays_AndEachStoresItOnce()
    {
        string a = Unique("a"), b = Unique("b");
        await using var alice = await LoggedInAsync(a);
        await using var bob = await LoggedInAsync(b);

        await alice.SendTextAsync(b, "hi bob");
        await Until(async () => (await bob.LoadLocalHistoryAsync(a)).Count == 1);
        await bob.SendTextAsync(a, "hi alice");
        await Until(async () => (await alice.LoadLocalHistoryAsync(b)).Count == 2);
        // A short pause lets any duplicate delivery arrive, so the counts below really show each
        // message stored once.
        await Task.Delay(200);

        var aliceView = await alice.LoadLocalHistoryAsync(b);
        var bobView = await bob.LoadLocalHistoryAsync(a);
        Assert.Equal(["hi bob", "hi alice"], aliceView.Select(m => m.Text));
        Assert.Equal(["hi bob", "hi alice"], bobView.Select(m => m.Text));
        Assert.All(aliceView.Concat(bobView), m => Assert.Equal(ChatSendState.Sent, m.SendState));
        // The receiver files a direct message under the sender's id as the conversation.
        Assert.Equal((a, a), (bobView[0].ConversationId, bobView[0].From));
    }

    [Fact]
    public async Task AClientThatLogsInAgain_GetsTheHistory_AndUnreadCountsFromLoginLandInTheRepository()
    {
        string a = Unique("a"), b = Unique("b");
        // The sender disconnects before the receiver has ever logged in, so the server holds both
        // messages. The unread count of 2 arrives with the receiver's login.
        await using (var alice = await LoggedInAsync(a))
        {
            await alice.SendTextAsync(b, "one");
            await alice.SendTextAsync(b, "two");
        }

        await using var bob = await LoggedInAsync(b);
        await Until(async () => (await bob.LoadConversationsAsync()).Any(c => c.Id == a));
        Assert.Equal(2, (await bob.LoadConversationsAsync()).Single(c => c.Id == a).UnreadCount);
        await bob.RequestHistoryAsync(a);
        await Until(async () => (await bob.LoadLocalHistoryAsync(a)).Count == 2);

        // A second data folder starts with no local history, so the two messages can only come
        // from the server's history reply.
        await using var aliceElsewhere = await LoggedInAsync(a, Path.Combine(_dir.Path, "other"));
        await aliceElsewhere.RequestHistoryAsync(b);
        await Until(async () => (await aliceElsewhere.LoadLocalHistoryAsync(b)).Count == 2);
        Assert.Equal(["one", "two"], (await aliceElsewhere.LoadLocalHistoryAsync(b)).Select(m => m.Text));
    }

    [Fact]
    public async Task GroupMessage_ReachesTheOtherMember()
    {
        string a = Unique("a"), b = Unique("b"), group = Unique("grp");
        await using var alice = await LoggedInAsync(a);
        await using var bob = await LoggedInAsync(b);
        await bob.JoinGroupAsync(group);
        await Until(async () => (await bob.LoadConversationsAsync()).Any(c => c.Id == group && c.Type == ChatConversationType.Group));
        ChatMessage? received = null;
        bob.MessageReceived += (_, m) => received = m;

        // The third argument is the message level, and the test expects such a message to arrive
        // with Kind Level.
        await alice.SendGroupTextAsync(group, "{\"type\":\"下载加速\"}", "warn");
        await Until(() => Task.FromResult(received is not null));

        Assert.Equal((group, a, ChatMessageKind.Level, ChatConversationType.Group), (received!.ConversationId, received.From, received.Kind, received.ConversationType));
        Assert.Single(await alice.LoadLocalHistoryAsync(group));
    }

    [Fact]
    public async Task Image_IsUploadedAndStoredWithItsLocalPath_AndSendingToAnEmptyPeerDoesNothing()
    {
        string a = Unique("a"), b = Unique("b");
        await using var alice = await LoggedInAsync(a);
        await using var bob = await LoggedInAsync(b);
        var image = Path.Combine(_dir.Path, "pic.png");
        File.WriteAllBytes(image, [137, 80, 78, 71, 1, 2, 3]);

        await alice.SendImageAsync(b, image);
        // Empty and whitespace-only peer ids are ignored without an exception. They leave no
        // history entry and, as checked at the end, no conversation.
        await alice.SendTextAsync("", "lost");
        await alice.SendTextAsync(" ", "lost");

        var mine = Assert.Single(await alice.LoadLocalHistoryAsync(b));
        Assert.Equal(ChatMessageKind.Image, mine.Kind);
        Assert.True(File.Exists(mine.Media!.LocalPath));
        await Until(async () => (await bob.LoadLocalHistoryAsync(a)).Count == 1);
        var theirs = (await bob.LoadLocalHistoryAsync(a))[0];
        using var http = new HttpClient();
        // The receiver's MediaUrl must serve exactly the bytes of the file that was uploaded.
        Assert.Equal(File.ReadAllBytes(image), await http.GetByteArrayAsync(theirs.Media!.MediaUrl));
        Assert.DoesNotContain(await alice.LoadConversationsAsync(), c => c.Id.Trim().Length == 0);
    }
}
