/*
 * Sends every API call through SendAsync, which builds the request in BuildRequest, first
 * refreshes an access token that expires within 30 seconds, retries once after a 401 if a refresh
 * succeeds, and wraps the outcome in a Result. AppData is the shared state: the base URL, device
 * id and credentials are read on each request, while ExchangeTokenAsync and ClearAccountSession
 * write the session back and raise AccountSessionChanged. Login takes two calls in order,
 * authorize and then token exchange, linked by the PKCE verifier. A few wrappers return only the
 * value, with null or an empty list on failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvilin.Core.Api;

namespace Elvilin.Core.Network;

/// <summary>
/// The service's HTTP API. URLs are built from <see cref="AppData.MagserverUrl"/> at each call,
/// requests carry the account's access token (refreshed once when it has expired or is refused),
/// and a failure becomes <c>MagApiError(status, the server's error code)</c>.
/// </summary>
public sealed class MagServiceClient
{
    /// <summary>
    /// The authorize request and every TokenRequest send this same client id and the redirect URI
    /// below.
    /// </summary>
    private const string ClientId = "elvilin-windows";
    private const string RedirectUri = "melmeno://oauth/callback";
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively, unless a
    /// JsonPropertyName overrides the name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// When the 30-second timeout expires, the caller's token is not cancelled, and SendAsync turns
    /// the resulting TaskCanceledException into MagApiError(0, message).
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// This single-slot gate lets only one refresh run at a time, so concurrent 401s do not spend
    /// the refresh token twice.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public MagServiceClient(AppData appData) => AppData = appData;

    public AppData AppData { get; }

    /// <summary>Raised on login, token refresh, logout and <see cref="ClearAccountSession"/>.</summary>
    public event Action? AccountSessionChanged;

    // ---- account ----

    public Task<Result<JsonElement>> RegisterAccountAsync(AccountRegisterRequest request, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/account/register", request, ct, authorize: false);

    /// <summary>PKCE: authorize with an S256 challenge, then exchange the code with its verifier.</summary>
    public async Task<Result<AccountTokenResponse>> LoginAccountAsync(string userId, string password, CancellationToken ct = default)
    {
        // The 32 random bytes give a 43-character verifier (44 base64 characters minus one '='),
        // and the SHA-256 challenge likewise comes out as 43 characters.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var authorize = await SendAsync<AccountAuthorizationResponse>(HttpMethod.Post, "/api/account/authorize", new AccountAuthorizeRequest
        {
            UserId = userId,
            Password = password,
            ClientId = ClientId,
            RedirectUri = RedirectUri,
            DeviceId = AppData.DeviceId,
            CodeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
        }, ct, authorize: false).ConfigureAwait(false);
        // If authorize fails, the server's error is passed through and no token is stored.
        if (!authorize.IsSuccess) return Result<AccountTokenResponse>.Failure(authorize.Error!);
        return await ExchangeTokenAsync(new TokenRequest("authorization_code", authorize.Value!.AuthorizationCode, verifier, null), userId, ct).ConfigureAwait(false);
    }

    public async Task LogoutAccountAsync(CancellationToken ct = default)
    {
        // With no access token, nothing is sent; this method clears nothing locally either, since
        // ClearAccountSession does that.
        if (string.IsNullOrWhiteSpace(AppData.AccessToken)) return;
        // refresh is false, so an expired token is not renewed just to log out, and the call's
        // result is ignored.
        await SendAsync<JsonElement>(HttpMethod.Post, "/api/account/logout", null, ct, authorize: true, refresh: false).ConfigureAwait(false);
    }

    /// <summary>Forgets the account and its tokens locally.</summary>
    public void ClearAccountSession()
    {
        AppData.VipName = "";
        // VipName and Password are also the Basic credentials that BuildRequest falls back to when
        // there is no access token.
        AppData.Password = "";
        AppData.AccessToken = "";
        AppData.RefreshToken = "";
        AppData.AccessTokenExpiresAt = null;
        AppData.RefreshTokenExpiresAt = null;
        // The chained assignment sets all five rights fields to "".
        AppData.BookRight = AppData.MovieRight = AppData.FuncRight = AppData.BindDevice = AppData.DevelopRight = "";
        AccountSessionChanged?.Invoke();
    }

    // ---- wallet ----

    public Task<Result<UserBalanceResponse>> GetUserBalanceAsync(CancellationToken ct = default)
        => SendAsync<UserBalanceResponse>(HttpMethod.Get, "/api/user/balance", null, ct);

    /// <summary>
    /// Failures give null here, so the MagApiError is dropped; WalletPendingAsync and
    /// WalletTransactionsAsync follow the same pattern.
    /// </summary>
    public async Task<WalletSettleResponse?> WalletSettleAsync(CancellationToken ct = default)
        => (await SendAsync<WalletSettleResponse>(HttpMethod.Post, "/api/user/wallet_settle", null, ct).ConfigureAwait(false)).Value;

    public Task<Result<WalletBalanceOnlyResponse>> WalletTransferAsync(WalletTransferRequest request, CancellationToken ct = default)
        => SendAsync<WalletBalanceOnlyResponse>(HttpMethod.Post, "/api/user/wallet_transfer", request, ct);

    public async Task<WalletPendingBreakdown?> WalletPendingAsync(CancellationToken ct = default)
        => (await SendAsync<WalletPendingBreakdown>(HttpMethod.Get, "/api/user/wallet_pending", null, ct).ConfigureAwait(false)).Value;

    public async Task<WalletTransactionsPage?> WalletTransactionsAsync(int page, int pageSize, string? txType = null, string? infoHash = null, CancellationToken ct = default)
    {
        // For example, page 2, size 20 and txType "a b" give "?page=2&size=20&tx_type=a%20b"; a
        // null or empty filter is left out entirely.
        var path = $"/api/user/wallet_transactions?page={page}&size={pageSize}"
            + (string.IsNullOrEmpty(txType) ? "" : "&tx_type=" + Uri.EscapeDataString(txType))
            + (string.IsNullOrEmpty(infoHash) ? "" : "&info_hash=" + Uri.EscapeDataString(infoHash));
        return (await SendAsync<WalletTransactionsPage>(HttpMethod.Get, path, null, ct).ConfigureAwait(false)).Value;
    }

    // ---- heartbeat and peers ----

    public async Task<HeartbeatBatchResponse?> BatchHeartbeatAsync(IReadOnlyList<HeartbeatPayload> items, CancellationToken ct)
        => (await SendAsync<HeartbeatBatchResponse>(HttpMethod.Post, "/api/heartbeat/batch", new HeartbeatBatchRequest { Items = [.. items] }, ct).ConfigureAwait(false)).Value;

    public Task<Result<JsonElement>> RegisterResourceAsync(RegisterRequest request, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/resource/register", request, ct);

    public async Task<Result<IReadOnlyList<MagPeerInfo>>> GetPeersAsync(string infoHash, string mode = PeerQueryMode.All, CancellationToken ct = default)
    {
        var result = await SendAsync<PeersResponse>(HttpMethod.Post, "/api/resource/peers?mode=" + Uri.EscapeDataString(mode), new InfoHashRequest { InfoHash = infoHash }, ct).ConfigureAwait(false);
        // On success only the Peers list is returned; on failure the error is forwarded unchanged.
        return result.IsSuccess ? Result<IReadOnlyList<MagPeerInfo>>.Success(result.Value!.Peers) : Result<IReadOnlyList<MagPeerInfo>>.Failure(result.Error!);
    }

    // ---- published resources ----

    public async Task<IReadOnlyList<ResourceCategory>> GetResourceCategoriesAsync(CancellationToken ct = default)
        => (await SendAsync<ResourceCategoriesResponse>(HttpMethod.Get, "/api/publish/categories", null, ct).ConfigureAwait(false)).Value?.Categories ?? [];

    public Task<Result<PublishedResourcesResponse>> GetMyPublishedResourcesAsync(CancellationToken ct = default)
        => SendAsync<PublishedResourcesResponse>(HttpMethod.Get, "/api/publish/mine", null, ct);

    /// <summary>Publishes a new resource; the request carries its .torrent as TorrentData.</summary>
    public Task<Result<PublishedResourceUpdateResult>> PublishResourceAsync(UpdatePublishedResourceRequest request, CancellationToken ct = default)
        => SendAsync<PublishedResourceUpdateResult>(HttpMethod.Post, "/api/publish/resource", request, ct);

    /// <summary>
    /// Updating uses PUT with the same request type as publishing, addressed by the resource id.
    /// </summary>
    public Task<Result<PublishedResourceUpdateResult>> UpdatePublishedResourceAsync(long id, UpdatePublishedResourceRequest request, CancellationToken ct = default)
        => SendAsync<PublishedResourceUpdateResult>(HttpMethod.Put, $"/api/publish/resource/{id}", request, ct);

    public Task<Result<PublishedResource>> DisablePublishedResourceAsync(long id, CancellationToken ct = default)
        => SendAsync<PublishedResource>(HttpMethod.Post, $"/api/publish/resource/{id}/disable", null, ct);

    public Task<Result<PublishedResource>> RestorePublishedResourceAsync(long id, CancellationToken ct = default)
        => SendAsync<PublishedResource>(HttpMethod.Post, $"/api/publish/resource/{id}/restore", null, ct);

    public Task<Result<PublishedResourcePurchase>> PurchasePublishedResourceAsync(long resourceId, CancellationToken ct = default)
        => SendAsync<PublishedResourcePurchase>(HttpMethod.Post, $"/api/publish/resource/{resourceId}/purchase", null, ct);

    /// <summary>
    /// The byte[] type makes SendAsync return the raw response body instead of parsing JSON.
    /// </summary>
    public Task<Result<byte[]>> FetchPublishedResourceTorrentAsync(long resourceId, CancellationToken ct = default)
        => SendAsync<byte[]>(HttpMethod.Get, $"/api/publish/resource/{resourceId}/torrent", null, ct);

    // ---- browser proxy ----

    public Task<Result<BrowserProxySessionSnapshot>> StartBrowserProxySessionAsync(CancellationToken ct)
        => SendAsync<BrowserProxySessionSnapshot>(HttpMethod.Post, "/api/browser-vpn/session/start", new BrowserProxySessionStartRequest { DeviceId = AppData.DeviceId }, ct);

    /// <summary>
    /// The session id is escaped because it travels in the query string.
    /// </summary>
    public Task<Result<BrowserProxySessionSnapshot>> GetBrowserProxySessionStateAsync(string sessionId, CancellationToken ct)
        => SendAsync<BrowserProxySessionSnapshot>(HttpMethod.Get, "/api/browser-vpn/session/state?session_id=" + Uri.EscapeDataString(sessionId), null, ct);

    public Task<Result<BrowserProxySessionSnapshot>> FinishBrowserProxySessionAsync(string sessionId, long sequence, long totalDownloadBytes, CancellationToken ct)
        => SendAsync<BrowserProxySessionSnapshot>(HttpMethod.Post, "/api/browser-vpn/session/finish", new BrowserProxySessionFinishRequest
        {
            SessionId = sessionId,
            Sequence = sequence,
            TotalDownloadBytes = totalDownloadBytes
        }, ct);

    public Task<Result<BrowserProxyTicketResponse>> IssueBrowserProxyTicketAsync(CancellationToken ct)
        => SendAsync<BrowserProxyTicketResponse>(HttpMethod.Post, "/api/vpn/ticket", null, ct);

    // ---- plumbing ----

    private sealed record TokenRequest(
        [property: JsonPropertyName("grant_type")] string GrantType,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("code_verifier")] string? CodeVerifier,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken)
    {
        /// <summary>
        /// These computed properties are serialized along with the record's fields, so every token
        /// request carries client_id and redirect_uri. The unused pair (code and verifier, or
        /// refresh_token) goes out as null.
        /// </summary>
        [JsonPropertyName("client_id")] public string ClientId => MagServiceClient.ClientId;
        [JsonPropertyName("redirect_uri")] public string RedirectUri => MagServiceClient.RedirectUri;
    }

    private async Task<Result<AccountTokenResponse>> ExchangeTokenAsync(TokenRequest request, string userId, CancellationToken ct)
    {
        // authorize is false, so a refresh never triggers another refresh.
        var result = await SendAsync<AccountTokenResponse>(HttpMethod.Post, "/api/account/token", request, ct, authorize: false).ConfigureAwait(false);
        if (!result.IsSuccess) return result;
        var token = result.Value!;
        var now = DateTimeOffset.UtcNow;
        // VipName comes from the server's user id when one is given, else from the caller's; on
        // refresh the caller's value is the current VipName, so it stays as it is.
        AppData.VipName = string.IsNullOrWhiteSpace(token.UserId) ? userId : token.UserId;
        AppData.AccessToken = token.AccessToken;
        AppData.RefreshToken = token.RefreshToken;
        // ExpiresIn is in seconds: 3600 sets the expiry to now plus one hour.
        AppData.AccessTokenExpiresAt = now.AddSeconds(token.ExpiresIn);
        // A RefreshExpiresIn of zero or below leaves no known refresh expiry.
        AppData.RefreshTokenExpiresAt = token.RefreshExpiresIn > 0 ? now.AddSeconds(token.RefreshExpiresIn) : null;
        // Raised after both login and refresh, once the new tokens are in AppData.
        AccountSessionChanged?.Invoke();
        return result;
    }

    /// <summary>Refreshes the access token once; false when there is nothing to refresh with.</summary>
    private async Task<bool> RefreshAccessTokenAsync(string staleToken, CancellationToken ct)
    {
        // If ct is cancelled while waiting, WaitAsync throws before the try block, so Release only
        // runs after the gate was actually taken.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller already refreshed it while this one waited.
            if (AppData.AccessToken != staleToken && !string.IsNullOrEmpty(AppData.AccessToken)) return true;
            // With no refresh token this returns false, and SendAsync then reports the original
            // 401 as its failure.
            if (string.IsNullOrWhiteSpace(AppData.RefreshToken)) return false;
            // A successful exchange overwrites both tokens and their expiries; a failed one leaves
            // the old tokens in place.
            var result = await ExchangeTokenAsync(new TokenRequest("refresh_token", null, null, AppData.RefreshToken), AppData.VipName, ct).ConfigureAwait(false);
            return result.IsSuccess;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task<Result<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool authorize = true, bool refresh = true)
    {
        try
        {
            // A token that expires in 20 seconds is refreshed here, one that expires in 60 is not,
            // and a null expiry skips this step. The result is ignored, so a failed refresh still
            // sends the old token.
            if (authorize && refresh && AppData.AccessTokenExpiresAt is { } expires && expires <= DateTimeOffset.UtcNow.AddSeconds(30))
                await RefreshAccessTokenAsync(AppData.AccessToken, ct).ConfigureAwait(false);
            // The token is captured before sending, so a 401 refresh can tell whether another
            // caller has already replaced this exact token.
            var token = AppData.AccessToken;
            using var response = await _http.SendAsync(BuildRequest(method, path, body, authorize), ct).ConfigureAwait(false);
            // The retry passes refresh: false, so a second 401 is not refreshed again and becomes
            // a failure. The first response is disposed when the method returns.
            if (response.StatusCode == HttpStatusCode.Unauthorized && authorize && refresh && await RefreshAccessTokenAsync(token, ct).ConfigureAwait(false))
                return await SendAsync<T>(method, path, body, ct, authorize, refresh: false).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Result<T>.Failure(await ReadErrorAsync(response, ct).ConfigureAwait(false));
            if (typeof(T) == typeof(byte[]))
                return Result<T>.Success((T)(object)await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
            var value = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
            // A body of JSON null becomes "empty_response", carrying the success status code.
            return value is null ? Result<T>.Failure(new MagApiError((int)response.StatusCode, "empty_response")) : Result<T>.Success(value);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException or InvalidOperationException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Status 0 marks transport, timeout and parse failures. Cancellation requested through
            // ct is not caught and propagates to the caller.
            return Result<T>.Failure(new MagApiError(0, ex.Message));
        }
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string path, object? body, bool authorize)
    {
        // Trimming the trailing '/' from the base keeps the result to one slash before the path,
        // which always starts with '/'.
        var request = new HttpRequestMessage(method, AppData.MagserverUrl.TrimEnd('/') + path);
        // body.GetType() serializes the runtime type's properties, including TokenRequest's
        // computed ones, rather than those of object.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // The device id goes on every request, including unauthorized ones such as login and token
        // exchange.
        request.Headers.Add("X-Device-Id", AppData.DeviceId);
        if (!authorize) return request;
        // A bearer token wins; otherwise Basic carries base64 of UTF-8 "VipName:Password"; if
        // neither applies, no Authorization header is sent.
        if (!string.IsNullOrWhiteSpace(AppData.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AppData.AccessToken);
        else if (AppData.HasLegacyMemberSession)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(AppData.VipName + ":" + AppData.Password)));
        return request;
    }

    private static async Task<MagApiError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string? code = null;
        // A body that is not the expected JSON error shape is ignored, and the code stays null.
        try { code = (await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false))?.Error; }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        // For example, a 404 with an HTML body yields MagApiError(404, "Not Found"); "http_error"
        // is used only when there is no reason phrase either.
        return new MagApiError((int)response.StatusCode, string.IsNullOrWhiteSpace(code) ? response.ReasonPhrase ?? "http_error" : code);
    }

    /// <summary>
    /// This gives unpadded base64url: '=' is trimmed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
