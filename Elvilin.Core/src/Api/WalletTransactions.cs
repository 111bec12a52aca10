/*
 * Records that System.Text.Json fills from snake_case JSON, with each property tied to its field
 * name by JsonPropertyName. The page and breakdown records carry lists of the row records, plus an
 * ok flag and totals.
 */
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>
/// A single wallet transaction row.
/// </summary>
public sealed record WalletTransaction
{
    [JsonPropertyName("id")] public long Id { get; init; }
    /// <summary>
    /// The empty-string default holds only when the field is absent from the JSON; an explicit JSON
    /// null still sets null.
    /// </summary>
    [JsonPropertyName("tx_type")] public string TxType { get; init; } = "";
    [JsonPropertyName("from_user")] public string FromUser { get; init; } = "";
    [JsonPropertyName("to_user")] public string ToUser { get; init; } = "";
    /// <summary>
    /// Amount is a double, so fractional values come through unrounded.
    /// </summary>
    [JsonPropertyName("amount")] public double Amount { get; init; }
    [JsonPropertyName("info_hash")] public string InfoHash { get; init; } = "";
    [JsonPropertyName("bytes_transferred")] public long BytesTransferred { get; init; }
    /// <summary>
    /// The timestamp stays as the raw string; nothing here parses it.
    /// </summary>
    [JsonPropertyName("created_at")] public string CreatedAt { get; init; } = "";
    [JsonPropertyName("direction")] public string Direction { get; init; } = "";
}

/// <summary>
/// Paginated wallet-transaction list.
/// </summary>
public sealed record WalletTransactionsPage
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// Starting with a new list means a response with no items field gives an empty list rather
    /// than null.
    /// </summary>
    [JsonPropertyName("items")] public List<WalletTransaction> Items { get; init; } = new();
    /// <summary>
    /// Total is taken from the JSON as sent and may differ from Items.Count.
    /// </summary>
    [JsonPropertyName("total")] public long Total { get; init; }
    [JsonPropertyName("page")] public int Page { get; init; }
    [JsonPropertyName("size")] public int Size { get; init; }
}

/// <summary>
/// One item of a pending-transaction breakdown.
/// </summary>
public sealed record WalletPendingItem
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("direction")] public string Direction { get; init; } = "";
    [JsonPropertyName("peer")] public string Peer { get; init; } = "";
    [JsonPropertyName("info_hash")] public string InfoHash { get; init; } = "";
    [JsonPropertyName("tx_type")] public string TxType { get; init; } = "";
    [JsonPropertyName("downloader_bytes")] public long DownloaderBytes { get; init; }
    [JsonPropertyName("uploader_bytes")] public long UploaderBytes { get; init; }
    [JsonPropertyName("pending_spent")] public double PendingSpent { get; init; }
    [JsonPropertyName("pending_earned")] public double PendingEarned { get; init; }
    [JsonPropertyName("updated_at")] public string UpdatedAt { get; init; } = "";
}

/// <summary>
/// Pending-transaction breakdown, split into outgoing and incoming items.
/// </summary>
public sealed record WalletPendingBreakdown
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// "out" and "in" are C# keywords, so the properties are named Out and In and mapped by
    /// attribute.
    /// </summary>
    [JsonPropertyName("out")] public List<WalletPendingItem> Out { get; init; } = new();
    [JsonPropertyName("in")] public List<WalletPendingItem> In { get; init; } = new();
    [JsonPropertyName("total_spent")] public double TotalSpent { get; init; }
    [JsonPropertyName("total_earned")] public double TotalEarned { get; init; }
    /// <summary>
    /// NetPending is read from the JSON; it is not computed from the two totals here.
    /// </summary>
    [JsonPropertyName("net_pending")] public double NetPending { get; init; }
}
