/*
 * Defines records that carry JSON data for an HTTP API. Each property is mapped to a snake_case
 * key through JsonPropertyName, so renaming a C# property does not change the data sent or read.
 * List properties start as empty lists, so a response that leaves out the key still gives an empty
 * collection. InfoHash, and Status on RegisterRequest, are required and must be set in every
 * object initializer.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

public sealed record PublishedResourcesResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("resources")]
    public List<PublishedResource> Resources { get; init; } = [];
}

public sealed record PublishedResourcePurchase
{
    [JsonPropertyName("purchase_id")]
    public long PurchaseId { get; init; }

    [JsonPropertyName("resource_id")]
    public long ResourceId { get; init; }

    [JsonPropertyName("info_hash")]
    public string InfoHash { get; init; } = "";

    [JsonPropertyName("resource_price")]
    public double ResourcePrice { get; init; }

    [JsonPropertyName("publisher_amount")]
    public double PublisherAmount { get; init; }

    [JsonPropertyName("platform_amount")]
    public double PlatformAmount { get; init; }

    [JsonPropertyName("wallet_balance")]
    public double WalletBalance { get; init; }

    [JsonPropertyName("idempotent")]
    public bool Idempotent { get; init; }
}

public sealed record RegisterRequest
{
    [JsonPropertyName("info_hash")]
    public required string InfoHash { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// If the caller does not set it, the request sends "disabled". MagPeerInfo falls back to
    /// "free" instead, so the two defaults are not the same.
    /// </summary>
    [JsonPropertyName("upload_mode")]
    public string UploadMode { get; init; } = "disabled";

    [JsonPropertyName("local_ip")]
    public string LocalIp { get; init; } = "";

    /// <summary>
    /// If the caller does not set a port, 6881 is sent.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; init; } = 6881;

    [JsonPropertyName("total_bytes")]
    public long TotalBytes { get; init; }
}

public sealed record InfoHashRequest
{
    [JsonPropertyName("info_hash")]
    public required string InfoHash { get; init; }
}

public sealed record MagPeerInfo
{
    [JsonPropertyName("user_id")]
    public string UserId { get; init; } = "";

    [JsonPropertyName("ip")]
    public string Ip { get; init; } = "";

    [JsonPropertyName("local_ip")]
    public string LocalIp { get; init; } = "";

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("upload_mode")]
    public string UploadMode { get; init; } = "free";

    [JsonPropertyName("speed_limit")]
    public long SpeedLimit { get; init; }

    [JsonPropertyName("self_lan")]
    public bool SelfLan { get; init; }

    [JsonPropertyName("prefer_local")]
    public bool PreferLocal { get; init; }
}

/// <summary>
/// Unlike the other records, this one is internal, so only this assembly can use it.
/// </summary>
internal sealed record PeersResponse
{
    [JsonPropertyName("peers")]
    public List<MagPeerInfo> Peers { get; init; } = [];
}
