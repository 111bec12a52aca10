/*
 * Data types shared by the proxy process manager and its callers, and the mapping from an HTTP
 * status code and an exception chain to a BrowserProxyFailureKind.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Elvilin.Core.BrowserProxy;

/// <summary>The proxy server the core connects to; value equality tells whether it changed.</summary>
public sealed record BrowserProxyEndpoint(string ServerAddress, string ServerName, string PskBase64, bool InsecureSkipVerify);

public sealed record BrowserProxyTicket(string Ticket, long ExpiresUnix, int RefreshAfterSeconds);

/// <summary>Cumulative bytes the core has received; it may start again lower after a restart.</summary>
public sealed record BrowserProxyLocalStats(long RawDownloadBytes);

public enum BrowserProxyRuntimeState
{
    Stopped,
    Starting,
    Running
}

public static class BrowserProxyFailureClassifier
{
    /// <summary>
    /// The status code is checked first. The exceptions are then walked from outermost to
    /// innermost, and the first case that matches decides.
    /// </summary>
    public static BrowserProxyFailureKind Classify(int statusCode, Exception? error, string? message)
    {
        switch (statusCode)
        {
            // Statuses not listed here fall through to the exception chain.
            case 401 or 403: return BrowserProxyFailureKind.Unauthenticated;
            case 402: return BrowserProxyFailureKind.QuotaExceeded;
            case 404 or 405 or 501: return BrowserProxyFailureKind.ServerNotSupported;
            case 502 or 503: return BrowserProxyFailureKind.AccountAuthority;
            case 408 or 504: return BrowserProxyFailureKind.Connection;
        }
        // Each inner exception is examined in turn, so a cause wrapped inside another exception is
        // still found.
        for (var e = error; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                // A proxy exception that already carries a known kind wins over any cause inside
                // it.
                case BrowserProxyException proxy when proxy.Kind != BrowserProxyFailureKind.Unknown: return proxy.Kind;
                // The proxy core's own failures (BrowserProxyProcessManager): not there, another
                // protocol version, or a broken handshake.
                case FileNotFoundException: return BrowserProxyFailureKind.ProxyComponentMissing;
                case NotSupportedException: return BrowserProxyFailureKind.ProxyComponentOutdated;
                case InvalidDataException: return BrowserProxyFailureKind.Handshake;
                // DNS socket errors are matched before the general SocketException case below;
                // otherwise they would be classed as Connection failures.
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                    return BrowserProxyFailureKind.DnsResolution;
                case AuthenticationException: return BrowserProxyFailureKind.Tls;
                // TaskCanceledException counts as a connection failure here.
                case TimeoutException or TaskCanceledException or SocketException: return BrowserProxyFailureKind.Connection;
                case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }: return BrowserProxyFailureKind.DnsResolution;
                case HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }: return BrowserProxyFailureKind.Tls;
                // Classifies the response's status through the same table. For example, 402 gives
                // QuotaExceeded, while an unlisted status moves on to the next inner exception.
                case HttpRequestException { StatusCode: { } status } when Classify((int)status, null, null) is var kind && kind != BrowserProxyFailureKind.Unknown:
                    return kind;
            }
        }
        // None only when nothing at all was given; for example, status 500 with no error and no
        // message is Unknown.
        return statusCode is 0 && error is null && string.IsNullOrEmpty(message) ? BrowserProxyFailureKind.None : BrowserProxyFailureKind.Unknown;
    }
}
