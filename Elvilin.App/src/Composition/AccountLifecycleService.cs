/*
 * Signs the user out by first stopping the browser proxy, preparing downloads and disconnecting
 * chat, then ending the server session and clearing the local account and wallet state. A
 * single-slot semaphore makes concurrent sign-outs run one after another instead of interleaving
 * their steps.
 */
using System;
using Elvilin.Core.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Core;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using System.Security.Cryptography;

namespace Elvilin.App.Composition;

/// <summary>
/// Stops protocol transports before clearing account state so there is never a
/// window where a logged-out proxy or chat connection can still serve requests.
/// </summary>
internal sealed class AccountLifecycleService
{
    private readonly MagServiceClient _client;
    private readonly BrowserProxySessionCoordinator _browserProxy;
    private readonly WalletDisplayProjection _walletProjection;
    private readonly DownloadManager _downloads;
    private readonly IChatClient _chat;
    /// <summary>
    /// Initial and maximum count of 1, so only one sign-out runs at a time and any further caller
    /// waits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountLifecycleService(
        MagServiceClient client,
        BrowserProxySessionCoordinator browserProxy,
        WalletDisplayProjection walletProjection,
        DownloadManager downloads,
        IChatClient chat)
    {
        _client = client;
        _browserProxy = browserProxy;
        _walletProjection = walletProjection;
        _downloads = downloads;
        _chat = chat;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it does not hold.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // These two steps are not guarded, so if either throws, the sign-out stops and the
            // account state is left untouched.
            await _browserProxy.StopAsync(ct).ConfigureAwait(false);
            await _downloads.PrepareForAccountLogoutAsync(ct).ConfigureAwait(false);
            // Failures here and in the server logout are swallowed, so the local session and
            // wallet are still cleared when chat or the server cannot be reached.
            try { await _chat.DisconnectAsync(ct).ConfigureAwait(false); }
            catch { }
            try { await _client.LogoutAccountAsync(ct).ConfigureAwait(false); }
            catch { }
            _client.ClearAccountSession();
            _walletProjection.ClearAccount();
        }
        finally
        {
            _gate.Release();
        }
    }
}
