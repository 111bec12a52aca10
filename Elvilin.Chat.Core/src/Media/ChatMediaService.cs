/*
 * Sends a chat image over HTTP instead of the WebSocket: the processor prepares and caches the
 * image, then it is posted as multipart form data with the session id, recipient and caption.
 * SetSessionId must supply a session id first, and any upload without one fails at once. Bad
 * input, a non-success status, and I/O, HTTP, JSON and access errors come back as a failed result
 * rather than an exception; cancellation and other exceptions propagate.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Elvilin.Chat.Core.Contracts;

namespace Elvilin.Chat.Core.Media;

/// <summary>The outcome of an image upload; on success the server has delivered the message.</summary>
public sealed record ChatImageUploadResult(
    bool Success,
    string? ErrorMessage,
    string MediaType,
    string MediaUrl,
    string ThumbUrl,
    string LocalPath,
    string LocalThumbPath,
    DateTimeOffset SentAt,
    string MessageText);

/// <summary>
/// Prepares an image through the image processor and uploads it, with the chat session id, to the
/// chat server's /chat/upload (the WebSocket's host over http(s)), which delivers it to the peer.
/// </summary>
public sealed class ChatMediaService(IChatHostContext host, IChatImageProcessor processor, HttpClient? http)
{
    /// <summary>
    /// A supplied HttpClient is used as given; otherwise a private one with a 60-second timeout is
    /// made.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Null or empty until a session id is set; uploads are refused while it is empty.
    /// </summary>
    private string? _sessionId;

    public void SetSessionId(string? sessionId) => _sessionId = sessionId;

    public async Task<ChatImageUploadResult> UploadImageAsync(string peerId, string imagePath, string? caption, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return Failed("没有收件人。");
        if (string.IsNullOrEmpty(_sessionId)) return Failed("聊天未登录。");
        try
        {
            var cache = Path.Combine(host.DataDirectory, "chat", "media");
            // Preparation comes before the form is built, so a processor failure stops the upload
            // before anything is sent.
            var image = await processor.PrepareImageAsync(imagePath, cache, ct).ConfigureAwait(false);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(_sessionId), "sessionId" },
                { new StringContent(peerId), "to" },
                { new StringContent(caption ?? ""), "caption" }
            };
            var file = new ByteArrayContent(image.Bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(image.MimeType);
            form.Add(file, "file", image.FileName);
            // Only the scheme is mapped; Authority keeps the host and any non-default port, and
            // the WebSocket's path is dropped.
            var scheme = host.WebSocketUrl.Scheme == "wss" ? "https" : "http";
            using var response = await _http.PostAsync($"{scheme}://{host.WebSocketUrl.Authority}/chat/upload", form, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Failed($"图片上传失败：{(int)response.StatusCode}");
            // A JSON null body becomes a default reply, so the call still succeeds, with empty
            // URLs and text and a SentAt at the Unix epoch.
            var reply = await response.Content.ReadFromJsonAsync<UploadReply>(ct).ConfigureAwait(false) ?? new UploadReply();
            // The local paths come from the prepared image, and the URLs, time and text come from
            // the server.
            return new ChatImageUploadResult(true, null, "image", reply.Url, reply.ThumbUrl, image.LocalPath, image.LocalThumbPath,
                DateTimeOffset.FromUnixTimeSeconds(reply.Time), reply.Text);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return Failed("图片发送失败：" + ex.Message);
        }
    }

    /// <summary>
    /// A failed result has empty fields and the current time, so only Success and ErrorMessage
    /// carry meaning.
    /// </summary>
    private static ChatImageUploadResult Failed(string message) => new(false, message, "", "", "", "", "", DateTimeOffset.UtcNow, "");

    /// <summary>
    /// Fields the server leaves out keep their defaults: empty strings and a time of 0.
    /// </summary>
    private sealed record UploadReply
    {
        [JsonPropertyName("url")] public string Url { get; init; } = "";
        [JsonPropertyName("thumbUrl")] public string ThumbUrl { get; init; } = "";
        [JsonPropertyName("time")] public long Time { get; init; }
        [JsonPropertyName("text")] public string Text { get; init; } = "";
    }
}
