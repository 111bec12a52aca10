/*
 * Sets out the contract for a browser proxy process. StartAsync takes an endpoint and a ticket and
 * returns a string, InstallTicketAsync installs another ticket, and StopAsync or async disposal
 * ends the process. State and the two events report local stats and exit, and the two enums name
 * failure kinds and lifecycle stages.
 */
using System.Text.Json;

namespace Elvilin.Core.BrowserProxy;

public enum BrowserProxyFailureKind
{
    /// <summary>
    /// None is the zero value, so a default BrowserProxyFailureKind means no failure.
    /// </summary>
    None,
    Unauthenticated,
    QuotaExceeded,
    ServerNotSupported,
    DnsResolution,
    Connection,
    Tls,
    ProxyComponentMissing,
    ProxyComponentOutdated,
    Handshake,
    ProcessExited,
    AccountAuthority,
    Unknown
}

public enum BrowserProxyStage
{
    /// <summary>
    /// Unknown is the zero value and so the default stage.
    /// </summary>
    Unknown,
    Account,
    SessionStart,
    StateRefresh,
    SessionFinish,
    TicketIssue,
    TicketRefresh,
    CoreStart,
    CoreReconnect
}

public interface IBrowserProxyProcess : IAsyncDisposable
{
    BrowserProxyRuntimeState State { get; }

    event Action<BrowserProxyLocalStats>? StatsChanged;
    event Action<BrowserProxyProcessExit>? Exited;

    Task<string> StartAsync(
        BrowserProxyEndpoint endpoint,
        BrowserProxyTicket ticket,
        CancellationToken ct = default);

    Task InstallTicketAsync(
        BrowserProxyTicket ticket,
        CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);
}
