/*
 * Defines the types the chat core and its host share: status, kind, send-state and
 * conversation-type enums, the message, media and conversation records, the host context and the
 * IChatClient surface. The protocol codec fills ChatMessage and ChatConversation from server
 * frames and reads IChatHostContext to build the login command. ChatMediaService uses the host's
 * data directory and WebSocket URL. Conversation ids are peer ids for direct chats and group ids
 * for groups.
 */
namespace Elvilin.Chat.Core.Contracts;

public enum ChatConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    LoggedIn,
    LoginFailed
}

public enum ChatMessageKind
{
    Text,
    /// <summary>
    /// The codec gives Level to a message with a non-empty level field and no media; when both are
    /// present, Image wins.
    /// </summary>
    Level,
    Image
}

public enum ChatSendState
{
    /// <summary>
    /// Every message the codec decodes from the server is created as Sent.
    /// </summary>
    Pending,
    Sent,
    Failed
}

public enum ChatConversationType
{
    Direct,
    Group
}

/// <summary>An image message's media: its server URLs and the local copies, where there are any.</summary>
public sealed record ChatMedia(string MediaType, string MediaUrl, string ThumbUrl, string LocalPath, string LocalThumbPath);

/// <summary>
/// One message. ConversationId is the peer (or group) the message belongs to, so an incoming
/// direct message has From == ConversationId.
/// </summary>
public sealed record ChatMessage(
    string Id,
    string ConversationId,
    string From,
    string To,
    DateTimeOffset SentAt,
    ChatMessageKind Kind,
    string Text,
    ChatMedia? Media,
    ChatSendState SendState,
    string Level = "",
    string SenderName = "",
    ChatConversationType ConversationType = ChatConversationType.Direct);

/// <summary>
/// The codec builds friend and group entries with zero unread, an empty last message and no time,
/// and Title falls back to the id when the server sends no name.
/// </summary>
public sealed record ChatConversation(
    string Id,
    string Title,
    int UnreadCount,
    string LastMessage,
    DateTimeOffset? LastMessageAt,
    ChatConversationType Type = ChatConversationType.Direct);

/// <summary>What the host application tells the chat client about the signed-in user.</summary>
public interface IChatHostContext
{
    string CurrentUserId { get; }
    string DisplayName { get; }
    /// <summary>
    /// Sent as the login command's password field.
    /// </summary>
    string PasswordOrDeviceToken { get; }
    string DeviceId { get; }
    string BundleId { get; }
    string TermType { get; }
    string SoftVersion { get; }
    int CodeVersion { get; }
    /// <summary>
    /// ChatMediaService derives its upload address from this: wss becomes https, any other scheme
    /// http, with the same host and port.
    /// </summary>
    Uri WebSocketUrl { get; }
    /// <summary>
    /// ChatMediaService caches prepared images under chat/media inside this directory.
    /// </summary>
    string DataDirectory { get; }
}

public interface IChatClient
{
    event EventHandler<ChatConnectionStatus>? StatusChanged;
    event EventHandler<ChatMessage>? MessageReceived;
    event EventHandler<IReadOnlyDictionary<string, int>>? UnreadChanged;
    event EventHandler? ConversationsChanged;

    ChatConnectionStatus Status { get; }
    string CurrentUserId { get; }

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ChatMessage>> LoadLocalHistoryAsync(string peerId, int limit = 80, CancellationToken ct = default);
    Task RequestFriendListAsync(CancellationToken ct = default);
    Task AddFriendAsync(string peerId, CancellationToken ct = default);
    Task RequestGroupListAsync(CancellationToken ct = default);
    Task JoinGroupAsync(string groupId, CancellationToken ct = default);
    Task RequestHistoryAsync(string peerId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default);
    Task RequestGroupHistoryAsync(string groupId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default);
    Task SendTextAsync(string peerId, string text, CancellationToken ct = default);
    Task SendGroupTextAsync(string groupId, string text, string level = "", CancellationToken ct = default);
    Task SendImageAsync(string peerId, string imagePath, CancellationToken ct = default);
    Task MarkReadAsync(string peerId, DateTimeOffset? readTime = null, CancellationToken ct = default);
}
