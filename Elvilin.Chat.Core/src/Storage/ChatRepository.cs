using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elvilin.Chat.Core.Contracts;

namespace Elvilin.Chat.Core.Storage;

/// <summary>
/// The current user's conversations and messages, as JSON files under
/// DataDirectory/chat/&lt;user&gt;/ (conversations.json and one file per conversation). The user is
/// read at every call, so an account switch changes the store. Calls are serialised.
/// </summary>
public sealed class ChatRepository(string dataDirectory, Func<string> currentUserId)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// This is how far apart, in either direction, an own message and its server copy may be and
    /// still be merged.
    /// </summary>
    private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This gate allows one call at a time, covering any store switch, the change itself and the
    /// save.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UserStore? _store;

    public Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default)
        => WithStore<IReadOnlyList<ChatConversation>>(s => s.Conversations.Values.OrderByDescending(c => c.LastMessageAt ?? DateTimeOffset.MinValue).ToList(), [], save: false);

    /// <summary>The last <paramref name="limit"/> messages of a conversation, oldest first.</summary>
    public Task<IReadOnlyList<ChatMessage>> LoadMessagesAsync(string conversationId, int limit, CancellationToken ct = default)
        => WithStore<IReadOnlyList<ChatMessage>>(s => s.Messages(conversationId).Items.OrderBy(m => m.SentAt).TakeLast(limit).ToList(), [], save: false);

    public Task UpsertConversationAsync(ChatConversation conversation, CancellationToken ct = default) => UpsertConversationsAsync([conversation], ct);

    /// <summary>Adds or retitles conversations; unread counts and last messages are kept.</summary>
    public Task UpsertConversationsAsync(IEnumerable<ChatConversation> conversations, CancellationToken ct = default)
        => Change(s =>
        {
            foreach (var c in conversations)
                s.Conversations[c.Id] = s.Conversations.TryGetValue(c.Id, out var old) ? old with { Title = c.Title, Type = c.Type } : c;
            return true;
        });

    /// <summary>
    /// Stores a message by its id. A server copy of an own message sent moments before (same text,
    /// within a few seconds) is merged into the local echo instead of being stored twice. A new
    /// incoming message counts as unread.
    /// </summary>
    public Task UpsertMessageAsync(ChatMessage message, bool incoming, CancellationToken ct = default)
        => Change(s =>
        {
            var file = s.Messages(message.ConversationId);
            // A server id merged earlier resolves to the local echo's id, so a repeat of the
            // server copy updates the echo.
            var id = file.Aliases.GetValueOrDefault(message.Id, message.Id);
            var existing = file.Items.FindIndex(m => m.Id == id);
            // Only own messages are echo candidates. For example, an echo at 10:00:02 and a server
            // copy at 10:00:05 with the same kind and text are 3 s apart, so they merge.
            if (existing < 0 && string.Equals(message.From, s.UserId, StringComparison.OrdinalIgnoreCase))
            {
                existing = file.Items.FindIndex(m => m.Id != message.Id && m.From == message.From && m.Kind == message.Kind && m.Text == message.Text
                                                     && (m.SentAt - message.SentAt).Duration() <= EchoWindow && !file.Aliases.ContainsValue(m.Id));
                // The alias lets later copies under the server id find the echo directly.
                if (existing >= 0) file.Aliases[message.Id] = file.Items[existing].Id;
            }
            if (existing >= 0)
            {
                var old = file.Items[existing];
                // The stored id stays the same. A new media path wins only when it is non-empty.
                // Once Sent, the state never drops back to Pending or Failed.
                file.Items[existing] = message with
                {
                    Id = old.Id,
                    Media = message.Media is { } media && old.Media is { } kept
                        ? media with { LocalPath = Pick(media.LocalPath, kept.LocalPath), LocalThumbPath = Pick(media.LocalThumbPath, kept.LocalThumbPath) }
                        : message.Media ?? old.Media,
                    SendState = message.SendState == ChatSendState.Sent || old.SendState == ChatSendState.Sent ? ChatSendState.Sent : message.SendState
                };
            }
            else
            {
                file.Items.Add(message);
                // The index is written only for added messages, so a merged message stays indexed
                // under its original id.
                s.Index[message.Id] = message.ConversationId;
            }
            var conversation = s.Conversations.GetValueOrDefault(message.ConversationId)
                               ?? new ChatConversation(message.ConversationId, message.ConversationId, 0, "", null, message.ConversationType);
            // Only a message that is newer, or equally new, changes the preview, so loading older
            // history leaves it as it is.
            if (conversation.LastMessageAt is null || message.SentAt >= conversation.LastMessageAt)
                conversation = conversation with { LastMessage = message.Kind == ChatMessageKind.Image ? "[图片]" : message.Text, LastMessageAt = message.SentAt };
            // Unread rises only for a newly added incoming message, never for an update or a
            // merge.
            if (incoming && existing < 0) conversation = conversation with { UnreadCount = conversation.UnreadCount + 1 };
            s.Conversations[message.ConversationId] = conversation;
            // Only conversations marked dirty have their message file rewritten on save.
            s.Dirty.Add(message.ConversationId);
            return true;
        });

    public Task UpdateSendStateAsync(string messageId, ChatSendState state, CancellationToken ct = default)
        => Change(s =>
        {
            // A false result does not stop the save, which always runs after a change.
            if (!s.Index.TryGetValue(messageId, out var conversationId)) return false;
            var file = s.Messages(conversationId);
            var i = file.Items.FindIndex(m => m.Id == messageId);
            if (i < 0) return false;
            file.Items[i] = file.Items[i] with { SendState = state };
            s.Dirty.Add(conversationId);
            return true;
        });

    public Task MarkReadAsync(string conversationId, CancellationToken ct = default)
        => Change(s =>
        {
            // An unknown conversation is left out, but the store is still saved.
            if (s.Conversations.TryGetValue(conversationId, out var c)) s.Conversations[conversationId] = c with { UnreadCount = 0 };
            return true;
        });

    /// <summary>Sets the server's unread counts; a conversation it doesn't name has none.</summary>
    public Task ApplyUnreadCountsAsync(IReadOnlyDictionary<string, int> counts, CancellationToken ct = default)
        => Change(s =>
        {
            // Every count is overwritten, and a conversation the map does not name drops to 0.
            foreach (var c in s.Conversations.Values.ToList()) s.Conversations[c.Id] = c with { UnreadCount = counts.GetValueOrDefault(c.Id) };
            foreach (var (id, count) in counts)
                if (!s.Conversations.ContainsKey(id)) s.Conversations[id] = new ChatConversation(id, id, count, "", null);
            return true;
        });

    private static string Pick(string preferred, string fallback) => string.IsNullOrEmpty(preferred) ? fallback : preferred;

    private Task Change(Func<UserStore, bool> change) => WithStore(change, false, save: true);

    private async Task<T> WithStore<T>(Func<UserStore, T> action, T empty, bool save)
    {
        var user = currentUserId().Trim();
        // With no user, a read gives the empty value and a change is dropped without being stored.
        if (user.Length == 0) return empty;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The store is reloaded only when the user differs ignoring case. Each change was
            // saved at once, so dropping the old store loses nothing.
            if (_store is null || !string.Equals(_store.UserId, user, StringComparison.OrdinalIgnoreCase))
                _store = UserStore.Load(Path.Combine(dataDirectory, "chat", SafeName(user)), user);
            var result = action(_store);
            // conversations.json is rewritten on every change, together with each dirty message
            // file.
            if (save) await _store.SaveAsync().ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string SafeName(string value)
    {
        // Any character other than an ASCII letter, a digit, '-' or '_' becomes '_'. For example,
        // "a.b" becomes "a_b" plus a hash suffix, which keeps it apart from the literal "a_b".
        var clean = new string(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return clean == value ? value : clean + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..8];
    }

    private sealed class MessageFile
    {
        public List<ChatMessage> Items { get; set; } = [];
        /// <summary>Server ids of own messages that were merged into their local echo.</summary>
        public Dictionary<string, string> Aliases { get; set; } = [];
    }

    private sealed class UserStore(string directory, string userId)
    {
        private readonly Dictionary<string, MessageFile> _messages = [];
        public string UserId { get; } = userId;
        public Dictionary<string, ChatConversation> Conversations { get; private init; } = [];
        /// <summary>
        /// This maps a message id to its conversation and covers only message files that have been
        /// loaded.
        /// </summary>
        public Dictionary<string, string> Index { get; } = [];
        public HashSet<string> Dirty { get; } = [];

        public static UserStore Load(string directory, string userId)
        {
            var conversations = Read<List<ChatConversation>>(Path.Combine(directory, "conversations.json")) ?? [];
            var store = new UserStore(directory, userId) { Conversations = conversations.ToDictionary(c => c.Id) };
            // Every known conversation's file is loaded up front so the index covers all their
            // messages.
            foreach (var c in conversations) store.Messages(c.Id);
            return store;
        }

        public MessageFile Messages(string conversationId)
        {
            if (_messages.TryGetValue(conversationId, out var file)) return file;
            // A missing or malformed file reads as empty, and the next save of that conversation
            // overwrites it. Other IO errors propagate.
            file = Read<MessageFile>(MessagePath(conversationId)) ?? new MessageFile();
            foreach (var m in file.Items) Index[m.Id] = conversationId;
            return _messages[conversationId] = file;
        }

        public async Task SaveAsync()
        {
            // CreateDirectory also creates the user directory above it.
            Directory.CreateDirectory(Path.Combine(directory, "messages"));
            await WriteAsync(Path.Combine(directory, "conversations.json"), Conversations.Values.ToList()).ConfigureAwait(false);
            // Every dirty id has a loaded file, because Messages is called before Dirty.Add.
            foreach (var id in Dirty) await WriteAsync(MessagePath(id), _messages[id]).ConfigureAwait(false);
            Dirty.Clear();
        }

        private string MessagePath(string conversationId) => Path.Combine(directory, "messages", SafeName(conversationId) + ".json");

        private static T? Read<T>(string path)
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
            catch (JsonException) { return default; }
        }

        private static async Task WriteAsync<T>(string path, T value)
        {
            // The data is written to a temporary file that is then moved over the target, so an
            // interrupted write leaves the previous file whole.
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(value, Json)).ConfigureAwait(false);
            File.Move(path + ".tmp", path, true);
        }
    }
}
