/*
 * Records that map the JSON bodies of the user wallet endpoints for System.Text.Json, binding each
 * property to a snake_case field through JsonPropertyName. Balance, settle and balance-only
 * responses share a wallet_balance double, and the transfer and recharge requests mark their
 * fields required so an object initializer must set them. Init-only properties keep instances
 * fixed once built.
 */
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>
/// One per-resource entry of UserBalanceResponse.Items; InfoHash and Status stay empty strings when
/// the JSON omits them.
/// </summary>
public sealed record ResourceBalanceItem
{
    [JsonPropertyName("info_hash")] public string InfoHash { get; init; } = "";
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("earned")] public double Earned { get; init; }
    [JsonPropertyName("spent")] public double Spent { get; init; }
    /// <summary>
    /// Downloaded byte counts are split by source and held as long, so totals above 2 GiB fit.
    /// </summary>
    [JsonPropertyName("dl_bytes_platform")] public long DlBytesPlatform { get; init; }
    [JsonPropertyName("dl_bytes_public_bt")] public long DlBytesPublicBT { get; init; }
    [JsonPropertyName("dl_bytes_relay")] public long DlBytesRelay { get; init; }
}

/// <summary>登录后 <c>GET /api/user/balance</c> 响应。</summary>
public sealed record UserBalanceResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// Starts as an empty list, so a response without an items field still enumerates without a
    /// null check.
    /// </summary>
    [JsonPropertyName("items")] public List<ResourceBalanceItem> Items { get; init; } = new();
    [JsonPropertyName("wallet_balance")] public double WalletBalance { get; init; }
    [JsonPropertyName("wallet_balance_confirmed")] public double WalletBalanceConfirmed { get; init; }
    [JsonPropertyName("pending_net")] public double PendingNet { get; init; }
    [JsonPropertyName("withdrawable_balance")] public double WithdrawableBalance { get; init; }
    [JsonPropertyName("can_publish_resource")] public bool CanPublishResource { get; init; }

    /// <summary>北京时区自然日已计量消费（MGD），与免费下载额度判定一致。</summary>
    [JsonPropertyName("today_spent")] public double TodaySpent { get; init; }
}

/// <summary>静默结算响应：<c>{ "ok": true, "settled_edges": 12, "wallet_balance": 5600.0 }</c></summary>
public sealed record WalletSettleResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("settled_edges")] public int SettledEdges { get; init; }
    [JsonPropertyName("wallet_balance")] public double WalletBalance { get; init; }
}

/// <summary>用户积分转账请求 <c>POST /api/user/wallet_transfer</c>。</summary>
public sealed record WalletTransferRequest
{
    [JsonPropertyName("to_user")] public required string ToUser { get; init; }
    [JsonPropertyName("amount")] public required double Amount { get; init; }
    /// <summary>
    /// Optional; when null it is still written as a JSON null unless the serializer options ignore
    /// nulls.
    /// </summary>
    [JsonPropertyName("note")] public string? Note { get; init; }
}

/// <summary>充值请求 <c>POST /api/user/wallet_recharge</c>。自由充值，MGD 等于充值金额。</summary>
public sealed record WalletRechargeRequest
{
    [JsonPropertyName("amount")] public required double Amount { get; init; }
}

/// <summary>仅含 <c>wallet_balance</c> 的轻量响应（转账 / 充值成功后返回）。</summary>
public sealed record WalletBalanceOnlyResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("wallet_balance")] public double WalletBalance { get; init; }
}

/// <summary>服务器 <c>ApiError</c> 响应体。</summary>
public sealed record ApiError
{
    /// <summary>
    /// Marked null! only to satisfy nullable analysis; it is really null when the body has no error
    /// field.
    /// </summary>
    [JsonPropertyName("error")] public string Error { get; init; } = null!;
}
