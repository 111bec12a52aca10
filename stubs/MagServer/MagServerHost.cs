// STAND-IN for the Elvilin service's server: a plain minimal API with in-memory state that answers
// every endpoint the client calls, from the requests themselves. Wallets start at 0 and publishing
// starts off; only the test endpoints (on when started with --TestEndpoints true) credit a wallet
// or grant the publishing right. Spends are paid to the platform account, and uploaders are paid
// only out of what accelerating downloaders of the same info hash spent. It also stands in for the
// proxy server's side: the proxy core checks its ticket here and reports the bytes it moved.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MagServer;

public static class MagServerHost
{
    private const double BytesPerCoin = 1 << 30;
    private const long FreeProxyBytesPerDay = 100L << 20;
    private const string Platform = "__platform__";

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
                if (Str(b, "device_id") is { Length: > 0 } device) account.Devices.Add(device);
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
                state.AccessTokens[access] = (user, DateTimeOffset.UtcNow.AddHours(1), refresh);
                state.RefreshTokens[refresh] = user;
                return Results.Json(new { user_id = user, access_token = access, refresh_token = refresh, expires_in = 3600, refresh_expires_in = 30 * 86400 });
            }
        });
        app.MapPost("/api/account/logout", (HttpRequest r) =>
        {
            // Logout ends the session's refresh token too.
            lock (state)
                if (state.AccessTokens.Remove(BearerToken(r), out var session)) state.RefreshTokens.Remove(session.Refresh);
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
            can_publish_resource = a.CanPublish,
            today_spent = a.TodaySpent(state.Today)
        })));
        app.MapPost("/api/user/wallet_settle", (HttpRequest r) => WithAccount(state, r, a =>
            Results.Json(new { ok = true, settled_edges = Settle(state, a), wallet_balance = a.Balance })));
        app.MapPost("/api/user/wallet_transfer", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            var amount = Num(b, "amount");
            if (amount <= 0 || !double.IsFinite(amount)) return Error(400, "bad_amount");
            if (!state.Accounts.TryGetValue(Str(b, "to_user"), out var to) || to == a) return Error(404, "bad_user_id");
            // Both sides' pending is settled first, then the transfer is made.
            Settle(state, a);
            Settle(state, to);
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
            @out = a.Pending.Where(p => p.Spent > 0).Select(PendingJson),
            @in = a.Pending.Where(p => p.Earned > 0).Select(PendingJson),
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
                if (!state.Pools.TryGetValue(hash, out var pool)) state.Pools[hash] = pool = [];
                // Acceleration is billed only as far as the balance plus pending covers; what is
                // spent goes to the info hash's pool that pays its uploaders.
                var spent = item.TryGetProperty("accelerate", out var acc) && acc.ValueKind == JsonValueKind.True
                    ? Math.Min(Num(item, "download_delta") / BytesPerCoin, Math.Max(0, a.Balance + a.PendingNet)) : 0;
                pool[a.UserId] = pool.GetValueOrDefault(a.UserId) + spent;
                var earned = 0d;
                var claim = Str(item, "upload_mode") == "paid" ? Num(item, "upload_delta") / BytesPerCoin : 0;
                foreach (var spender in pool.Keys.Where(u => u != a.UserId).ToList())
                {
                    var paid = Math.Min(claim - earned, pool[spender]);
                    pool[spender] -= paid;
                    earned += paid;
                }
                var totals = a.Resources.TryGetValue(hash, out var t) ? t : (0, 0);
                totals = (totals.Earned + earned, totals.Spent + spent);
                a.Resources[hash] = totals;
                if (earned > 0) a.Pending.Add(new Pending(state.NextId(), hash, earned, 0, DateTimeOffset.UtcNow));
                if (spent > 0) a.Pending.Add(new Pending(state.NextId(), hash, 0, spent, DateTimeOffset.UtcNow));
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
            if (OutOfProxyQuota(state, a)) return Error(402, "quota_exceeded");
            var ticket = NewToken();
            var expires = DateTimeOffset.UtcNow.AddMinutes(10);
            state.Tickets[ticket] = (a.UserId, expires);
            return Results.Json(new { ticket, expires_at = expires, expires_unix = expires.ToUnixTimeSeconds(), refresh_after_seconds = 300 });
        }));
        app.MapPost("/api/browser-vpn/session/start", (HttpRequest r) => WithAccount(state, r, a =>
        {
            if (OutOfProxyQuota(state, a)) return Error(402, "quota_exceeded");
            var session = new ProxySession(NewToken(), a.UserId);
            state.ProxySessions[session.Id] = session;
            return Results.Json(SessionJson(state, session, a));
        }));
        app.MapGet("/api/browser-vpn/session/state", (HttpRequest r, string session_id) => WithAccount(state, r, a =>
            !state.ProxySessions.TryGetValue(session_id, out var s) || s.UserId != a.UserId ? Error(404, "session_not_found")
            : OutOfProxyQuota(state, a) ? Error(402, "quota_exceeded")
            : Results.Json(SessionJson(state, s, a))));
        app.MapPost("/api/browser-vpn/session/finish", (HttpRequest r, JsonElement b) => WithAccount(state, r, a =>
        {
            if (!state.ProxySessions.TryGetValue(Str(b, "session_id"), out var s) || s.UserId != a.UserId) return Error(404, "session_not_found");
            // The bytes the proxy reported past the day's free quota are billed, as far as the
            // balance covers.
            state.ProxySessions.Remove(s.Id);
            var cost = Math.Min(a.Balance, s.PaidBytes / BytesPerCoin);
            if (cost > 0)
            {
                a.Balance -= cost;
                a.Spent[state.Today] = a.TodaySpent(state.Today) + cost;
                a.AddTx(state, "relay_cost", a.UserId, Platform, cost, "");
            }
            return Results.Json(SessionJson(state, s, a));
        }));
        // The proxy server's side, which the proxy core (stubs/ProxyCore) calls at its --server
        // address: is an installed ticket valid, and the bytes moved under a ticket.
        app.MapGet("/proxy/ticket/{ticket}", (string ticket) =>
        {
            lock (state)
                return state.Tickets.TryGetValue(ticket, out var t) && t.Expires > DateTimeOffset.UtcNow && !OutOfProxyQuota(state, state.Accounts[t.UserId])
                    ? Results.Json(new { ok = true }) : Error(403, "bad_ticket");
        });
        app.MapPost("/proxy/usage", (JsonElement b) =>
        {
            lock (state)
            {
                if (!state.Tickets.TryGetValue(Str(b, "ticket"), out var t)) return Error(403, "bad_ticket");
                var a = state.Accounts[t.UserId];
                var bytes = (long)Num(b, "bytes");
                var used = a.ProxyBytes.GetValueOrDefault(state.Today);
                a.ProxyBytes[state.Today] = used + bytes;
                if (state.ProxySessions.Values.LastOrDefault(x => x.UserId == a.UserId) is { } session)
                {
                    session.TotalBytes += bytes;
                    session.PaidBytes += Math.Max(0, used + bytes - Math.Max(FreeProxyBytesPerDay, used));
                }
                return Results.Json(new { ok = true });
            }
        });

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
            app.MapPost("/test/publish_right", (JsonElement b) =>
            {
                lock (state)
                {
                    if (!state.Accounts.TryGetValue(Str(b, "user_id"), out var a)) return Error(404, "bad_user_id");
                    a.CanPublish = true;
                    return Results.Json(new { ok = true });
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
        // ---- web pages (the app's WebView; MacConfig.BuildVipUrl adds vipName and deviceId) ----
        // Sign-in binds the query's device to the account; the answer's title is what the app's
        // MemberTitleSync reads ([Web] webSuccess: 退出成功 = signed out, 登录成功 = signed in).
        app.MapGet("/web/login", (string? deviceId) => LoginPage(deviceId ?? "", ""));
        app.MapPost("/web/login", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            string user = form["user"].ToString().Trim(), deviceId = form["deviceId"].ToString();
            lock (state)
            {
                if (!state.Accounts.TryGetValue(user, out var a) || a.Password != form["password"].ToString()) return LoginPage(deviceId, "账号或密码错误");
                if (deviceId.Length > 0) a.Devices.Add(deviceId);
            }
            return Page("登录成功 vipName=" + user, $"<p>{Html(user)} 已登录。</p>");
        });
        app.MapGet("/web/vip", (string? deviceId) =>
        {
            lock (state)
            {
                var a = state.Accounts.Values.FirstOrDefault(x => x.Devices.Contains(deviceId ?? ""));
                return a is null
                    ? Page("会员中心", "<p>本设备未登录。</p>")
                    : Page("会员中心", $"<p>会员：{Html(a.UserId)}，余额 {a.Balance:0.####} 磁力币</p><form method=post action=/web/logout>"
                        + $"<input type=hidden name=deviceId value=\"{Html(deviceId ?? "")}\"><button>退出登录</button></form>");
            }
        });
        app.MapPost("/web/logout", async (HttpRequest r) =>
        {
            var deviceId = (await r.ReadFormAsync())["deviceId"].ToString();
            lock (state)
                foreach (var a in state.Accounts.Values) a.Devices.Remove(deviceId);
            return Page("退出成功", "<p>已退出登录。</p>");
        });
        // The search page lists the published resources; each button posts the app bridge's
        // message: purchaseResource for a paid one, download with the magnet for a free one.
        app.MapGet("/web/search", () =>
        {
            lock (state)
            {
                var rows = state.Resources.Values.Where(x => x.Status == "published").OrderByDescending(x => x.Id).Select(x =>
                {
                    var title = x.Title.Length > 0 ? x.Title : x.DisplayName;
                    var magnet = $"magnet:?xt=urn:btih:{x.InfoHash}&dn={Uri.EscapeDataString(title)}";
                    var paid = x.PricingMode == "paid";
                    object message = paid ? new { action = "purchaseResource", resourceId = x.Id, title, magnet, infoHash = x.InfoHash } : new { action = "download", url = magnet };
                    return $"<li>{Html(title)} · {(paid ? $"{x.ResourcePrice:0.####} 磁力币" : "免费")} <button data-m=\"{Html(JsonSerializer.Serialize(message))}\" "
                        + $"onclick=\"window.webkit.messageHandlers.melmeno.postMessage(JSON.parse(this.dataset.m))\">{(paid ? "购买" : "下载")}</button></li>";
                });
                return Page("搜索", $"<ul>{string.Concat(rows)}</ul>");
            }
        });
        // The service's other pages (home, recharge, ...) are not rebuilt: a plain page names the
        // one asked for; nothing there takes a payment.
        app.MapGet("/web/{page}", (string page) => Page(page, $"<p>Stand-in page: {Html(page)}</p>"));
        ChatServer.Map(app, state);
        return app;
    }

    private static IResult Page(string title, string body)
        => Results.Content($"<!doctype html><meta charset=utf-8><title>{Html(title)}</title>{body}", "text/html; charset=utf-8");

    private static IResult LoginPage(string deviceId, string message) => Page("登录会员",
        $"<p>{Html(message)}</p><form method=post action=/web/login><input type=hidden name=deviceId value=\"{Html(deviceId)}\">"
        + "<input name=user placeholder=账号> <input name=password type=password placeholder=密码> <button>登录</button></form>");

    private static string Html(string text) => System.Net.WebUtility.HtmlEncode(text);

    private static readonly (string Code, string Label)[] Categories =
        [("video", "影视"), ("music", "音乐"), ("software", "软件"), ("document", "文档"), ("other", "其他")];

    private static IResult SaveResource(State state, Account a, long? id, JsonElement b)
    {
        if (!a.CanPublish) return Error(403, "publish_not_allowed");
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

    /// <summary>Settles the account's pending: earnings in, spends out as far as the balance covers.</summary>
    private static int Settle(State state, Account a)
    {
        var edges = a.Pending.Count;
        foreach (var p in a.Pending.OrderByDescending(p => p.Earned))
        {
            if (p.Earned > 0) a.AddTx(state, "upload_earn", Platform, a.UserId, p.Earned, p.InfoHash);
            a.Balance += p.Earned;
            var spent = Math.Min(p.Spent, a.Balance);
            if (spent > 0) a.AddTx(state, "download_cost", a.UserId, Platform, spent, p.InfoHash);
            a.Balance -= spent;
        }
        a.Pending.Clear();
        return edges;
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

    private static object PendingJson(Pending p) => new
    {
        id = p.Id, direction = p.Earned > 0 ? "in" : "out", peer = Platform, info_hash = p.InfoHash, tx_type = p.Earned > 0 ? "upload_earn" : "download_cost",
        downloader_bytes = (long)(p.Spent * BytesPerCoin), uploader_bytes = (long)(p.Earned * BytesPerCoin),
        pending_spent = p.Spent, pending_earned = p.Earned, updated_at = p.At.ToString("u")
    };

    private static object SessionJson(State state, ProxySession s, Account a) => new
    {
        session_id = s.Id, raw_download_bytes = s.TotalBytes, total_download_bytes = s.TotalBytes, paid_download_bytes = s.PaidBytes,
        wallet_balance = a.Balance, today_spent = a.TodaySpent(state.Today), quota_date_cn = state.Today,
        usage_factor = 1.0, bytes_per_mgc = (long)BytesPerCoin,
        settlement_stage = a.ProxyBytes.GetValueOrDefault(state.Today) < FreeProxyBytesPerDay ? "free" : "magcoin"
    };

    /// <summary>The day's free proxy quota is used and the wallet can't pay for more (open sessions' bytes included).</summary>
    private static bool OutOfProxyQuota(State state, Account a)
        => a.ProxyBytes.GetValueOrDefault(state.Today) >= FreeProxyBytesPerDay
           && a.Balance + a.PendingNet - state.ProxySessions.Values.Where(s => s.UserId == a.UserId).Sum(s => s.PaidBytes / BytesPerCoin) <= 0;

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
        public Dictionary<string, (string UserId, DateTimeOffset Expires, string Refresh)> AccessTokens { get; } = [];
        public Dictionary<string, string> RefreshTokens { get; } = [];
        public Dictionary<string, Dictionary<string, Peer>> Swarms { get; } = [];
        public Dictionary<long, Resource> Resources { get; } = [];
        public Dictionary<string, ProxySession> ProxySessions { get; } = [];
        public Dictionary<string, (string UserId, DateTimeOffset Expires)> Tickets { get; } = [];
        /// <summary>Per info hash, what each accelerating downloader spent that no uploader has been paid yet.</summary>
        public Dictionary<string, Dictionary<string, double>> Pools { get; } = [];
        public string Today => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd");
        public long NextId() => ++_id;

        public Account? Authenticate(HttpRequest r)
        {
            var header = r.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.Ordinal))
                return AccessTokens.TryGetValue(header[7..], out var t) && t.Expires > DateTimeOffset.UtcNow ? Accounts.GetValueOrDefault(t.UserId) : null;
            if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
            // A device bound to the account signs it in with the device id as the password.
            return pair.Length == 2 && Accounts.TryGetValue(pair[0], out var a) && (a.Password == pair[1] || a.Devices.Contains(pair[1])) ? a : null;
        }
    }

    internal sealed class Account(string userId, string password)
    {
        public string UserId { get; } = userId;
        public string Password { get; } = password;
        public double Balance { get; set; }
        public bool CanPublish { get; set; }
        public HashSet<string> Devices { get; } = [];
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
