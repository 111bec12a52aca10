/*
 * Defines the JSON shapes for starting and finishing a browser-proxy session and for the ticket
 * the server returns, mapping each property to a snake_case field name through JsonPropertyName.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

internal sealed record BrowserProxySessionStartRequest
{
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }
}

/// <summary>
/// Both of its members are required, so a caller must set the session id, the sequence and the
/// download total in the object initializer.
/// </summary>
internal sealed record BrowserProxySessionFinishRequest
{
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("sequence")]
    public required long Sequence { get; init; }

    [JsonPropertyName("total_download_bytes")]
    public required long TotalDownloadBytes { get; init; }
}

public sealed record BrowserProxyTicketResponse
{
    [JsonPropertyName("ticket")]
    public string Ticket { get; init; } = "";

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("expires_unix")]
    public long ExpiresUnix { get; init; }

    [JsonPropertyName("refresh_after_seconds")]
    public int RefreshAfterSeconds { get; init; }
}
