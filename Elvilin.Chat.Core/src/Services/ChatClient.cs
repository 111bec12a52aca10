/*
 * Runs one WebSocket chat session for the host's current user: connecting, login, background
 * receive and heartbeat loops, and the chat commands. Every outbound frame goes through
 * SendRawAsync. Inbound frames are reassembled, decoded by the codec, written to the repository,
 * and then raised as events. Status changes only through SetStatus, which raises StatusChanged;
 * EnsureLoggedInAsync connects on demand and waits on that event for the login outcome.
 * _connectionUserId records which user the socket was opened for, so frames are ignored once the
 * host's current user differs.
 */
namespace Elvilin.Chat.Core.Services;

using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Media;
using Elvilin.Chat.Core.Protocol;
using Elvilin.Chat.Core.Storage;

public sealed class ChatClient : IChatClient, IAsyncDisposable
{
	private readonly IChatHostContext _host;
	private readonly ChatCrypto _crypto;
	private readonly ChatProtocolCodec _codec;
	private readonly ChatRepository _repository;
	private readonly ChatMediaService _media;
	/// <summary>
	/// Shared by the command methods, the receive handler and the heartbeat loop. DisposeAsync
	/// disposes it.
	/// </summary>
	private readonly SemaphoreSlim _sendGate = new(1, 1);

	private ClientWebSocket? _ws;
	private CancellationTokenSource? _runCts;
	private Task? _receiveTask;
	private Task? _heartbeatTask;
	/// <summary>
	/// Holds the trimmed user id of the live socket, or empty after DisconnectAsync.
	/// </summary>
	private string _connectionUserId = "";

	public event EventHandler<ChatConnectionStatus>? StatusChanged;
	public event EventHandler<ChatMessage>? MessageReceived;
	public event EventHandler<IReadOnlyDictionary<string, int>>? UnreadChanged;
	public event EventHandler? ConversationsChanged;

	public ChatConnectionStatus Status { get; private set; } = ChatConnectionStatus.Disconnected;
	public string CurrentUserId => _host.CurrentUserId;

	public ChatClient(IChatHostContext host, IChatImageProcessor? imageProcessor = null, HttpClient? http = null)
	{
		_host = host;
		_crypto = new ChatCrypto();
		_codec = new ChatProtocolCodec(host, _crypto);
		_repository = new ChatRepository(host.DataDirectory, () => host.CurrentUserId);
		_media = new ChatMediaService(host, imageProcessor ?? new BasicChatImageProcessor(), http);
	}

	public async Task ConnectAsync(CancellationToken ct = default)
	{
		var requestedUserId = _host.CurrentUserId.Trim();
		if (requestedUserId.Length == 0)
		{
			throw new InvalidOperationException("Chat login requires a current user.");
		}
		// While already connecting or connected for the same user (compared case-insensitively, so
		// "bob" matches "Bob"), the call returns early. A different user gets a full disconnect
		// first.
		if (Status is ChatConnectionStatus.Connecting or ChatConnectionStatus.Connected or ChatConnectionStatus.LoggedIn)
		{
			if (string.Equals(_connectionUserId, requestedUserId, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			await DisconnectAsync(ct).ConfigureAwait(false);
		}
		else if (_ws is not null)
		{
			// The last socket was closed by the server or its login failed: end it and its loops first.
			await DisconnectAsync(ct).ConfigureAwait(false);
		}
		// DisconnectAsync only cancels the previous token source, so it is disposed here before
		// being replaced.
		_runCts?.Dispose();
		_connectionUserId = requestedUserId;
		SetStatus(ChatConnectionStatus.Connecting);
		// Linked to the caller's token, so cancelling that token later also stops both loops.
		_runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		_ws = new ClientWebSocket();
		try
		{
			await _ws.ConnectAsync(_host.WebSocketUrl, ct).ConfigureAwait(false);
		}
		catch
		{
			// A failed connect leaves the client disconnected and clean, so a later connect starts over.
			await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
			throw;
		}
		SetStatus(ChatConnectionStatus.Connected);
		// The loops are started but not awaited. The receive loop runs before login is sent so
		// that loginResp is read; only a loginResp with code 0 moves Status to LoggedIn.
		_receiveTask = ReceiveLoopAsync(_runCts.Token);
		_heartbeatTask = HeartbeatLoopAsync(_runCts.Token);
		await SendRawAsync(_codec.BuildLogin(), ct).ConfigureAwait(false);
	}

	public async Task DisconnectAsync(CancellationToken ct = default)
	{
		var ws = _ws;
		// Logout is attempted only on an open socket. A WebSocketException is swallowed so the
		// teardown below still runs.
		if (ws is { State: WebSocketState.Open })
		{
			try
			{
				await SendRawAsync(ChatProtocolCodec.Serialize(new Dictionary<string, object?> { ["cmd"] = "logout" }), ct).ConfigureAwait(false);
				await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "logout", ct).ConfigureAwait(false);
			}
			catch (WebSocketException)
			{
			}
		}

		// Cancelling a pending receive aborts the socket, so the loops are stopped after the logout and close.
		_runCts?.Cancel();
		_ws?.Dispose();
		_ws = null;
		_connectionUserId = "";
		SetStatus(ChatConnectionStatus.Disconnected);
	}

	/// <summary>
	/// Both local reads use only the repository and need no socket.
	/// </summary>
	public Task<IReadOnlyList<ChatConversation>> LoadConversationsAsync(CancellationToken ct = default) => _repository.LoadConversationsAsync(ct);

	public Task<IReadOnlyList<ChatMessage>> LoadLocalHistoryAsync(string peerId, int limit = 80, CancellationToken ct = default) =>
		_repository.LoadMessagesAsync(peerId, limit, ct);

	public async Task RequestFriendListAsync(CancellationToken ct = default)
	{
		await EnsureLoggedInAsync(ct).ConfigureAwait(false);
		await SendRawAsync(ChatProtocolCodec.BuildGetFriendList(), ct).ConfigureAwait(false);
	}

	public async Task AddFriendAsync(string peerId, CancellationToken ct = default)
	{
		// A blank id is ignored without an error. Otherwise the id is trimmed before it is sent
		// and stored.
		if (string.IsNullOrWhiteSpace(peerId))
		{
			return;
		}

		peerId = peerId.Trim();
		await EnsureLoggedInAsync(ct).ConfigureAwait(false);
		await SendRawAsync(ChatProtocolCodec.BuildAddFriend(peerId), ct).ConfigureAwait(false);
		// The conversation is stored locally as soon as the request is sent, without waiting for
		// any server reply.
		await _repository.UpsertConversationAsync(new ChatConversation(peerId, peerId, 0, "", null), ct).ConfigureAwait(false);
		ConversationsChanged?.Invoke(this, EventArgs.Empty);
	}

	public async Task RequestGroupListAsync(CancellationToken ct = default)
	{
		await EnsureLoggedInAsync(ct).ConfigureAwait(false);
		await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
	}

	public async Task JoinGroupAsync(string groupId, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(groupId))
		{
			return;
		}

		groupId = groupId.Trim();
		await EnsureLoggedInAsync(ct).ConfigureAwait(false);
		await SendRawAsync(ChatProtocolCodec.BuildJoinGroup(groupId), ct).ConfigureAwait(false);
		await _repository.UpsertConversationAsync(new ChatConversation(groupId, groupId, 0, "", null, ChatConversationType.Group), ct).ConfigureAwait(false);
		ConversationsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// These two requests go straight to SendRawAsync, which throws InvalidOperationException when
	/// the socket is not open.
	/// </summary>
	public Task RequestHistoryAsync(string peerId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default) =>
		SendRawAsync(_codec.BuildGetChatHistory(peerId, before, limit), ct);

	public Task RequestGroupHistoryAsync(string groupId, DateTimeOffset? before = null, int limit = 50, CancellationToken ct = default) =>
		SendRawAsync(_codec.BuildGetGroupHistory(groupId, before, limit), ct);

	public async Task SendTextAsync(string peerId, string text, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(peerId) || string.IsNullOrWhiteSpace(text))
		{
			return;
		}

		// The local id is built from the peer, the sender, whole Unix seconds and the text.
		var now = DateTimeOffset.UtcNow;
		var localId = ChatProtocolCodec.StableLocalId(peerId, _host.CurrentUserId, now.ToUnixTimeSeconds(), text);
		var message = new ChatMessage(localId, peerId, _host.CurrentUserId, peerId, now, ChatMessageKind.Text, text, null, ChatSendState.Pending);
		// The message is stored and raised as Pending before the network send, then updated to
		// Sent or Failed. The false flag matches the one HandleInboundAsync passes for the user's
		// own messages.
		await _repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
		MessageReceived?.Invoke(this, message);

		try
		{
			await SendRawAsync(_codec.BuildSendChat(peerId, text), ct).ConfigureAwait(false);
			await _repository.UpdateSendStateAsync(localId, ChatSendState.Sent, ct).ConfigureAwait(false);
		}
		catch
		{
			// A failed send marks the stored message Failed, then rethrows to the caller.
			await _repository.UpdateSendStateAsync(localId, ChatSendState.Failed, ct).ConfigureAwait(false);
			throw;
		}
	}

	public async Task SendGroupTextAsync(string groupId, string text, string level = "", CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(text))
		{
			return;
		}

		var now = DateTimeOffset.UtcNow;
		var localId = ChatProtocolCodec.StableLocalId(groupId, _host.CurrentUserId, now.ToUnixTimeSeconds(), text);
		// A non-blank level turns the message kind into Level; a blank one keeps it as Text.
		var message = new ChatMessage(localId, groupId, _host.CurrentUserId, groupId, now, string.IsNullOrWhiteSpace(level) ? ChatMessageKind.Text : ChatMessageKind.Level, text, null, ChatSendState.Pending, level, "", ChatConversationType.Group);
		await _repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
		MessageReceived?.Invoke(this, message);

		try
		{
			// The login wait sits inside the try, so a login failure or timeout also marks the
			// message Failed.
			await EnsureLoggedInAsync(ct).ConfigureAwait(false);
			await SendRawAsync(ChatProtocolCodec.BuildSendGroupMsg(groupId, text, level), ct).ConfigureAwait(false);
			await _repository.UpdateSendStateAsync(localId, ChatSendState.Sent, ct).ConfigureAwait(false);
			ConversationsChanged?.Invoke(this, EventArgs.Empty);
		}
		catch
		{
			await _repository.UpdateSendStateAsync(localId, ChatSendState.Failed, ct).ConfigureAwait(false);
			throw;
		}
	}

	public async Task SendImageAsync(string peerId, string imagePath, CancellationToken ct = default)
	{
		// The media service performs the upload. A failed upload throws with its error message,
		// and a successful one is stored directly as Sent because no socket frame is sent here.
		var upload = await _media.UploadImageAsync(peerId, imagePath, null, ct).ConfigureAwait(false);
		if (!upload.Success)
		{
			throw new InvalidOperationException(upload.ErrorMessage);
		}

		var media = new ChatMedia(
			upload.MediaType,
			upload.MediaUrl,
			upload.ThumbUrl,
			upload.LocalPath,
			upload.LocalThumbPath);
		// Unlike text messages, the local id here also includes the media URL.
		var localId = ChatProtocolCodec.StableLocalId(peerId, _host.CurrentUserId, upload.SentAt.ToUnixTimeSeconds(), upload.MessageText, upload.MediaUrl);
		var message = new ChatMessage(
			localId,
			peerId,
			_host.CurrentUserId,
			peerId,
			upload.SentAt,
			ChatMessageKind.Image,
			upload.MessageText,
			media,
			ChatSendState.Sent);
		await _repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
		MessageReceived?.Invoke(this, message);
	}

	public async Task MarkReadAsync(string peerId, DateTimeOffset? readTime = null, CancellationToken ct = default)
	{
		// The read mark is stored locally first, so it stays in place even if the socket send
		// throws.
		await _repository.MarkReadAsync(peerId, ct).ConfigureAwait(false);
		await SendRawAsync(_codec.BuildReadChat(peerId, readTime), ct).ConfigureAwait(false);
	}

	public async ValueTask DisposeAsync()
	{
		// Disconnect runs first, while the send gate can still be used for the logout frame.
		await DisconnectAsync().ConfigureAwait(false);
		_sendGate.Dispose();
		_runCts?.Dispose();
	}

	private async Task ReceiveLoopAsync(CancellationToken ct)
	{
		// One 64 KiB buffer is reused for every read. Larger messages are collected in the
		// MemoryStream until EndOfMessage.
		var buffer = new byte[64 * 1024];
		while (!ct.IsCancellationRequested)
		{
			var ws = _ws;
			// The loop ends once the socket is replaced, disposed or no longer open.
			if (ws is not { State: WebSocketState.Open })
			{
				break;
			}

			try
			{
				using var ms = new MemoryStream();
				WebSocketReceiveResult result;
				do
				{
					result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						// A server Close frame ends the loop but leaves _ws set until the next
						// ConnectAsync or DisconnectAsync.
						SetStatus(ChatConnectionStatus.Disconnected);
						return;
					}
					ms.Write(buffer, 0, result.Count);
				}
				while (!result.EndOfMessage);

				// Fragments are joined before UTF-8 decoding, so a multibyte character split
				// across two frames still decodes correctly.
				var text = Encoding.UTF8.GetString(ms.ToArray());
				await HandleInboundSafeAsync(text, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				break;
			}
			catch (WebSocketException)
			{
				// A socket error marks the client Disconnected and stops receiving; cancellation
				// stops it without any status change.
				SetStatus(ChatConnectionStatus.Disconnected);
				break;
			}
			catch (System.Text.Json.JsonException)
			{
			}
		}
	}

	private async Task HandleInboundAsync(string text, CancellationToken ct)
	{
		// Frames that arrive after the host switches user are dropped, so they never reach the new
		// user's repository.
		if (!string.Equals(_connectionUserId, _host.CurrentUserId, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		var envelope = _codec.Decode(text);
		if (envelope is null)
		{
			return;
		}

		switch (envelope.Command)
		{
			case "loginResp":
			{
				// The codec and the media service take the login data whatever the result code is.
				_codec.ApplyLoginResponse(envelope.Json);
				_media.SetSessionId(_codec.DecodeSessionId(envelope.Json));
				if (_codec.DecodeCode(envelope.Json) == 0)
				{
					SetStatus(ChatConnectionStatus.LoggedIn);
					// On success the unread counts are stored and raised, and then the group list
					// is requested.
					var unread = _codec.DecodeUnreadMap(envelope.Json);
					await _repository.ApplyUnreadCountsAsync(unread, ct).ConfigureAwait(false);
					UnreadChanged?.Invoke(this, unread);
					ConversationsChanged?.Invoke(this, EventArgs.Empty);
					await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
				}
				else
				{
					SetStatus(ChatConnectionStatus.LoginFailed);
				}
				break;
			}
			case "newChat":
			case "chat":
			{
				var message = _codec.DecodeNewChat(envelope.Json);
				if (message is not null)
				{
					// A message counts as incoming only when it comes from someone other than the
					// current user. Echoes of the user's own messages are stored and raised too.
					await _repository.UpsertMessageAsync(message, message.From != _host.CurrentUserId, ct).ConfigureAwait(false);
					MessageReceived?.Invoke(this, message);
					ConversationsChanged?.Invoke(this, EventArgs.Empty);
				}
				break;
			}
			case "chatHistory":
			{
				// History entries are stored with the same false flag as own messages and raised
				// one at a time.
				foreach (var message in _codec.DecodeHistory(envelope.Json))
				{
					await _repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
					MessageReceived?.Invoke(this, message);
				}
				ConversationsChanged?.Invoke(this, EventArgs.Empty);
				break;
			}
			case "friendList":
			{
				await _repository.UpsertConversationsAsync(_codec.DecodeFriendList(envelope.Json), ct).ConfigureAwait(false);
				ConversationsChanged?.Invoke(this, EventArgs.Empty);
				break;
			}
			case "groupList":
			{
				await _repository.UpsertConversationsAsync(_codec.DecodeGroupList(envelope.Json), ct).ConfigureAwait(false);
				ConversationsChanged?.Invoke(this, EventArgs.Empty);
				break;
			}
			case "joinGroupResp":
			{
				// 成功后重新拉群列表。
				if (_codec.DecodeCode(envelope.Json) == 0)
				{
					await SendRawAsync(ChatProtocolCodec.BuildGetGroupList(), ct).ConfigureAwait(false);
				}
				break;
			}
			case "groupMsg":
			{
				var message = _codec.DecodeGroupMessage(envelope.Json);
				if (message is not null)
				{
					// Echoes of the user's own group messages are stored but not raised again,
					// since SendGroupTextAsync already raised the local copy.
					var incoming = message.From != _host.CurrentUserId;
					await _repository.UpsertMessageAsync(message, incoming, ct).ConfigureAwait(false);
					if (incoming)
					{
						MessageReceived?.Invoke(this, message);
					}
					ConversationsChanged?.Invoke(this, EventArgs.Empty);
				}
				break;
			}
			case "groupHistory":
			{
				foreach (var message in _codec.DecodeGroupHistory(envelope.Json))
				{
					await _repository.UpsertMessageAsync(message, false, ct).ConfigureAwait(false);
					MessageReceived?.Invoke(this, message);
				}
				ConversationsChanged?.Invoke(this, EventArgs.Empty);
				break;
			}
		}
	}

	// 业务异常不能让接收循环中断；取消仍向上传播，避免已释放的 ChatClient 被后台循环继续访问。
	private async Task HandleInboundSafeAsync(string text, CancellationToken ct)
	{
		try
		{
			await HandleInboundAsync(text, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch
		{
		}
	}

	private async Task HeartbeatLoopAsync(CancellationToken ct)
	{
		// Sends a ping every 30 seconds, but only while LoggedIn. Cancellation ends the loop by
		// throwing from WaitForNextTickAsync, and a failed ping also ends it.
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
		while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
		{
			if (Status == ChatConnectionStatus.LoggedIn)
			{
				await SendRawAsync(ChatProtocolCodec.BuildPing(), ct).ConfigureAwait(false);
			}
		}
	}

	// Concurrent Send calls on ClientWebSocket throw InvalidOperationException, so sends are serialized.
	private async Task SendRawAsync(string text, CancellationToken ct)
	{
		var ws = _ws;
		// The state check comes before the gate, so a closed socket fails fast without waiting for
		// other sends.
		if (ws is null || ws.State != WebSocketState.Open)
		{
			throw new InvalidOperationException("chat websocket is not connected");
		}
		await _sendGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
		}
		finally
		{
			_sendGate.Release();
		}
	}

	private async Task EnsureLoggedInAsync(CancellationToken ct)
	{
		if (Status == ChatConnectionStatus.LoggedIn)
		{
			return;
		}

		// ConnectAsync returns once login is sent, usually before loginResp arrives, so the status
		// is checked again.
		await ConnectAsync(ct).ConfigureAwait(false);
		if (Status == ChatConnectionStatus.LoggedIn)
		{
			return;
		}

		// 等待登录结果(最多 3 秒)。
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
		var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		void Handler(object? _, ChatConnectionStatus status)
		{
			// LoggedIn, LoginFailed and Disconnected all end the wait; only the final check below
			// decides success.
			if (status is ChatConnectionStatus.LoggedIn or ChatConnectionStatus.LoginFailed or ChatConnectionStatus.Disconnected)
			{
				tcs.TrySetResult();
			}
		}

		StatusChanged += Handler;
		try
		{
			// Timeout or cancellation completes the wait without throwing. For example, if no
			// loginResp arrives within 3 seconds, Status is still Connected and the method throws.
			using var registration = linked.Token.Register(() => tcs.TrySetResult());
			await tcs.Task.ConfigureAwait(false);
		}
		finally
		{
			StatusChanged -= Handler;
		}

		if (Status != ChatConnectionStatus.LoggedIn)
		{
			throw new InvalidOperationException("chat websocket is not logged in");
		}
	}

	private void SetStatus(ChatConnectionStatus status)
	{
		// Repeated calls with the same status raise no event, so Disconnected from both the
		// receive loop and DisconnectAsync is reported only once.
		if (Status == status)
		{
			return;
		}
		Status = status;
		StatusChanged?.Invoke(this, status);
	}
}
