using Elvilin.Core.Api;

namespace Elvilin.Core.BrowserProxy;

public enum BrowserProxyFailureKind
{
    /// <summary>
    /// Zero is the enum default, so an unset value reads as no failure.
    /// </summary>
    None = 0,
    HeartbeatFailed = 1,
    ListenerFailed = 2,
    SessionStartMissingLocalAddress = 3,
    SessionStartTunnelOpenFailed = 4,
    SessionStartHttpStatus = 5,
    SessionStartTunnelFailure = 6,
    SessionStartLocalAddressConflict = 7,
    SessionStartServerProxyFailure = 8,
    SessionStartPairingCodeRequired = 9,
    SessionStartTokenMismatch = 10,
    SessionStartGeneric = 11,
}

/// <summary>
/// Immutable snapshot; change it with a "with" expression. FailureKind defaults to None and
/// IsRecovering to false, so callers that omit them describe a session that has not failed.
/// </summary>
public sealed record BrowserProxySessionState(
    bool IsActive,
    string? SocksAddress,
    BrowserProxySessionSnapshot? Billing,
    string? Error,
    BrowserProxyFailureKind FailureKind = BrowserProxyFailureKind.None,
    bool IsRecovering = false);
