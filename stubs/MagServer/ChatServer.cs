// STAND-IN for the service's chat server (see MagServerHost.cs): the WebSocket at /ws (JSON frames
// keyed by "cmd") and the image upload at /chat/upload. It relays direct and group messages to the
// connected peers and keeps them for history; it hands out no session key, so text goes plain.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MagServer;

internal static class ChatServer
{
    private sealed record Message(string From, string To, string? GroupId, string Text, string Level, long Time, string MediaUrl);

    private sealed class Chat
    {
        public ConcurrentDictionary<WebSocket, string> Sockets { get; } = new();
        public ConcurrentDictionary<WebSocket, SemaphoreSlim> Gates { get; } = new();
        public Dictionary<string, string> Sessions { get; } = [];
        public Dictionary<string, HashSet<string>> Friends { get; } = [];
        public Dictionary<string, HashSet<string>> Groups { get; } = [];
        public List<Message> Messages { get; } = [];
        public Dictionary<(string User, string Conversation), long> ReadMarks { get; } = [];
        public Dictionary<string, (string Mime, byte[] Bytes)> Media { get; } = [];
    }

    public static void Map(WebApplication app, MagServerHost.State state)
    {
        var chat = new Chat();
        app.Map("/ws", (RequestDelegate)(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            chat.Gates[socket] = new SemaphoreSlim(1, 1);
            await RunAsync(chat, state, socket, context.RequestAborted);
            chat.Sockets.TryRemove(socket, out _);
            chat.Gates.TryRemove(socket, out _);
        }));
        app.MapPost("/chat/upload", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? from;
            lock (chat) from = chat.Sessions.GetValueOrDefault(form["sessionId"].ToString());
            if (from is null || form.Files["file"] is not { } file) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + Path.GetExtension(file.FileName);
            var url = $"{request.Scheme}://{request.Host}/chat/media/{id}";
            var message = new Message(from, form["to"].ToString(), null, "[图片]", "", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), url);
            lock (chat)
            {
                chat.Media[id] = (file.ContentType, buffer.ToArray());
                chat.Messages.Add(message);
            }
            await SendToAsync(chat, message.To, Frame("chat", message));
            return Results.Json(new { url, thumbUrl = "", time = message.Time, text = message.Text });
        });
        app.MapGet("/chat/media/{id}", (string id) =>
        {
            lock (chat) return chat.Media.TryGetValue(id, out var m) ? Results.Bytes(m.Bytes, m.Mime) : Results.NotFound();
        });
    }

    private static async Task RunAsync(Chat chat, MagServerHost.State state, WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        string? user = null;
        while (socket.State == WebSocketState.Open)
        {
            using var frame = new MemoryStream();
            WebSocketReceiveResult result;
            try
            {
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct);
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                return;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                return;
            }
            JsonElement m;
            try { m = JsonDocument.Parse(frame.ToArray()).RootElement; }
            catch (JsonException) { continue; }
            var cmd = MagServerHost.Str(m, "cmd");
            if (cmd == "login")
            {
                user = MagServerHost.Str(m, "userId");
                // A user signs in with the id of a device bound to the account.
                bool ok;
                lock (state) ok = state.Accounts.TryGetValue(user, out var account) && account.Devices.Contains(MagServerHost.Str(m, "password"));
                var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                Dictionary<string, int> unread;
                lock (chat)
                {
                    if (ok) chat.Sessions[session] = user;
                    unread = ok ? Unread(chat, user) : [];
                }
                if (ok) chat.Sockets[socket] = user;
                await SendAsync(chat, socket, new { cmd = "loginResp", code = ok ? 0 : 1, sessionId = ok ? session : "", unread });
                continue;
            }
            if (user is null || !chat.Sockets.ContainsKey(socket)) continue;
            await HandleAsync(chat, socket, user, cmd, m);
        }
    }

    private static async Task HandleAsync(Chat chat, WebSocket socket, string user, string cmd, JsonElement m)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The sender's own time is kept when it's close to the server's, so its echo matches its copy.
        var time = m.TryGetProperty("time", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var sent) && Math.Abs(sent - now) < 60 ? sent : now;
        switch (cmd)
        {
            case "getFriendList":
                lock (chat) m = JsonSerializer.SerializeToElement(new { cmd = "friendList", friends = Set(chat.Friends, user).Select(f => new { id = f, name = f }) });
                await SendAsync(chat, socket, m);
                break;
            case "addFriend":
                lock (chat)
                {
                    Set(chat.Friends, user).Add(MagServerHost.Str(m, "peerId"));
                    Set(chat.Friends, MagServerHost.Str(m, "peerId")).Add(user);
                }
                break;
            case "getGroupList":
                lock (chat) m = JsonSerializer.SerializeToElement(new { cmd = "groupList", groups = chat.Groups.Where(g => g.Value.Contains(user)).Select(g => new { id = g.Key, name = g.Key }) });
                await SendAsync(chat, socket, m);
                break;
            case "joinGroup":
                lock (chat) Set(chat.Groups, MagServerHost.Str(m, "groupId")).Add(user);
                await SendAsync(chat, socket, new { cmd = "joinGroupResp", code = 0 });
                break;
            case "sendChat":
            {
                var message = new Message(user, MagServerHost.Str(m, "to"), null, MagServerHost.Str(m, "text"), "", time, "");
                lock (chat) chat.Messages.Add(message);
                await SendToAsync(chat, message.To, Frame("chat", message));
                await SendToAsync(chat, user, Frame("chat", message));
                break;
            }
            case "sendGroupMsg":
            {
                var group = MagServerHost.Str(m, "groupId");
                var message = new Message(user, group, group, MagServerHost.Str(m, "text"), MagServerHost.Str(m, "level"), time, "");
                string[] members;
                lock (chat)
                {
                    var set = Set(chat.Groups, group);
                    set.Add(user);
                    members = [.. set];
                    chat.Messages.Add(message);
                }
                foreach (var member in members) await SendToAsync(chat, member, Frame("groupMsg", message));
                break;
            }
            case "getChatHistory" or "getGroupHistory":
            {
                var group = cmd == "getGroupHistory";
                var peer = MagServerHost.Str(m, group ? "groupId" : "peerId");
                var before = m.TryGetProperty("before", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : long.MaxValue;
                var limit = m.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var n) ? Math.Clamp(n, 1, 200) : 50;
                List<Message> history;
                lock (chat)
                {
                    history = chat.Messages.Where(x => x.Time < before && (group
                            ? x.GroupId == peer
                            : x.GroupId is null && ((x.From == user && x.To == peer) || (x.From == peer && x.To == user))))
                        .TakeLast(limit).ToList();
                }
                await SendAsync(chat, socket, new { cmd = group ? "groupHistory" : "chatHistory", groupId = group ? peer : null, peerId = peer, messages = history.Select(Json) });
                break;
            }
            case "readChat":
                lock (chat) chat.ReadMarks[(user, MagServerHost.Str(m, "peerId"))] = time;
                break;
        }
    }

    /// <summary>Messages to the user (direct) or in the user's groups, from others, after the user's read mark.</summary>
    private static Dictionary<string, int> Unread(Chat chat, string user)
        => chat.Messages
            .Where(x => x.From != user && (x.GroupId is null ? x.To == user : Set(chat.Groups, x.GroupId).Contains(user)))
            .GroupBy(x => x.GroupId ?? x.From)
            .Select(g => (g.Key, Count: g.Count(x => x.Time > chat.ReadMarks.GetValueOrDefault((user, g.Key), 0))))
            .Where(p => p.Count > 0)
            .ToDictionary(p => p.Key, p => p.Count);

    private static HashSet<string> Set(Dictionary<string, HashSet<string>> sets, string key)
        => sets.TryGetValue(key, out var set) ? set : sets[key] = [];

    private static object Json(Message m) => new
    {
        from = m.From, to = m.To, groupId = m.GroupId, text = m.Text, level = m.Level, time = m.Time,
        mediaType = m.MediaUrl.Length > 0 ? "image" : "", mediaUrl = m.MediaUrl, thumbUrl = ""
    };

    private static JsonElement Frame(string cmd, Message m)
    {
        var json = JsonSerializer.SerializeToNode(Json(m))!;
        json["cmd"] = cmd;
        return JsonSerializer.SerializeToElement(json);
    }

    private static async Task SendToAsync(Chat chat, string user, object payload)
    {
        foreach (var (socket, owner) in chat.Sockets)
            if (owner == user) await SendAsync(chat, socket, payload);
    }

    /// <summary>A socket takes one send at a time, so sends to it are queued on its gate.</summary>
    private static async Task SendAsync(Chat chat, WebSocket socket, object payload)
    {
        if (!chat.Gates.TryGetValue(socket, out var gate)) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await gate.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            gate.Release();
        }
    }
}
