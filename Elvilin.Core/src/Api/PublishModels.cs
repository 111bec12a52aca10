using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

public sealed record PublishedResource
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("info_hash")] public string InfoHash { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
    /// <summary>"free" or "paid".</summary>
    [JsonPropertyName("pricing_mode")] public string PricingMode { get; init; } = "free";
    [JsonPropertyName("resource_price")] public double ResourcePrice { get; init; }
    /// <summary>"published", "disabled", "removed" or "hidden".</summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("total_bytes")] public long TotalBytes { get; init; }
    [JsonPropertyName("file_count")] public int FileCount { get; init; }
    [JsonPropertyName("category")] public string Category { get; init; } = "";
    [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; init; }
    [JsonPropertyName("description")] public string Description { get; init; } = "";
    [JsonPropertyName("allow_public_bt_publish")] public bool AllowPublicBTPublish { get; init; }
    [JsonPropertyName("torrent_name")] public string TorrentName { get; init; } = "";
}

/// <summary>Publishes a resource, or edits one; TorrentData (base64 .torrent) lets the server
/// create a resource it doesn't know.</summary>
public sealed record UpdatePublishedResourceRequest
{
    [JsonPropertyName("info_hash")] public string InfoHash { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
    [JsonPropertyName("description")] public string Description { get; init; } = "";
    [JsonPropertyName("category")] public string Category { get; init; } = "";
    [JsonPropertyName("pricing_mode")] public string PricingMode { get; init; } = "free";
    [JsonPropertyName("resource_price")] public double ResourcePrice { get; init; }
    [JsonPropertyName("allow_public_bt_publish")] public bool AllowPublicBTPublish { get; init; }
    [JsonPropertyName("original_total_bytes")] public long OriginalTotalBytes { get; init; }
    [JsonPropertyName("original_file_count")] public int OriginalFileCount { get; init; }
    [JsonPropertyName("original_magnet_uri")] public string? OriginalMagnetUri { get; init; }
    [JsonPropertyName("original_torrent_name")] public string OriginalTorrentName { get; init; } = "";
    [JsonPropertyName("torrent_data")] public string? TorrentData { get; init; }
}

public sealed record PublishedResourceUpdateResult
{
    [JsonPropertyName("resource")] public PublishedResource? Resource { get; init; }
    /// <summary>True when the request created the resource rather than edited it.</summary>
    [JsonPropertyName("created")] public bool Created { get; init; }
}

public sealed record ResourceCategory
{
    [JsonPropertyName("code")] public string Code { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
}

internal sealed record ResourceCategoriesResponse
{
    [JsonPropertyName("categories")] public List<ResourceCategory> Categories { get; init; } = [];
}
