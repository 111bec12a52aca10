/*
 * Converts between chat commands and JSON text frames. Builders produce an object with "cmd" plus
 * fields; the instance ones read the host context or the session crypto, and the static ones need
 * neither. Inbound, Decode checks that the frame is an object with a command, and the Decode
 * methods read fields leniently: a missing or wrong-typed string reads as empty, and a bad number
 * falls back to a default. ApplyLoginResponse sets the session key on the shared ChatCrypto, which
 * BuildSendChat and direct-message decoding go through.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;

namespace Elvilin.Chat.Core.Protocol;

/// <summary>An inbound frame: its "cmd" and the whole JSON object.</summary>
public sealed record ChatEnvelope(string Command, JsonElement Json);

/// <summary>
/// The chat wire format: one JSON object per WebSocket text frame, keyed by "cmd". Direct text is
/// sent through the session's <see cref="ChatCrypto"/>; times are Unix seconds.
/// </summary>
public sealed class ChatProtocolCodec(IChatHostContext host, ChatCrypto crypto)
{
    /// <summary>
    /// Null values stay in the JSON as null, so a history request without a before time sends
    /// "before": null.
    /// </summary>
    public static string Serialize(Dictionary<string, object?> payload) => JsonSerializer.Serialize(payload);

    public static string BuildGetFriendList() => Command("getFriendList");

    public static string BuildAddFriend(string peerId) => Command("addFriend", ("peerId", peerId));

    public static string BuildGetGroupList() => Command("getGroupList");

    public static string BuildJoinGroup(string groupId) => Command("joinGroup", ("groupId", groupId));

    public static string BuildPing() => Command("ping");

    /// <summary>Group text is plain; its time lets the server's echo keep this message's id.</summary>
    public static string BuildSendGroupMsg(string groupId, string text, string level)
        => Command("sendGroupMsg", ("groupId", groupId), ("text", text), ("level", level), ("time", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    /// <summary>
    /// The id a message is stored under, the same for the local echo of a sent message and for the
    /// server's copy of it, so that neither is stored twice.
    /// </summary>
    public static string StableLocalId(string conversationId, string from, long unixSeconds, string text, string? mediaUrl = null)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{conversationId}\n{from}\n{unixSeconds}\n{text}\n{mediaUrl}")))[..32].ToLowerInvariant();

    /// <summary>
    /// The device token goes in the password field, and every value is read from the host context
    /// at the moment of the call.
    /// </summary>
    public string BuildLogin() => Command("login",
        ("userId", host.CurrentUserId), ("displayName", host.DisplayName), ("password", host.PasswordOrDeviceToken), ("deviceId", host.DeviceId),
        ("bundleId", host.BundleId), ("termType", host.TermType), ("softVersion", host.SoftVersion), ("codeVersion", host.CodeVersion));

    /// <summary>
    /// before is sent as Unix seconds, or as null when not given.
    /// </summary>
    public string BuildGetChatHistory(string peerId, DateTimeOffset? before, int limit)
        => Command("getChatHistory", ("peerId", peerId), ("before", before?.ToUnixTimeSeconds()), ("limit", limit));

    public string BuildGetGroupHistory(string groupId, DateTimeOffset? before, int limit)
        => Command("getGroupHistory", ("groupId", groupId), ("before", before?.ToUnixTimeSeconds()), ("limit", limit));

    /// <summary>
    /// Only direct text passes through the crypto; group text in BuildSendGroupMsg is sent as
    /// typed.
    /// </summary>
    public string BuildSendChat(string peerId, string text)
        => Command("sendChat", ("to", peerId), ("text", crypto.EncryptOrPlain(text)), ("time", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    /// <summary>
    /// A missing read time means now.
    /// </summary>
    public string BuildReadChat(string peerId, DateTimeOffset? readTime)
        => Command("readChat", ("peerId", peerId), ("readTime", (readTime ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds()));

    /// <summary>Null for a frame that isn't a JSON object with a "cmd".</summary>
    public ChatEnvelope? Decode(string text)
    {
        // Invalid JSON throws JsonException from Parse instead of returning null; only a parsed
        // non-object, or an object without a non-empty string cmd, gives null.
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Clone is needed because the document is disposed when this method returns, which would
        // leave the root element unusable.
        return root.ValueKind == JsonValueKind.Object && Str(root, "cmd") is { Length: > 0 } cmd ? new ChatEnvelope(cmd, root.Clone()) : null;
    }

    /// <summary>Takes the session key (hex) of a login; none means plain text.</summary>
    public void ApplyLoginResponse(JsonElement json)
    {
        var key = Str(json, "sessionKey");
        // A key is kept only if it is non-empty, even in length and all hex digits: "0a1b" is
        // applied, while "abc" (odd length) or "zz" clears the key to null.
        crypto.SetSessionKeyHex(key.Length > 0 && key.Length % 2 == 0 && key.All(Uri.IsHexDigit) ? key : null);
    }

    public string? DecodeSessionId(JsonElement json) => Str(json, "sessionId") is { Length: > 0 } id ? id : null;

    /// <summary>
    /// Returns -1 when code is missing, not a number, or outside the int range.
    /// </summary>
    public int DecodeCode(JsonElement json) => json.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var value) ? value : -1;

    /// <summary>
    /// Entries whose value is not an int are skipped, and a missing or non-object unread gives an
    /// empty map.
    /// </summary>
    public IReadOnlyDictionary<string, int> DecodeUnreadMap(JsonElement json)
    {
        var map = new Dictionary<string, int>();
        if (json.TryGetProperty("unread", out var unread) && unread.ValueKind == JsonValueKind.Object)
            foreach (var p in unread.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var count)) map[p.Name] = count;
        return map;
    }

    public ChatMessage? DecodeNewChat(JsonElement json) => DecodeMessage(json, null);

    /// <summary>
    /// Messages that fail to decode are dropped, and the rest of the page is kept.
    /// </summary>
    public IEnumerable<ChatMessage> DecodeHistory(JsonElement json) => Items(json, "messages").Select(m => DecodeMessage(m, null)).OfType<ChatMessage>();

    public IEnumerable<ChatConversation> DecodeFriendList(JsonElement json) => Conversations(json, "friends", ChatConversationType.Direct);

    public IEnumerable<ChatConversation> DecodeGroupList(JsonElement json) => Conversations(json, "groups", ChatConversationType.Group);

    public ChatMessage? DecodeGroupMessage(JsonElement json) => DecodeMessage(json, Str(json, "groupId"));

    /// <summary>
    /// The frame-level groupId wins; a message's own groupId is used only when the frame has none,
    /// and a message with neither is dropped.
    /// </summary>
    public IEnumerable<ChatMessage> DecodeGroupHistory(JsonElement json)
        => Items(json, "messages").Select(m => DecodeMessage(m, Str(json, "groupId") is { Length: > 0 } g ? g : Str(m, "groupId"))).OfType<ChatMessage>();

    /// <summary>A direct message when groupId is null, else a message of that group.</summary>
    private ChatMessage? DecodeMessage(JsonElement m, string? groupId)
    {
        string from = Str(m, "from"), to = Str(m, "to");
        // Direct messages need both from and to, and group messages need from and a group id; a
        // null groupId selects direct mode, while an empty one rejects the message.
        if (from.Length == 0 || (groupId is null && to.Length == 0) || groupId is { Length: 0 }) return null;
        var text = groupId is null ? crypto.DecryptOrPlain(Str(m, "text")) : Str(m, "text");
        // A null from DecryptOrPlain drops the message.
        if (text is null) return null;
        // Without a numeric time the current time is used, and because the id hashes the time,
        // that choice also shapes the id.
        var time = m.TryGetProperty("time", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var seconds) ? seconds : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // For direct chats the conversation is the other party: from equal to the current user
        // (ignoring case) with to = B gives B, and an incoming message from B also gives B.
        var conversation = groupId ?? (string.Equals(from, host.CurrentUserId, StringComparison.OrdinalIgnoreCase) ? to : from);
        var mediaUrl = Str(m, "mediaUrl");
        var level = Str(m, "level");
        // Any mediaUrl makes the message an image; mediaType defaults to "image" and the local
        // paths start empty.
        var media = mediaUrl.Length > 0 ? new ChatMedia(Str(m, "mediaType") is { Length: > 0 } type ? type : "image", mediaUrl, Str(m, "thumbUrl"), "", "") : null;
        // The id is the first 32 lowercase hex characters of a SHA-256 over conversation, sender,
        // time, text and media URL, so two copies of a message share an id only when all five
        // agree.
        return new ChatMessage(
            StableLocalId(conversation, from, time, text, media?.MediaUrl),
            conversation,
            from,
            groupId ?? to,
            DateTimeOffset.FromUnixTimeSeconds(time),
            media is not null ? ChatMessageKind.Image : level.Length > 0 ? ChatMessageKind.Level : ChatMessageKind.Text,
            text,
            media,
            ChatSendState.Sent,
            level,
            Str(m, "fromName"),
            groupId is null ? ChatConversationType.Direct : ChatConversationType.Group);
    }

    /// <summary>
    /// Entries without a string id are skipped.
    /// </summary>
    private static IEnumerable<ChatConversation> Conversations(JsonElement json, string name, ChatConversationType type)
        => Items(json, name).Where(i => Str(i, "id").Length > 0)
            .Select(i => new ChatConversation(Str(i, "id"), Str(i, "name") is { Length: > 0 } title ? title : Str(i, "id"), 0, "", null, type))
            .ToList();

    /// <summary>
    /// Copies the array into a list; a missing or non-array property yields an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement json, string name)
        => json.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray().ToList() : [];

    /// <summary>
    /// Non-string values, numbers included, read as empty, so a numeric id counts as missing.
    /// </summary>
    private static string Str(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Fields are applied in order, so a repeated key keeps its last value, and a field named cmd
    /// would replace the command.
    /// </summary>
    private static string Command(string cmd, params (string Key, object? Value)[] fields)
    {
        var payload = new Dictionary<string, object?> { ["cmd"] = cmd };
        foreach (var (key, value) in fields) payload[key] = value;
        return Serialize(payload);
    }
}
