/*
 * Holds settings and session state: the server URL, member name, password and device id must be
 * set at construction, while tokens, expiry times and right strings start empty or null and are
 * assigned later. Computed flags derive readiness from these values.
 */
namespace Elvilin.Core;

/// <summary>应用配置与会话数据。</summary>
public sealed class AppData
{
    public required string MagserverUrl { get; set; }
    public required string VipName { get; set; }
    public required string Password { get; set; }
    public required string DeviceId { get; init; }

    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public DateTimeOffset? RefreshTokenExpiresAt { get; set; }

    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only name passes here but fails the two session checks
    /// below.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(MagserverUrl) && !string.IsNullOrEmpty(VipName);

    public bool HasUnifiedAccountSession => !string.IsNullOrWhiteSpace(VipName) && !string.IsNullOrWhiteSpace(AccessToken);

    public bool HasLegacyMemberSession => !string.IsNullOrWhiteSpace(VipName) && !string.IsNullOrWhiteSpace(Password);

    public bool HasBrowserProxyCredentials => HasUnifiedAccountSession || HasLegacyMemberSession;

    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string BookRight { get; set; } = "";
    public string MovieRight { get; set; } = "";
    public string FuncRight { get; set; } = "";
    public string BindDevice { get; set; } = "";
    public string DevelopRight { get; set; } = "";
    public string UploadMode { get; set; } = "paid";
}
