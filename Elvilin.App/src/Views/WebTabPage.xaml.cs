using Elvilin.App.Bridge;
using Elvilin.App.Composition;
using Elvilin.App.Config;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using Elvilin.Core.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;

namespace Elvilin.App.Views;

/// <summary>内嵌一个网页的 UserControl（WebView2）。
/// 监听几类桥接消息：下载类 → AddDownload（处理 magnet 与 .torrent URL 两种）；浏览器窗口
/// → 导航本窗口；钱包事件 → 经外部回调上抛；购买资源 → 本控件内完成；复制 → 写入剪贴板。</summary>
public sealed partial class WebTabPage : UserControl
{
    private const string VirtualHost = "elvilin.local";

    private readonly string _urlValue;                 // 加载 URL，或以 "local:" 开头的资源名
    private readonly bool _blankOpensExternally;       // true=target=_blank 交给系统浏览器
    private readonly Action<string>? _onWalletMessage; // 钱包类事件转发
    private readonly Action<string>? _onTitleChanged;  // 标签页标题变化
    private readonly Action<string>? _onNavigation;    // 新页面地址变化
    private readonly bool _preserveStateOnReattach;    // 重新挂载时不重新加载，保留页面状态
    /// <summary>
    /// Set right after Source is assigned, not when the page finishes loading, and never cleared,
    /// so a reattach after one successful start always keeps the current page.
    /// </summary>
    private bool _initialLoadCompleted;                // 仅 preserveState 时使用
    /// <summary>
    /// Covers the awaits inside OnLoaded, so a second Loaded that fires while the first load is
    /// still running does not start another load.
    /// </summary>
    private bool _loadInProgress;
    /// <summary>
    /// Shared by AddDownload and PurchasePublishedResource: while either confirmation dialog is
    /// open, new download or purchase requests are dropped, not queued.
    /// </summary>
    private bool _confirmPending;

    public WebTabPage(
        string urlValue,
        bool blankOpensExternally = false,
        Action<string>? onWalletMessage = null,
        Action<string>? onTitleChanged = null,
        Action<string>? onNavigation = null,
        bool preserveStateOnReattach = false)
    {
        InitializeComponent();
        // A null URL becomes empty, so OnLoaded shows the "not configured" error instead of
        // throwing.
        _urlValue = urlValue ?? "";
        _blankOpensExternally = blankOpensExternally;
        _onWalletMessage = onWalletMessage;
        _onTitleChanged = onTitleChanged;
        _onNavigation = onNavigation;
        _preserveStateOnReattach = preserveStateOnReattach;
        // Loaded fires each time the control enters the visual tree, so loading runs on every
        // attach unless the preserve-state check in OnLoaded stops it.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With preserve-state on, a reattach during or after the first load returns at once;
        // without it, the page loads again.
        if (_preserveStateOnReattach && (_initialLoadCompleted || _loadInProgress))
        {
            AppLog.Info("web", "reattach preserved url=" + _urlValue);
            return; // 已在加载或已完成：仅重新挂载同一 WebView2，保留登录态/cookies
        }
        _loadInProgress = true;
        try
        {
            if (string.IsNullOrWhiteSpace(_urlValue)) { ShowError("页面未配置"); return; }
            // CoreWebView2 is null until this completes, so every use of Web.CoreWebView2 below
            // depends on this await.
            await Web.EnsureCoreWebView2Async();
            AppLog.Info("web", "load start urlValue=" + _urlValue);

            // 注入 JS 桥：用 WebView2 自带的 chrome.webview.postMessage 承载，避开"未知自定义 scheme 被下载
            // 拦截"的问题。三种调用形式都接到同一通道（window.melmeno.notify / webkit / chrome.webview）；
            // postMessage 上传的是字符串，C# 侧按 JSON 解析。
            await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MelmenoBridge.ShimScript);

            // A reattach without preserved state loads again: the handlers are taken off first, so
            // each is attached once.
            Web.CoreWebView2.WebMessageReceived -= OnWebMessage;
            Web.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            Web.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
            Web.CoreWebView2.DownloadStarting -= OnDownloadStarting;
            Web.CoreWebView2.LaunchingExternalUriScheme -= OnLaunchingExternalUriScheme;
            Web.CoreWebView2.DocumentTitleChanged -= OnDocumentTitleChanged;
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.CoreWebView2.NavigationStarting += OnNavigationStarting;
            Web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            Web.CoreWebView2.DownloadStarting += OnDownloadStarting;
            Web.CoreWebView2.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
            Web.CoreWebView2.DocumentTitleChanged += OnDocumentTitleChanged;

            // "local:模块名" → WebAssets/loc_zh|loc_en/模块名.html，经虚拟主机映射加载。
            if (_urlValue.StartsWith("local:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "local: wallet " gives the name "wallet" and the file
                // <folder>/wallet.html.
                var name = _urlValue["local:".Length..].Trim();
                var folder = ResolveWebAssetsFolder();
                // The file is checked before the mapping is set, so a missing page shows a
                // readable error instead of a blank view.
                if (!File.Exists(Path.Combine(folder, name + ".html")))
                { ShowError($"本地页面缺失：{name}.html"); return; }
                Web.CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost, folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                var localUri = $"https://{VirtualHost}/{name}.html";
                AppLog.Info("web", $"load local resource={name} uri={localUri}");
                Web.Source = new Uri(localUri);
            }
            else
            {
                AppLog.Info("web", "load remote uri=" + _urlValue);
                Web.Source = new Uri(_urlValue);
            }
            // Reached only when no exception was thrown; after a failure the flag stays false, so
            // a later attach tries again.
            _initialLoadCompleted = true;
        }
        catch (Exception ex) { ShowError("加载失败：" + ex.Message); }
        finally
        {
            // Runs on the early returns and on errors as well, so a failed load never blocks later
            // attaches.
            _loadInProgress = false;
        }
    }

    // ───── 桥接消息路由 ─────

    private void OnDocumentTitleChanged(CoreWebView2 sender, object? args)
    {
        // Empty or whitespace titles are skipped, so the tab keeps its last real title while a
        // page is loading.
        var title = sender.DocumentTitle;
        if (string.IsNullOrWhiteSpace(title)) return;
        _onTitleChanged?.Invoke(title);
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string json;
        // TryGetWebMessageAsString throws when the page posted a non-string value; the JSON form
        // of the message is then routed instead.
        try { json = args.TryGetWebMessageAsString(); }
        catch { json = args.WebMessageAsJson; }
        AppLog.Info("web", "bridge message " + TrimForLog(json));
        RouteBridgeMessage(json);
    }

    private void RouteBridgeMessage(string json)
    {
        // Each kind of bridge message maps to a method of this control; a wallet event refreshes
        // the balance before it is passed to the outer callback.
        MelmenoBridge.Route(json, new MelmenoBridge.Handlers
        {
            OnDownload = url => AddDownload(url),
            OnNavigate = url =>
            {
                AppLog.Info("web", "bridge navigate url=" + url);
                // Navigation errors, such as a malformed URL, are swallowed so a bad bridge
                // message cannot crash the page.
                try { Web.CoreWebView2.Navigate(url); } catch { }
            },
            OnWallet = e => { RefreshBalance(); _onWalletMessage?.Invoke(e); },
            OnPurchaseResource = PurchasePublishedResource,
            OnCopy = CopyToClipboard,
        });
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true; // 本窗口不新开外部窗口；所有新窗口都被接管
        var uri = args.Uri ?? "";
        AppLog.Info("web", "new window requested uri=" + uri + " initial=" + _urlValue);
        // Same order of checks as OnNavigationStarting and OnLaunchingExternalUriScheme: app
        // links, then published torrents, then plain downloads.
        if (TryHandleCustomAppUri(uri)) return;
        if (TryHandlePublishedResourceTorrentUri(uri)) return;
        if (IsDownloadUri(uri)) { AddDownload(uri); return; }
        // Only when neither a handler nor a download took the URI does the choice between the
        // system browser and in-place navigation apply; an empty URI is dropped.
        if (_blankOpensExternally && uri.Length > 0)
        {
            AppLog.Info("web", "open external uri=" + uri);
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri(uri));
        }
        else if (uri.Length > 0)
        {
            AppLog.Info("web", "navigate from new window uri=" + uri);
            // 其余新窗口在本 WebView2 内导航
            try { Web.CoreWebView2.Navigate(uri); } catch { }
        }
    }

    private void OnLaunchingExternalUriScheme(CoreWebView2 sender, CoreWebView2LaunchingExternalUriSchemeEventArgs args)
    {
        var uri = args.Uri ?? "";
        // Cancel stops WebView2 from handing the URI to the operating system once this control has
        // handled it; unmatched schemes go ahead as normal.
        if (TryHandleCustomAppUri(uri)) { args.Cancel = true; return; }
        if (TryHandlePublishedResourceTorrentUri(uri)) { args.Cancel = true; return; }
        if (IsDownloadUri(uri)) { args.Cancel = true; AddDownload(uri); }
    }

    /// <summary>.torrent 下载拦截：种子 URL 不走常规文件下载，统一取消并转为「下载任务」
    /// （发布资源的种子 URL 走 PurchasePublishedResource）。</summary>
    private void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs args)
    {
        // A download counts as a torrent if its URL looks like one or if WebView2 chose a result
        // file ending in .torrent.
        var uri = args.DownloadOperation?.Uri ?? "";
        var resultPath = args.ResultFilePath ?? "";
        if (!IsTorrentDownloadUri(uri)
            && !resultPath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
            return;

        AppLog.Info("web", "intercept torrent download uri=" + uri);
        // Cancel drops the file download and Handled suppresses the download UI; both are set
        // before routing, so the file is never saved even if routing fails.
        args.Cancel = true;
        args.Handled = true;
        if (TryHandlePublishedResourceTorrentUri(uri)) return;
        // torrentFile is passed because the URL alone may not end in .torrent when only the result
        // path matched.
        AddDownload(uri, torrentFile: true);
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        var uri = args.Uri ?? "";
        AppLog.Info("web", $"navigation starting uri={uri} userInitiated={args.IsUserInitiated} initial={_urlValue}");
        // The navigation callback runs before the interception checks, so the caller also hears
        // about URIs that are cancelled below.
        if (!string.IsNullOrWhiteSpace(uri)) _onNavigation?.Invoke(uri);
        if (TryHandleCustomAppUri(uri)) { args.Cancel = true; return; }
        if (TryHandlePublishedResourceTorrentUri(uri)) { args.Cancel = true; return; }
        if (IsDownloadUri(uri)) { args.Cancel = true; AddDownload(uri); }
    }

    /// <summary>处理网页发起的购买链接：melmeno://purchase-resource?resourceId=...&title=...&magnet=...。
    /// 由客户端直接完成购买并发起下载。</summary>
    private void HandlePurchaseResourceUri(Uri uri)
    {
        // Keys are matched case-insensitively by ParseQuery; underscore spellings such as
        // resource_id and torrent_url are also accepted.
        var q = ParseQuery(uri.Query);
        // The query is rewritten as the same JSON a bridge message would carry, so link-based and
        // bridge-based purchases share one code path.
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["action"] = "purchaseResource",
            ["resourceId"] = q.GetValueOrDefault("resourceId") ?? q.GetValueOrDefault("resourceID") ?? q.GetValueOrDefault("resource_id"),
            ["infoHash"] = q.GetValueOrDefault("infoHash") ?? q.GetValueOrDefault("info_hash"),
            ["title"] = q.GetValueOrDefault("title"),
            ["magnet"] = q.GetValueOrDefault("magnet"),
            ["torrentUrl"] = q.GetValueOrDefault("torrentUrl") ?? q.GetValueOrDefault("torrent_url"),
        });
        PurchasePublishedResource(json);
    }
    private bool TryHandleCustomAppUri(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var appUri)) return false;
        // Returning false for any other scheme lets the caller try the next check.
        if (appUri.Scheme.ToLowerInvariant() != "melmeno") return false;
        if (appUri.Host.Equals("purchase-resource", StringComparison.OrdinalIgnoreCase))
        {
            HandlePurchaseResourceUri(appUri);
            return true;
        }
        // A download link that carries a resource id is treated as a purchase; otherwise its
        // magnet (or url) is queued with the title as display name.
        if (appUri.Host.Equals("download", StringComparison.OrdinalIgnoreCase))
        {
            var q = ParseQuery(appUri.Query);
            if (q.ContainsKey("resourceId") || q.ContainsKey("resourceID") || q.ContainsKey("resource_id"))
            {
                HandlePurchaseResourceUri(appUri);
                return true;
            }
            var magnet = q.GetValueOrDefault("magnet") ?? q.GetValueOrDefault("url");
            if (!string.IsNullOrWhiteSpace(magnet))
                AddDownload(WithMagnetDisplayName(magnet,
                    q.GetValueOrDefault("title") ?? q.GetValueOrDefault("name") ?? q.GetValueOrDefault("fileName") ?? q.GetValueOrDefault("filename")));
            return true;
        }
        if (appUri.Host.Equals("wallet", StringComparison.OrdinalIgnoreCase))
        {
            var q = ParseQuery(appUri.Query);
            var payload = q.GetValueOrDefault("event");
            // The "event" query value is routed as a bridge JSON message; with no event, the link
            // only refreshes the balance.
            if (!string.IsNullOrEmpty(payload)) RouteBridgeMessage(payload);
            else RefreshBalance();
            return true;
        }

        // Unknown melmeno hosts return false, so the navigation or launch is not cancelled.
        return false;
    }

    /// <summary>发布资源的 .torrent 地址：http/https 的 …/resources/{id}/torrent 或 …/api/publish/resource/{id}/torrent
    /// （可带查询串）。识别后转为购买流程；不返回 true 时交给网页自行处理。</summary>
    private bool TryHandlePublishedResourceTorrentUri(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var appUri)) return false;
        if (appUri.Scheme is not ("http" or "https")) return false;
        // Only URLs whose path starts with one of the two torrent routes give a resource id;
        // anything else falls through to the generic download check.
        if (!TryPublishedResourceIdFromTorrentPath(appUri, out var resourceId)) return false;
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["action"] = "purchaseResource",
            ["resourceId"] = resourceId,
            ["torrentUrl"] = appUri.AbsoluteUri,
        });
        AppLog.Info("publish", $"published torrent url intercepted id={resourceId} url={appUri.AbsoluteUri}");
        PurchasePublishedResource(json);
        return true;
    }

    private static bool TryPublishedResourceIdFromTorrentPath(Uri uri, out long resourceId)
    {
        resourceId = 0;
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the listed segments are checked, so extra trailing segments such as
        // /resources/42/torrent/more still match.
        if (segs.Length >= 3
            && segs[0].Equals("resources", StringComparison.OrdinalIgnoreCase)
            && segs[2].Equals("torrent", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(segs[1], out resourceId))
            return true;
        // Example: /api/publish/resource/7/torrent gives the segments api, publish, resource, 7,
        // torrent and the id 7.
        if (segs.Length >= 5
            && segs[0].Equals("api", StringComparison.OrdinalIgnoreCase)
            && segs[1].Equals("publish", StringComparison.OrdinalIgnoreCase)
            && segs[2].Equals("resource", StringComparison.OrdinalIgnoreCase)
            && segs[4].Equals("torrent", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(segs[3], out resourceId))
            return true;
        return false;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Example: "?title=a+b%26c&x" gives title = "a b&c" and x = "". A later duplicate key
        // overwrites an earlier one.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            // "+" becomes a space before unescaping, so a literal plus must arrive as %2B.
            var k = Uri.UnescapeDataString(kv[0].Replace("+", " "));
            var v = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : "";
            dict[k] = v;
        }
        return dict;
    }

    // ───── 下载 ─────

    /// <summary>torrentFile: the web view already knows the URL serves a .torrent (its result file).</summary>
    private async void AddDownload(string magnetOrUrl, bool torrentFile = false)
    {
        // Drops the request if any confirmation dialog from this control is already open.
        if (_confirmPending) return;

        bool isMagnet = magnetOrUrl.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase);
        bool isTorrent = torrentFile || IsTorrentDownloadUri(magnetOrUrl);
        // Anything that is neither a magnet nor a torrent URL returns silently, before the flag is
        // set.
        if (!isMagnet && !isTorrent) return;
        _confirmPending = true;
        try
        {
            var name = isMagnet
                ? TaskDisplayName.Clean(MagnetDisplayName(magnetOrUrl))
                : TaskDisplayName.Clean(Path.GetFileNameWithoutExtension(magnetOrUrl));
            var confirm = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "确认下载",
                Content = $"是否将“{name}”加入下载列表？",
                PrimaryButtonText = "添加",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
            }.ShowAsync();
            // Cancelling the dialog ends here; the finally block still clears the flag.
            if (confirm != ContentDialogResult.Primary) return;

            var dm = App.Services.GetRequiredService<DownloadManager>();
            // InitializeAsync is awaited before each queue call here and in the purchase path.
            await dm.InitializeAsync();
            var result = isMagnet
                ? await dm.QueueMagnetWithResultAsync(magnetOrUrl, AppPaths.DefaultDownloadDir())
                : await dm.QueueTorrentFileWithResultAsync(magnetOrUrl, AppPaths.DefaultDownloadDir());
            // A duplicate task is reported to the user; a new task is added with no message.
            if (result.AlreadyExists)
                await ShowInfoAsync($"任务已存在：{result.TaskRecord.DisplayName}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("download", "web add download failed: " + ex.Message);
            await ShowInfoAsync("添加失败：" + ex.Message);
        }
        finally
        {
            _confirmPending = false;
        }
    }

    // ───── 发布资源购买 + 种子下载 ─────

    private async void PurchasePublishedResource(string json)
    {
        var request = TryParsePurchaseRequest(json);
        if (request.ResourceId is null)
        {
            // The id is checked before the busy flag, so an invalid request shows this message
            // even while another dialog is open.
            await ShowInfoAsync("资源编号无效，不能购买。");
            return;
        }

        if (_confirmPending) return;
        _confirmPending = true;
        ContentDialogResult confirm;
        try
        {
            var name = string.IsNullOrWhiteSpace(request.Title)
                ? $"资源 {request.ResourceId}"
                : TaskDisplayName.Clean(request.Title);
            // DefaultButton is Close, so pressing Enter cancels the purchase instead of spending
            // balance.
            confirm = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "确认购买",
                Content = $"是否购买“{name}”？购买将从余额中扣除磁力币。",
                PrimaryButtonText = "购买",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            }.ShowAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("publish", "purchase confirm failed: " + ex.Message);
            return;
        }
        finally
        {
            // The flag is released as soon as the dialog closes, before the purchase runs, so a
            // later torrent fallback through AddDownload can open its own confirmation.
            _confirmPending = false;
        }
        // Reached only when the dialog returned; a failure to show it already returned inside the
        // catch.
        if (confirm != ContentDialogResult.Primary) return;

        await PurchasePublishedResourceAsync(request, allowRechargeRetry: true);
    }

    /// <summary>购买资源并下载种子；余额不足时弹出充值页，充值成功后重试一次购买。
    /// 取不到种子文件时回退到磁力链下载。</summary>
    private async Task PurchasePublishedResourceAsync(PurchaseRequest request, bool allowRechargeRetry)
    {
        // Checked again here because this method is also entered by the recharge retry.
        if (request.ResourceId is not { } resourceId)
        {
            await ShowInfoAsync("资源编号无效，不能购买。");
            return;
        }

        try
        {
            var client = App.Services.GetRequiredService<MagServiceClient>();
            AppLog.Info("publish", $"purchase resource id={resourceId} title={request.Title ?? ""}");
            var purchaseResult = await client.PurchasePublishedResourceAsync(resourceId);
            // The balance is refreshed after every attempt, whether it succeeded or failed.
            RefreshBalance();
            if (!purchaseResult.IsSuccess)
            {
                AppLog.Warn("publish", $"purchase failed id={resourceId} status={purchaseResult.Error?.StatusCode} msg={purchaseResult.Error?.Message}");
                // allowRechargeRetry is false on the retry, so the recharge dialog appears at most
                // once per purchase.
                if (allowRechargeRetry && IsInsufficientBalance(purchaseResult.Error))
                {
                    if (await ShowRechargeForPurchaseAsync())
                    {
                        RefreshBalance();
                        // The retry runs only when the recharge dialog reported success; closing
                        // it without success just returns.
                        await PurchasePublishedResourceAsync(request, allowRechargeRetry: false);
                    }
                    return;
                }
                await ShowInfoAsync("购买失败：" + (purchaseResult.Error?.Message ?? "未知错误"));
                return;
            }

            var purchase = purchaseResult.Value;
            var torrentResult = await client.FetchPublishedResourceTorrentAsync(resourceId);
            // A success with an empty byte array is treated like a failed fetch and goes to the
            // magnet fallback.
            if (torrentResult.IsSuccess && torrentResult.Value is { Length: > 0 } torrentBytes)
            {
                AppLog.Info("publish", $"torrent fetched id={resourceId} bytes={torrentBytes.Length}");
                var dm = App.Services.GetRequiredService<DownloadManager>();
                await dm.InitializeAsync();
                var result = await dm.QueueTorrentBytesWithResultAsync(
                    torrentBytes,
                    request.Title ?? request.InfoHash ?? purchase?.InfoHash ?? $"resource-{resourceId}",
                    AppPaths.DefaultDownloadDir());
                await ShowInfoAsync(result.AlreadyExists ? $"购买成功，任务已存在：{result.TaskRecord.DisplayName}" : "购买成功，已通过服务器种子文件加入下载列表。");
                return;
            }

            AppLog.Warn("publish", $"torrent fetch failed id={resourceId} status={torrentResult.Error?.StatusCode} msg={torrentResult.Error?.Message}");
            // 402 ends the flow with no magnet fallback.
            if (torrentResult.Error?.StatusCode == 402)
            {
                await ShowInfoAsync("种子文件需要购买后才能下载，或当前余额不足。");
                return;
            }
            // A magnet from the request is preferred; otherwise one is built from the info hash,
            // using the purchase's hash when the request has none.
            var magnet = PublishedResourceDownloadMagnet(request.Magnet, request.InfoHash ?? purchase?.InfoHash, request.Title);
            if (string.IsNullOrWhiteSpace(magnet))
            {
                await ShowInfoAsync("购买成功，但没有取得可下载的磁力链。");
                return;
            }
            // Only 404 gets this notice; other fetch errors fall back to the magnet silently.
            if (torrentResult.Error?.StatusCode == 404)
                await ShowInfoAsync("种子文件暂不可用，将回退到磁力链下载。");

            // Goes through AddDownload, so the user confirms the magnet download separately after
            // buying.
            AddDownload(magnet);
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("购买失败：" + ex.Message);
        }
    }

    /// <summary>余额不足时弹出充值页：把配置的 rechargeUrl 加载进对话框里的 WebTabPage，
    /// 监听钱包消息—— recharge_success / purchase_success 视为已充值（返回 true，调用方据此重试购买），
    /// recharge_submitted / close 关闭对话框。</summary>
    private async Task<bool> ShowRechargeForPurchaseAsync()
    {
        var cfg = App.Services.GetRequiredService<MacConfig>();
        var data = App.Services.GetRequiredService<AppData>();
        // An empty result stops here with a message, before any dialog is built.
        var url = cfg.GetVipUrl("rechargeUrl", data, "recharge", "", "magcoin", "purchase");
        if (string.IsNullOrWhiteSpace(url))
        {
            await ShowInfoAsync("请先在 main.txt 的 [Url] 中配置 rechargeUrl。");
            return false;
        }

        var completed = false;
        // Declared before the page so the wallet callback can close the dialog it will live in.
        ContentDialog? dialog = null;
        var web = new WebTabPage(url, blankOpensExternally: false, onWalletMessage: json =>
        {
            var type = WalletEventType(json);
            // Only recharge_success and purchase_success count as paid; recharge_submitted and
            // close just close the dialog and leave completed false.
            if (type is "recharge_success" or "purchase_success") completed = true;
            if (type is "recharge_success" or "purchase_success" or "recharge_submitted" or "close")
                DispatcherQueue.TryEnqueue(() => dialog?.Hide());
        });
        dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "充值磁力币",
            Content = web,
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Close,
            MinWidth = 520,
        };
        await dialog.ShowAsync();
        // Read after ShowAsync returns, so it reflects any wallet events received while the dialog
        // was open.
        return completed;
    }

    private static bool IsInsufficientBalance(MagApiError? error)
    {
        if (error is null) return false;
        // 402, or a message naming insufficient balance or the coin currency, counts as a balance
        // failure that offers recharge.
        if (error.StatusCode == 402) return true;
        var msg = error.Message ?? "";
        return msg.Contains("insufficient", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("balance", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("余额", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("磁力币", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All fields are nullable; a null ResourceId is what the purchase methods reject.
    /// </summary>
    private sealed record PurchaseRequest(long? ResourceId, string? Magnet, string? InfoHash, string? Title, string? TorrentUrl);

    private static PurchaseRequest TryParsePurchaseRequest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var obj = doc.RootElement;
            // The same three id spellings as the query path; a string id such as "42" and a number
            // 42 both parse.
            var resourceId = Long(obj, "resourceId") ?? Long(obj, "resourceID") ?? Long(obj, "resource_id");
            return new PurchaseRequest(resourceId, Str(obj, "magnet"), Str(obj, "infoHash") ?? Str(obj, "info_hash"), Str(obj, "title"), Str(obj, "torrentUrl") ?? Str(obj, "torrent_url"));
        }
        catch
        {
            // Invalid JSON gives an all-null request, which the caller reports as an invalid
            // resource id.
            return new PurchaseRequest(null, null, null, null, null);
        }
    }

    private static string? PublishedResourceDownloadMagnet(string? magnet, string? infoHash, string? title)
    {
        // A given magnet wins over the info hash; it is only extended with a dn when it has none.
        if (!string.IsNullOrWhiteSpace(magnet) && magnet.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            return WithMagnetDisplayName(magnet, title);
        if (string.IsNullOrWhiteSpace(infoHash)) return null;
        // Example: info hash H and title "My File" give magnet:?xt=urn:btih:H&dn=My%20File.
        var built = "magnet:?xt=urn:btih:" + infoHash;
        if (!string.IsNullOrWhiteSpace(title))
            built += "&dn=" + Uri.EscapeDataString(title);
        return built;
    }

    /// <summary>网页以“title”传文件名；若磁力链无 dn 时补上，使任务显示名是文件名而非 btih。</summary>
    private static string WithMagnetDisplayName(string download, string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return download;
        if (!download.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)) return download;
        if (MagnetHasDisplayName(download)) return download;

        var name = title.Trim();
        if (name.Length == 0) return download;

        // Example: "magnet:?xt=urn:btih:H" adds "&dn=..."; a link ending in "?" or "&" adds
        // "dn=..." with no extra separator; a link with no "?" gets "?dn=...".
        var sep = download.Contains('?')
            ? (download.EndsWith("?") || download.EndsWith("&") ? "" : "&")
            : "?";
        return download + sep + "dn=" + Uri.EscapeDataString(name);
    }

    private static bool MagnetHasDisplayName(string magnet)
    {
        var qIndex = magnet.IndexOf('?');
        // No "?" or a trailing "?" means there are no parameters, so no display name.
        if (qIndex < 0 || qIndex == magnet.Length - 1) return false;
        foreach (var part in magnet[(qIndex + 1)..].Split('&'))
        {
            var eq = part.IndexOf('=');
            var key = eq >= 0 ? part[..eq] : part;
            // "dn=" with an empty value counts as absent, so WithMagnetDisplayName fills it; a
            // bare "dn" key counts as present.
            if (key.Equals("dn", StringComparison.OrdinalIgnoreCase) && (eq < 0 || part.Length > eq + 1))
                return true;
        }
        return false;
    }

    private static bool IsDownloadUri(string uri) =>
        uri.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) || IsTorrentDownloadUri(uri);

    /// <summary>该 URL 指向种子文件（.torrent 结尾，或发布资源种子接口 …/torrent[?…]）。</summary>
    private static bool IsTorrentDownloadUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return false;
        // Checked on the whole string, so a .torrent URL followed by a query string only matches
        // through the path rule below.
        if (uri.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase)) return true;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        var path = u.AbsolutePath.TrimEnd('/');
        return path.EndsWith("/torrent", StringComparison.OrdinalIgnoreCase)
            && (path.Contains("/resources/", StringComparison.OrdinalIgnoreCase)
                || path.Contains("/api/publish/resource/", StringComparison.OrdinalIgnoreCase));
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static long? Long(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var v)) return v;
        // Non-integer numbers such as 12.5 fail TryGetInt64 and give null.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n)) return n;
        return null;
    }

    private static string WalletEventType(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Invalid JSON, a missing type, or a non-string type all give an empty string, which
            // matches no wallet event.
            return doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                ? type.GetString() ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    private static string TrimForLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Line breaks are flattened so each bridge message stays on one log line; longer text is
        // cut to 600 characters.
        value = value.Replace("\r", " ").Replace("\n", " ");
        return value.Length <= 600 ? value : value[..600] + "...";
    }

    private async Task ShowInfoAsync(string message)
    {
        try
        {
            _ = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "提示",
                Content = message,
                CloseButtonText = "好",
                DefaultButton = ContentDialogButton.Close,
            }.ShowAsync();
        }
        catch (Exception ex)
        {
            // Only one dialog can be open at a time; the callers are async void, so the message
            // is then only logged.
            AppLog.Warn("web", $"info dialog not shown ({ex.Message}): {message}");
        }
    }

    private static string MagnetDisplayName(string magnet)
    {
        var qIndex = magnet.IndexOf('?');
        if (qIndex >= 0)
        {
            foreach (var part in magnet[(qIndex + 1)..].Split('&'))
                if (part.StartsWith("dn=", StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(part[3..]).Replace('+', ' ');
        }
        var btihIndex = magnet.IndexOf("btih:", StringComparison.OrdinalIgnoreCase);
        if (btihIndex >= 0)
        {
            var rest = magnet[(btihIndex + 5)..];
            var end = rest.IndexOf('&');
            if (end >= 0) rest = rest[..end];
            // With no dn, the first 12 characters of the btih value are shown, followed by an
            // ellipsis when longer.
            return rest.Length <= 12 ? rest : rest[..12] + "…";
        }
        return "该资源";
    }

    private async void RefreshBalance()
    {
        // Fire-and-forget: balance errors are swallowed so a refresh never interrupts a download
        // or purchase.
        try { await App.Services.GetRequiredService<DownloadManager>().RefreshBalanceAsync(); }
        catch { }
    }

    private static void CopyToClipboard(string text)
    {
        try
        {
            // A null text is copied as an empty string; clipboard failures are ignored.
            var package = new DataPackage();
            package.SetText(text ?? "");
            Clipboard.SetContent(package);
        }
        catch { }
    }

    /// <summary>本地页面文件夹：WebAssets/loc_zh 或 WebAssets/loc_en，按当前界面语言选择（虚拟主机映射，WebView2 用）。</summary>
    private static string ResolveWebAssetsFolder()
    {
        // Any Chinese UI culture, whatever its region, uses loc_zh; every other language uses
        // loc_en.
        var localeFolder = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("zh", StringComparison.OrdinalIgnoreCase) ? "loc_zh" : "loc_en";
        return Path.Combine(AppContext.BaseDirectory, "WebAssets", localeFolder);
    }

    private void ShowError(string msg)
    {
        // The WebView is hidden so the error text takes its place; nothing here shows the WebView
        // again.
        Web.Visibility = Visibility.Collapsed;
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }
}
