using System.Text.Json.Serialization;

namespace Elvilin.Core.Api;

/// <summary>The token exchange's answer (authorization code or refresh token in, tokens out).</summary>
public sealed record AccountTokenResponse
{
    [JsonPropertyName("user_id")] public string UserId { get; init; } = "";
    [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = "";
    [JsonPropertyName("expires_in")] public long ExpiresIn { get; init; }
    [JsonPropertyName("refresh_expires_in")] public long RefreshExpiresIn { get; init; }
}
