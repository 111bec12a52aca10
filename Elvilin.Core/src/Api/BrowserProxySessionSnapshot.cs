using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>The server's billing state of one browser-proxy session.</summary>
public sealed record BrowserProxySessionSnapshot
{
    [JsonPropertyName("session_id")] public string SessionId { get; init; } = "";
    [JsonPropertyName("raw_download_bytes")] public long RawDownloadBytes { get; init; }
    [JsonPropertyName("total_download_bytes")] public long TotalDownloadBytes { get; init; }
    [JsonPropertyName("paid_download_bytes")] public long PaidDownloadBytes { get; init; }
    [JsonPropertyName("wallet_balance")] public double WalletBalance { get; init; }
    [JsonPropertyName("today_spent")] public double TodaySpent { get; init; }
    /// <summary>Beijing date, yyyy-MM-dd.</summary>
    [JsonPropertyName("quota_date_cn")] public string? QuotaDateCn { get; init; }
    [JsonPropertyName("usage_factor")] public double UsageFactor { get; init; }
    [JsonPropertyName("bytes_per_mgc")] public long BytesPerMgc { get; init; }
    [JsonPropertyName("settlement_stage")] public string? SettlementStage { get; init; }
}
