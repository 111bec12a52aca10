/*
 * JSON wire shapes for account registration and a code-challenge authorization exchange. The
 * register request sends the password twice, with optional email, nickname and invite code. The
 * authorize request sends credentials together with client, redirect, device and challenge values.
 * Its response carries back an authorization code.
 */
using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

public sealed record AccountRegisterRequest
{
    [JsonPropertyName("user_id")] public required string UserId { get; init; }
    [JsonPropertyName("password")] public required string Password { get; init; }
    [JsonPropertyName("confirm_password")] public required string ConfirmPassword { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("nick_name")] public string? NickName { get; init; }
    [JsonPropertyName("invite_code")] public string? InviteCode { get; init; }
}

internal sealed record AccountAuthorizeRequest
{
    [JsonPropertyName("user_id")] public required string UserId { get; init; }
    [JsonPropertyName("password")] public required string Password { get; init; }
    [JsonPropertyName("client_id")] public required string ClientId { get; init; }
    [JsonPropertyName("redirect_uri")] public required string RedirectUri { get; init; }
    [JsonPropertyName("device_id")] public required string DeviceId { get; init; }
    [JsonPropertyName("code_challenge")] public required string CodeChallenge { get; init; }
    /// <summary>
    /// Defaults to S256, the PKCE method in which the challenge is the SHA-256 hash of the
    /// verifier.
    /// </summary>
    [JsonPropertyName("code_challenge_method")] public string CodeChallengeMethod { get; init; } = "S256";
}

internal sealed record AccountAuthorizationResponse
{
    /// <summary>
    /// An absent field deserializes to an empty string rather than null, so callers test for
    /// emptiness.
    /// </summary>
    [JsonPropertyName("authorization_code")] public string AuthorizationCode { get; init; } = "";
}
