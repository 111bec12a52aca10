/*
 * Caches one browser-proxy ticket for the client's current VipName. It asks the service client for
 * a new ticket when that name changes, when a refresh is forced, or when the cached ticket has 60
 * seconds or less left. A one-slot semaphore serializes GetAsync, so a caller that waits behind an
 * issuance finds the fresh ticket cached.
 */
using Elvilin.Core.Network;

namespace Elvilin.Core.BrowserProxy;

public sealed class BrowserProxyTicketProvider
{
    private readonly MagServiceClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private BrowserProxyTicket? _cached;
    private string _owner = "";

    public BrowserProxyTicketProvider(MagServiceClient client) => _client = client;

    public async Task<BrowserProxyTicket> GetAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        // The name is read before taking the gate; a change of name discards the ticket cached
        // under the previous one.
        var owner = _client.AppData.VipName;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!string.Equals(owner, _owner, StringComparison.Ordinal))
            {
                _owner = owner;
                _cached = null;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: a ticket expiring at now+61 is reused; one expiring at now+60 is reissued.
            if (!forceRefresh && _cached is { } ticket && ticket.ExpiresUnix - now > 60)
            {
                return ticket;
            }
            var response = await _client.IssueBrowserProxyTicketAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccess || response.Value is null || string.IsNullOrWhiteSpace(response.Value.Ticket))
            {
                throw new BrowserProxyException(
                    response.Error?.StatusCode ?? 0,
                    response.Error?.Message ?? "代理票据签发失败。",
                    null,
                    BrowserProxyStage.TicketIssue,
                    "/api/vpn/ticket");
            }
            // A positive ExpiresUnix wins; otherwise ExpiresAt is converted.
            var expires = response.Value.ExpiresUnix > 0 ? response.Value.ExpiresUnix : response.Value.ExpiresAt.ToUnixTimeSeconds();
            // The refresh interval is floored at 30 seconds, so a server value of 10 becomes 30.
            _cached = new(response.Value.Ticket, expires, Math.Max(30, response.Value.RefreshAfterSeconds));
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate; the next GetAsync always issues, since the cache is empty whether or
    /// not the name matches.
    /// </summary>
    public void Invalidate()
    {
        _cached = null;
        _owner = "";
    }
}
