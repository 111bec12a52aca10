/*
 * Defines the JSON shapes for withdrawal calls: one outgoing request, a submit result, a
 * per-request detail record and a list wrapper holding those details. Each property is bound to
 * its snake_case key through JsonPropertyName, so renaming a C# property leaves the wire name
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>
/// Callers must set the three required members in the object initializer or the code does not
/// compile; the optional strings start as empty text rather than null.
/// </summary>
public sealed record WithdrawRequest
{
    [JsonPropertyName("amount")]
    public required double Amount { get; init; }

    [JsonPropertyName("payout_type")]
    public required string PayoutType { get; init; }

    [JsonPropertyName("payout_account")]
    public required string PayoutAccount { get; init; }

    [JsonPropertyName("payout_name")]
    public string PayoutName { get; init; } = "";

    [JsonPropertyName("payout_network")]
    public string PayoutNetwork { get; init; } = "";

    [JsonPropertyName("user_note")]
    public string UserNote { get; init; } = "";

    [JsonPropertyName("request_no")]
    public string RequestNo { get; init; } = "";
}

public sealed record WithdrawResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("request_no")]
    public string RequestNo { get; init; } = "";

    /// <summary>
    /// Money values and balances are kept as text exactly as received, and nothing here parses
    /// them; a missing key leaves an empty string.
    /// </summary>
    [JsonPropertyName("amount")]
    public string Amount { get; init; } = "";

    [JsonPropertyName("fee_amount")]
    public string FeeAmount { get; init; } = "";

    [JsonPropertyName("freeze_amount")]
    public string FreezeAmount { get; init; } = "";

    [JsonPropertyName("wallet_balance")]
    public string WalletBalance { get; init; } = "";

    [JsonPropertyName("withdrawable_balance")]
    public string WithdrawableBalance { get; init; } = "";

    /// <summary>
    /// A missing key leaves this false.
    /// </summary>
    [JsonPropertyName("idempotent")]
    public bool Idempotent { get; init; }
}

public sealed record WithdrawRequestDetail
{
    [JsonPropertyName("request_no")]
    public string RequestNo { get; init; } = "";

    [JsonPropertyName("user_id")]
    public string UserId { get; init; } = "";

    [JsonPropertyName("amount")]
    public string Amount { get; init; } = "";

    [JsonPropertyName("fee_amount")]
    public string FeeAmount { get; init; } = "";

    [JsonPropertyName("freeze_amount")]
    public string FreezeAmount { get; init; } = "";

    [JsonPropertyName("currency")]
    public string Currency { get; init; } = "";

    [JsonPropertyName("payout_type")]
    public string PayoutType { get; init; } = "";

    [JsonPropertyName("payout_account")]
    public string PayoutAccount { get; init; } = "";

    /// <summary>
    /// The nullable fields stay null when their key is absent, while the non-nullable ones fall
    /// back to empty text.
    /// </summary>
    [JsonPropertyName("payout_name")]
    public string? PayoutName { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("external_tx_id")]
    public string? ExternalTxId { get; init; }

    [JsonPropertyName("user_note")]
    public string? UserNote { get; init; }

    [JsonPropertyName("admin_note")]
    public string? AdminNote { get; init; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = "";

    [JsonPropertyName("reviewed_at")]
    public string? ReviewedAt { get; init; }
}

public sealed record WithdrawListResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// A missing items key yields an empty list, so iterating needs no null check in that case.
    /// </summary>
    [JsonPropertyName("items")]
    public List<WithdrawRequestDetail> Items { get; init; } = [];
}
