/*
 * Defines the JSON shapes for batched heartbeats: a batch request wraps a list of payloads under
 * "items", each with a status, byte counts and per-peer reports for one info hash, and the batch
 * response returns earned and spent amounts per info hash, with optional error strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>
/// The four string members are required and must be set in the object initializer, while the
/// counters and the flag fall back to 0 and false when left out.
/// </summary>
public sealed record HeartbeatPayload
{
    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    [JsonPropertyName("info_hash")]
    public required string InfoHash { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("upload_mode")]
    public required string UploadMode { get; init; }

    [JsonPropertyName("upload_delta")]
    public long UploadDelta { get; init; }

    [JsonPropertyName("download_delta")]
    public long DownloadDelta { get; init; }

    [JsonPropertyName("accelerate")]
    public bool Accelerate { get; init; }

    [JsonPropertyName("peers")]
    public List<PeerReport> Peers { get; init; }
}

public sealed record PeerReport
{
    [JsonPropertyName("peer_user")]
    public required string PeerUser { get; init; }

    [JsonPropertyName("verified_bytes")]
    public long VerifiedBytes { get; init; }

    [JsonPropertyName("sent_bytes")]
    public long SentBytes { get; init; }
}

internal sealed record HeartbeatBatchRequest
{
    [JsonPropertyName("items")]
    public required List<HeartbeatPayload> Items { get; init; }
}

public sealed record HeartbeatBalanceItem
{
    [JsonPropertyName("info_hash")]
    public string InfoHash { get; init; } = "";

    /// <summary>
    /// Earned and Spent are doubles, so fractional amounts are kept.
    /// </summary>
    [JsonPropertyName("earned")]
    public double Earned { get; init; }

    [JsonPropertyName("spent")]
    public double Spent { get; init; }
}

public sealed record HeartbeatBatchResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// Starts as an empty list, so code can loop over Items even when the response has no "items"
    /// field.
    /// </summary>
    [JsonPropertyName("items")]
    public List<HeartbeatBalanceItem> Items { get; init; } = [];

    /// <summary>
    /// Nullable, with no default: when "errors" is absent this stays null, unlike Items.
    /// </summary>
    [JsonPropertyName("errors")]
    public List<string>? Errors { get; init; }
}
