/*
 * Immutable snapshot of a proxy session: activity, SOCKS address, billing data and failure
 * details.
 */
using Elvilin.Core.Api;

namespace Elvilin.Core.BrowserProxy;

/// <summary>
/// Omitted failure fields default to no error, no failure kind and no recovery in progress.
/// </summary>
public sealed record BrowserProxySessionState(
    bool IsActive,
    string? SocksAddress,
    BrowserProxySessionSnapshot? Billing,
    string? Error = null,
    BrowserProxyFailureKind FailureKind = BrowserProxyFailureKind.None,
    bool IsRecovering = false);
