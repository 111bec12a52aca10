// STAND-IN for the Elvilin service's server: a plain minimal API with in-memory state that answers
// every endpoint the client calls, from the requests themselves. Wallets start at 0; only
// POST /test/credit (on when started with --TestEndpoints true) credits one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MagServer;

public static class MagServerHost
{
    private const double BytesPerCoin = 1 << 30;
    private const long FreeProxyBytesPerDay = 100L << 20;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new State();
        var configDir = app.Configuration["ConfigDir"] ?? Path.Combine(AppContext.BaseDirectory, "config");
        app.UseWebSockets();

        // ---- accounts ----
        app.MapPost("/api/account/register", (JsonElement b) =>
        {
            string user = Str(b, "user_id"), password = Str(b, "password");
            if (user.Length == 0 || password.Length == 0) return Error(400, "missing_fields");
            if (password != Str(b, "confirm_password")) return Error(400, "password_mismatch");
            if (password.Length < 6) return Error(400, "weak_password");
            lock (state)
            {
                if (state.Accounts.ContainsKey(user)) return Error(409, "user_exists");
                state.Accounts[user] = new Account(user, password);
            }
            return Results.Json(new { ok = true, user_id = user });
        });
        app.MapPost("/api/account/authorize", (JsonElement b) =>
        {
            lock (state)
            {
                if (!state.Accounts.TryGetValue(Str(b, "user_id"), out var account) || account.Password != Str(b, "password"))
                    return Error(401, "invalid_credentials");
                var code = NewToken();
                state.Codes[code] = (account.UserId, Str(b, "code_challenge"));
                return Results.Json(new { authorization_code = code });
            }
        });
        app.MapPost("/api/account/token", (JsonElement b) =>
        {
            lock (state)
            {
                string user;
                if (Str(b, "grant_type") == "refresh_token")
                {
                    if (!state.RefreshTokens.Remove(Str(b, "refresh_token"), out user!)) return Error(401, "invalid_grant");
                }
                else
                {
                    if (!state.Codes.Remove(Str(b, "code"), out var grant)) return Error(400, "invalid_grant");
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(Str(b, "code_verifier"))))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (challenge != grant.Challenge) return Error(400, "invalid_grant");
                    user = grant.UserId;
                }
                string access = NewToken(), refresh = NewToken();
                state.AccessTokens[access] = (user, DateTimeOffset.UtcNow.AddHours(1));
                state.RefreshTokens[refresh] = user;
                return Results.Json(new { user_id = user, access_token = access, refresh_token = refresh, expires_in = 3600, refresh_expires_in = 30 * 86400 });
            }
        });
        app.MapPost("/api/account/logout", (HttpRequest r) =>
        {
            lock (state) state.AccessTokens.Remove(BearerToken(r));
            return Results.Json(new { ok = true });
        });

        // ---- wallet ----
        app.MapGet("/api/user/balance", (HttpRequest r) => WithAccount(state, r, a => Results.Json(new
        {
            ok = true,
            items = a.Resources.Select(x => new { info_hash = x.Key, status = "", earned = x.Value.Earned, spent = x.Value.Spent }),
            wallet_balance = a.Balance + a.PendingNet,
            wallet_balance_confirmed = a.Balance,
            pending_net = a.PendingNet,
            withdrawable_balance = a.Balance,
            can_publish_resource = true,
            today_spent = a.TodaySpent(state.Today)
        })));
        app.MapPost("/api/user/wallet_settle", (HttpRequest r) => WithAccount(state, r, a =>
        {
            var edges = a.Pending.Count;
            foreach (var p in a.Pending)
            {
                a.Balance += p.Earned - p.Spent;
                a.AddTx(state, p.Earned >= p.Spent ? "upload_earn" : "download_spend", a.UserId, a.UserId, Math.Abs(p.Earned - p.Spent), p.InfoHash);
            }
            a.Pending.Clear();
            return Results.Json(new { ok = true, settled_edges = edges, wallet_balance = a.Balance });
        }));
        app.MapPost("/api/user/wallet_transfer", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            var amount = Num(b, "amount");
            if (amount <= 0 || !double.IsFinite(amount)) return Error(400, "bad_amount");
            if (!state.Accounts.TryGetValue(Str(b, "to_user"), out var to) || to == a) return Error(404, "bad_user_id");
            if (a.Balance < amount) return Error(402, "insufficient_balance");
            a.Balance -= amount;
            to.Balance += amount;
            a.AddTx(state, "transfer", a.UserId, to.UserId, amount, "");
            to.AddTx(state, "transfer", a.UserId, to.UserId, amount, "");
            return Results.Json(new { ok = true, wallet_balance = a.Balance });
        }));
        app.MapGet("/api/user/wallet_pending", (HttpRequest r) => WithAccount(state, r, a => Results.Json(new
        {
            ok = true,
            @out = a.Pending.Where(p => p.Spent > 0).Select(p => PendingJson(p, "out")),
            @in = a.Pending.Where(p => p.Earned > 0).Select(p => PendingJson(p, "in")),
            total_spent = a.Pending.Sum(p => p.Spent),
            total_earned = a.Pending.Sum(p => p.Earned),
            net_pending = a.PendingNet
        })));
        app.MapGet("/api/user/wallet_transactions", (HttpRequest r, int page, int size, string? tx_type, string? info_hash) => WithAccount(state, r, a =>
        {
            var rows = a.Transactions.Where(t => (string.IsNullOrEmpty(tx_type) || t.TxType == tx_type)
                                                 && (string.IsNullOrEmpty(info_hash) || string.Equals(t.InfoHash, info_hash, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(t => t.Id).ToList();
            page = Math.Max(1, page);
            size = Math.Clamp(size, 1, 200);
            var items = rows.Skip((page - 1) * size).Take(size).Select(t => new
            {
                id = t.Id, tx_type = t.TxType, from_user = t.From, to_user = t.To, amount = t.Amount, info_hash = t.InfoHash,
                bytes_transferred = 0, created_at = t.CreatedAt.ToString("u"), direction = t.To == a.UserId ? "in" : "out"
            });
            return Results.Json(new { ok = true, items, total = rows.Count, page, size });
        }));

        // ---- heartbeat and tracker ----
        app.MapPost("/api/heartbeat/batch", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            var items = new List<object>();
            foreach (var item in b.GetProperty("items").EnumerateArray())
            {
                var hash = Str(item, "info_hash").ToLowerInvariant();
                var earned = Str(item, "upload_mode") == "paid" ? Num(item, "upload_delta") / BytesPerCoin : 0;
                var spent = item.TryGetProperty("accelerate", out var acc) && acc.ValueKind == JsonValueKind.True ? Num(item, "download_delta") / BytesPerCoin : 0;
                var totals = a.Resources.TryGetValue(hash, out var t) ? t : (0, 0);
                totals = (totals.Earned + earned, totals.Spent + spent);
                a.Resources[hash] = totals;
                if (earned > 0 || spent > 0) a.Pending.Add(new Pending(state.NextId(), hash, earned, spent, DateTimeOffset.UtcNow));
                if (spent > 0) a.Spent[state.Today] = a.TodaySpent(state.Today) + spent;
                items.Add(new { info_hash = hash, earned = totals.Earned, spent = totals.Spent });
            }
            return Results.Json(new { ok = true, items });
        }));
        app.MapPost("/api/resource/register", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            var hash = Str(b, "info_hash").ToLowerInvariant();
            if (hash.Length is not (32 or 40)) return Error(400, "bad_info_hash");
            if (!state.Swarms.TryGetValue(hash, out var swarm)) state.Swarms[hash] = swarm = [];
            swarm[a.UserId] = new Peer(a.UserId, r.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "", Str(b, "local_ip"),
                (int)Num(b, "port"), Str(b, "upload_mode"), Str(b, "status"));
            return Results.Json(new { ok = true });
        }));
        app.MapPost("/api/resource/peers", (HttpRequest r, JsonElement b, string? mode) => WithAccount(state, r, a =>
        {
            var peers = state.Swarms.TryGetValue(Str(b, "info_hash").ToLowerInvariant(), out var swarm)
                ? swarm.Values.Where(p => p.UserId != a.UserId && p.UploadMode != "disabled" && (mode != "free" || p.UploadMode == "free"))
                : [];
            return Results.Json(new
            {
                peers = peers.Select(p => new { user_id = p.UserId, ip = p.Ip, local_ip = p.LocalIp, port = p.Port, upload_mode = p.UploadMode, speed_limit = 0, self_lan = false, prefer_local = false })
            });
        }));

        // ---- published resources ----
        app.MapGet("/api/publish/categories", () => Results.Json(new { categories = Categories.Select(c => new { code = c.Code, label = c.Label }) }));
        app.MapGet("/api/publish/mine", (HttpRequest r) => WithAccount(state, r, a =>
            Results.Json(new { ok = true, resources = state.Resources.Values.Where(x => x.Publisher == a.UserId).OrderByDescending(x => x.Id).Select(ResourceJson) })));
        app.MapPost("/api/publish/resource", (HttpRequest r, JsonElement b) => WithAccount(state, r, a => SaveResource(state, a, null, b)));
        app.MapPut("/api/publish/resource/{id:long}", (HttpRequest r, long id, JsonElement b) => WithAccount(state, r, a => SaveResource(state, a, id, b)));
        app.MapPost("/api/publish/resource/{id:long}/{action}", (HttpRequest r, long id, string action) => WithAccount(state, r, a =>
        {
            if (!state.Resources.TryGetValue(id, out var res) || res.Status == "removed") return Error(404, "not_found");
            if (action is "disable" or "restore")
            {
                if (res.Publisher != a.UserId) return Error(403, "forbidden");
                res.Status = action == "disable" ? "disabled" : "published";
                return Results.Json(ResourceJson(res));
            }
            if (action != "purchase") return Error(404, "not_found");
            if (res.Status != "published") return Error(404, "not_found");
            if (res.Buyers.Contains(a.UserId) || res.Publisher == a.UserId || res.PricingMode != "paid")
                return Results.Json(PurchaseJson(res, 0, a, idempotent: true));
            if (a.Balance < res.ResourcePrice) return Error(402, "insufficient_balance");
            var publisher = state.Accounts[res.Publisher];
            var publisherAmount = Math.Round(res.ResourcePrice * 0.9, 4);
            a.Balance -= res.ResourcePrice;
            publisher.Balance += publisherAmount;
            res.Buyers.Add(a.UserId);
            a.AddTx(state, "resource_purchase", a.UserId, publisher.UserId, res.ResourcePrice, res.InfoHash);
            publisher.AddTx(state, "publisher_earn", a.UserId, publisher.UserId, publisherAmount, res.InfoHash);
            return Results.Json(PurchaseJson(res, publisherAmount, a, idempotent: false));
        }));
        app.MapGet("/api/publish/resource/{id:long}/torrent", (HttpRequest r, long id) => WithAccount(state, r, a =>
        {
            if (!state.Resources.TryGetValue(id, out var res) || res.Status == "removed") return Error(404, "not_found");
            if (res.PricingMode == "paid" && res.Publisher != a.UserId && !res.Buyers.Contains(a.UserId)) return Error(402, "not_purchased");
            return Results.Bytes(res.Torrent, "application/x-bittorrent", res.TorrentName + ".torrent");
        }));

        // ---- browser proxy billing ----
        app.MapPost("/api/vpn/ticket", (HttpRequest r) => WithAccount(state, r, a =>
        {
            var expires = DateTimeOffset.UtcNow.AddMinutes(10);
            return Results.Json(new { ticket = NewToken(), expires_at = expires, expires_unix = expires.ToUnixTimeSeconds(), refresh_after_seconds = 300 });
        }));
        app.MapPost("/api/browser-vpn/session/start", (HttpRequest r) => WithAccount(state, r, a =>
        {
            var session = new ProxySession(NewToken(), a.UserId);
            state.ProxySessions[session.Id] = session;
            return Results.Json(SessionJson(state, session, a));
        }));
        app.MapGet("/api/browser-vpn/session/state", (HttpRequest r, string session_id) => WithAccount(state, r, a =>
            state.ProxySessions.TryGetValue(session_id, out var s) && s.UserId == a.UserId ? Results.Json(SessionJson(state, s, a)) : Error(404, "session_not_found")));
        app.MapPost("/api/browser-vpn/session/finish", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            if (!state.ProxySessions.TryGetValue(Str(b, "session_id"), out var s) || s.UserId != a.UserId) return Error(404, "session_not_found");
            var total = (long)Num(b, "total_download_bytes");
            if (total > s.TotalBytes)
            {
                // Bytes past the day's free quota are billed at the proxy rate.
                var usedToday = a.ProxyBytes.TryGetValue(state.Today, out var used) ? used : 0;
                var paid = Math.Max(0, usedToday + total - s.TotalBytes - Math.Max(FreeProxyBytesPerDay, usedToday));
                a.ProxyBytes[state.Today] = usedToday + total - s.TotalBytes;
                var cost = Math.Min(a.Balance, paid / BytesPerCoin);
                a.Balance -= cost;
                a.Spent[state.Today] = a.TodaySpent(state.Today) + cost;
                s.PaidBytes += paid;
                s.TotalBytes = total;
            }
            state.ProxySessions.Remove(s.Id);
            return Results.Json(SessionJson(state, s, a));
        }));

        // ---- test only ----
        if (string.Equals(app.Configuration["TestEndpoints"], "true", StringComparison.OrdinalIgnoreCase))
        {
            app.MapPost("/test/credit", (JsonElement b) =>
            {
                lock (state)
                {
                    if (!state.Accounts.TryGetValue(Str(b, "user_id"), out var a)) return Error(404, "bad_user_id");
                    a.Balance += Num(b, "amount");
                    return Results.Json(new { ok = true, wallet_balance = a.Balance });
                }
            });
        }

        // ---- remote config files ----
        app.MapGet("/config/{**file}", (string file) =>
        {
            var path = Path.GetFullPath(Path.Combine(configDir, file));
            return path.StartsWith(Path.GetFullPath(configDir), StringComparison.Ordinal) && File.Exists(path)
                ? Results.File(path, "text/plain; charset=utf-8")
                : Results.NotFound();
        });
        // The service's web pages (home, login, recharge, ...) are not rebuilt: a plain page names
        // the one asked for; nothing here signs in or takes a payment.
        app.MapGet("/web/{page}", (string page) => Results.Content(
            $"<!doctype html><meta charset=utf-8><title>{System.Net.WebUtility.HtmlEncode(page)}</title><p>Stand-in page: {System.Net.WebUtility.HtmlEncode(page)}</p>", "text/html; charset=utf-8"));
        ChatServer.Map(app);
        return app;
    }

    private static readonly (string Code, string Label)[] Categories =
        [("video", "影视"), ("music", "音乐"), ("software", "软件"), ("document", "文档"), ("other", "其他")];

    private static IResult SaveResource(State state, Account a, long? id, JsonElement b)
    {
        var data = Str(b, "torrent_data");
        if (id is null || !state.Resources.TryGetValue(id.Value, out var res))
        {
            if (data.Length == 0) return Error(404, "not_found");
            var hash = Str(b, "info_hash").ToLowerInvariant();
            if (hash.Length != 40) return Error(400, "bad_info_hash");
            res = new Resource(state.NextId(), a.UserId, hash, Convert.FromBase64String(data));
            state.Resources[res.Id] = res;
            Fill(res, b);
            return Results.Json(new { resource = ResourceJson(res), created = true });
        }
        if (res.Publisher != a.UserId) return Error(403, "forbidden");
        if (data.Length > 0) res.Torrent = Convert.FromBase64String(data);
        Fill(res, b);
        return Results.Json(new { resource = ResourceJson(res), created = false });
    }

    private static void Fill(Resource res, JsonElement b)
    {
        res.Title = Str(b, "title");
        res.DisplayName = Str(b, "display_name");
        res.Description = Str(b, "description");
        res.Category = Str(b, "category");
        res.PricingMode = Str(b, "pricing_mode") == "paid" ? "paid" : "free";
        res.ResourcePrice = res.PricingMode == "paid" ? Math.Max(0, Num(b, "resource_price")) : 0;
        res.AllowPublicBT = b.TryGetProperty("allow_public_bt_publish", out var v) && v.ValueKind == JsonValueKind.True;
        res.TotalBytes = (long)Num(b, "original_total_bytes");
        res.FileCount = (int)Num(b, "original_file_count");
        res.TorrentName = Str(b, "original_torrent_name");
    }

    private static object ResourceJson(Resource r) => new
    {
        id = r.Id, info_hash = r.InfoHash, title = r.Title, display_name = r.DisplayName, pricing_mode = r.PricingMode,
        resource_price = r.ResourcePrice, status = r.Status, total_bytes = r.TotalBytes, file_count = r.FileCount,
        category = r.Category, published_at = r.PublishedAt, description = r.Description,
        allow_public_bt_publish = r.AllowPublicBT, torrent_name = r.TorrentName
    };

    private static object PurchaseJson(Resource r, double publisherAmount, Account buyer, bool idempotent) => new
    {
        purchase_id = r.Id * 1000 + r.Buyers.Count, resource_id = r.Id, info_hash = r.InfoHash, resource_price = r.ResourcePrice,
        publisher_amount = publisherAmount, platform_amount = idempotent ? 0 : r.ResourcePrice - publisherAmount,
        wallet_balance = buyer.Balance, idempotent
    };

    private static object PendingJson(Pending p, string direction) => new
    {
        id = p.Id, direction, peer = "", info_hash = p.InfoHash, tx_type = direction == "in" ? "upload_earn" : "download_spend",
        downloader_bytes = (long)(p.Spent * BytesPerCoin), uploader_bytes = (long)(p.Earned * BytesPerCoin),
        pending_spent = p.Spent, pending_earned = p.Earned, updated_at = p.At.ToString("u")
    };

    private static object SessionJson(State state, ProxySession s, Account a) => new
    {
        session_id = s.Id, raw_download_bytes = s.TotalBytes, total_download_bytes = s.TotalBytes, paid_download_bytes = s.PaidBytes,
        wallet_balance = a.Balance, today_spent = a.TodaySpent(state.Today), quota_date_cn = state.Today,
        usage_factor = 1.0, bytes_per_mgc = (long)BytesPerCoin, settlement_stage = "magcoin"
    };

    /// <summary>Runs <paramref name="action"/> under the state lock for the request's account, or answers 401.</summary>
    internal static IResult WithAccount(State state, HttpRequest request, Func<Account, IResult> action)
    {
        lock (state)
        {
            var account = state.Authenticate(request);
            return account is null ? Error(401, "unauthorized") : action(account);
        }
    }

    internal static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    internal static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    internal static double Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private static string BearerToken(HttpRequest r)
        => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : "";

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    internal sealed class State
    {
        private long _id;
        public Dictionary<string, Account> Accounts { get; } = [];
        public Dictionary<string, (string UserId, string Challenge)> Codes { get; } = [];
        public Dictionary<string, (string UserId, DateTimeOffset Expires)> AccessTokens { get; } = [];
        public Dictionary<string, string> RefreshTokens { get; } = [];
        public Dictionary<string, Dictionary<string, Peer>> Swarms { get; } = [];
        public Dictionary<long, Resource> Resources { get; } = [];
        public Dictionary<string, ProxySession> ProxySessions { get; } = [];
        public string Today => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd");
        public long NextId() => ++_id;

        public Account? Authenticate(HttpRequest r)
        {
            var header = r.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.Ordinal))
                return AccessTokens.TryGetValue(header[7..], out var t) && t.Expires > DateTimeOffset.UtcNow ? Accounts.GetValueOrDefault(t.UserId) : null;
            if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
            return pair.Length == 2 && Accounts.TryGetValue(pair[0], out var a) && a.Password == pair[1] ? a : null;
        }
    }

    internal sealed class Account(string userId, string password)
    {
        public string UserId { get; } = userId;
        public string Password { get; } = password;
        public double Balance { get; set; }
        public Dictionary<string, (double Earned, double Spent)> Resources { get; } = [];
        public List<Pending> Pending { get; } = [];
        public List<Tx> Transactions { get; } = [];
        public Dictionary<string, double> Spent { get; } = [];
        public Dictionary<string, long> ProxyBytes { get; } = [];
        public double PendingNet => Pending.Sum(p => p.Earned - p.Spent);
        public double TodaySpent(string today) => Spent.GetValueOrDefault(today);

        public void AddTx(State state, string type, string from, string to, double amount, string infoHash)
            => Transactions.Add(new Tx(state.NextId(), type, from, to, amount, infoHash, DateTimeOffset.UtcNow));
    }

    internal sealed record Pending(long Id, string InfoHash, double Earned, double Spent, DateTimeOffset At);
    internal sealed record Tx(long Id, string TxType, string From, string To, double Amount, string InfoHash, DateTimeOffset CreatedAt);
    internal sealed record Peer(string UserId, string Ip, string LocalIp, int Port, string UploadMode, string Status);

    internal sealed class ProxySession(string id, string userId)
    {
        public string Id { get; } = id;
        public string UserId { get; } = userId;
        public long TotalBytes { get; set; }
        public long PaidBytes { get; set; }
    }

    internal sealed class Resource(long id, string publisher, string infoHash, byte[] torrent)
    {
        public long Id { get; } = id;
        public string Publisher { get; } = publisher;
        public string InfoHash { get; } = infoHash;
        public byte[] Torrent { get; set; } = torrent;
        public string Title { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string PricingMode { get; set; } = "free";
        public double ResourcePrice { get; set; }
        public bool AllowPublicBT { get; set; }
        public long TotalBytes { get; set; }
        public int FileCount { get; set; }
        public string TorrentName { get; set; } = "";
        public string Status { get; set; } = "published";
        public DateTimeOffset PublishedAt { get; } = DateTimeOffset.UtcNow;
        public HashSet<string> Buyers { get; } = [];
    }
}
