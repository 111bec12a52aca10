/*
 * Builds a settings list from the config's SetList section and routes each click to one of several
 * actions: a configured web page, a support chat, download settings, cache clearing or an update
 * prompt. Each of these opens in a single in-page overlay. Member pages, the items named login or
 * vip, are watched through the title and navigation callbacks of their web page, and a page that
 * shows a sign-out triggers a local sign-out through AccountLifecycleService. Three flags
 * coordinate this: they stop the local sign-out from running twice and record that the account
 * changed. The flags are reset when a member page opens and when the overlay closes. Closing the
 * overlay also rebuilds the list and the main navigation, so the member page stays on screen after
 * the account changes.
 */
using Elvilin.App;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.WinUI.Controls;
using Elvilin.App.Config;
using Elvilin.Core;
using Elvilin.Core.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;

namespace Elvilin.App.Views;

public sealed partial class AboutPage : UserControl
{
    private readonly MacConfig _config;
    private readonly AppData _appData;
    /// <summary>
    /// Set only while ApplyLocalLogoutAsync awaits the sign-out, so a second title or navigation
    /// event arriving meanwhile is skipped.
    /// </summary>
    private bool _accountLogoutInProgress;
    /// <summary>
    /// True once a sign-out has been applied for the member page now open; reset when a member page
    /// opens and when the overlay closes.
    /// </summary>
    private bool _memberLogoutHandled;
    /// <summary>
    /// Records that the account changed while the overlay was open; CloseOverlay_Click reads it
    /// before clearing it.
    /// </summary>
    private bool _accountUiRefreshPending;

    public AboutPage()
    {
        InitializeComponent();
        _config = App.Services.GetRequiredService<MacConfig>();
        _appData = App.Services.GetRequiredService<AppData>();
        var version = "1.0.4";
        LoadItems(version);
        // Rebuilds the list on every Loaded event, so the login and vip filtering follows the
        // current account state.
        Loaded += (_, _) => LoadItems();
    }

    private void LoadItems(string? version = null)
    {
        // Both the constructor and the Loaded handler end up with the same version text, because
        // the null default is filled here.
        version ??= "1.0.4";
        var items = new List<AboutItem>();
        var addedContact = false;
        foreach (var line in _config.GetSectionLines("SetList"))
        {
            var values = ParseKv(line);
            var name = values.GetValueOrDefault("name", "");
            if (name.Length == 0) continue;
            // The login item is shown only while no account is configured, and the vip item only
            // while one is, so at most one of the two appears.
            if (string.Equals(name, "login", StringComparison.OrdinalIgnoreCase) && _appData.IsConfigured) continue;
            if (string.Equals(name, "vip", StringComparison.OrdinalIgnoreCase) && !_appData.IsConfigured) continue;
            // Text falls back to the name, and any "#version" inside it becomes "V " plus the
            // version, e.g. "V 1.0.4".
            var text = values.GetValueOrDefault("text", name).Replace("#version", "V " + version);
            // Only the first contact-like entry is kept, whether it matches by name or by text;
            // later ones are dropped.
            if (IsContactItem(name, text))
            {
                if (addedContact) continue;
                addedContact = true;
            }
            // The config's url value is stored as UrlName and is later used as a key for the URL
            // lookup.
            items.Add(new AboutItem(IconGlyph(values.GetValueOrDefault("icon", "")), text, name, values.GetValueOrDefault("type", ""), values.GetValueOrDefault("url", "")));
        }
        Items.ItemsSource = items;
    }

    private async void Items_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not AboutItem item) return;
        // The contact check comes first, so a contact item opens the chat even when its type is
        // Url.
        if (IsContactItem(item.Name, item.Text)) { ShowSupportChat(); return; }
        if (item.Type.Equals("Url", StringComparison.OrdinalIgnoreCase)) { await OpenConfiguredItemAsync(item); return; }
        switch (item.Name)
        {
            case "downset":
                var settings = new DownloadSettingsPanel();
                // A change made inside the download settings refreshes the list and navigation at
                // once, unlike member pages, which wait for the overlay to close.
                settings.AccountChanged += (_, _) => RefreshAccountUi();
                ShowOverlay("下载设置", settings);
                break;
            case "cache": await ClearCacheAsync(); break;
            case "update":
                // A configured UrlName turns the update item into a web page; otherwise the main
                // window shows its manual update prompt, and nothing happens if the main window is
                // some other type.
                if (!string.IsNullOrWhiteSpace(item.UrlName))
                    await OpenConfiguredItemAsync(item);
                else if (App.MainWindow is MainWindow main)
                    await main.ShowUpdatePromptAsync(manual: true);
                break;
        }
    }

    private async Task OpenConfiguredItemAsync(AboutItem item)
    {
        // Without a UrlName the key is the item name plus "Url", e.g. "vip" looks up "vipUrl". The
        // VIP-aware lookup is tried first and the plain [Url] entry only if it returns blank.
        var urlName = string.IsNullOrWhiteSpace(item.UrlName) ? item.Name + "Url" : item.UrlName;
        var url = _config.GetVipUrl(urlName, _appData, item.Name, "", "magcoin", item.Name, 0);
        if (string.IsNullOrWhiteSpace(url))
            url = _config.GetUrl(urlName);
        if (string.IsNullOrWhiteSpace(url))
        {
            await ShowInfoAsync(item.Text + " 页面未配置，请检查配置文件的 [Url]。");
            return;
        }
        if (IsMemberAccountItem(item.Name))
        {
            // Opening a member page starts with clean flags, so a sign-out handled on an earlier
            // visit does not block a new one.
            _memberLogoutHandled = false;
            _accountUiRefreshPending = false;
        }
        AppLog.Info("url", $"about item name={item.Name} text={item.Text} urlName={urlName} url={url}");
        ShowOverlay(item.Text, new WebTabPage(
            url,
            onTitleChanged: title => DispatcherQueue.TryEnqueue(async () =>
            {
                AppLog.Info("账号退出", "会员页标题变化：" + title);
                var handled = await ApplyMemberTitleAsync(title);
                // The title-based fallback runs only when MemberTitleSync did not handle the
                // title, and only on the vip page.
                if (!handled && string.Equals(item.Name, "vip", StringComparison.OrdinalIgnoreCase) && LooksLikeLoggedOutTitle(title))
                {
                    AppLog.Info("账号退出", "标题显示已回到登录页，执行本地退出：" + title);
                    await ApplyLocalLogoutAsync();
                    handled = true;
                }
                if (handled)
                {
                    DeferAccountUiRefreshUntilOverlayClosed(item.Name);
                }
            }),
            onNavigation: uri =>
            {
                // Navigation is inspected only on the vip page; the login page is left to the
                // title handler.
                if (!string.Equals(item.Name, "vip", StringComparison.OrdinalIgnoreCase)) return;
                var detected = LooksLikeLogoutNavigation(uri);
                AppLog.Info("账号退出", $"会员中心网页跳转：{uri}，是否识别为退出={detected}");
                if (!detected) return;
                DispatcherQueue.TryEnqueue(async () =>
                {
                    AppLog.Info("账号退出", "通过网页跳转识别到会员退出，准备清空账号：" + uri);
                    await ApplyLocalLogoutAsync();
                    DeferAccountUiRefreshUntilOverlayClosed(item.Name);
                });
            }));
    }

    private void ShowSupportChat()
    {
        try
        {
            var (targetUser, targetDisplayName) = GetSupportPeer();
            if (string.IsNullOrWhiteSpace(targetUser))
            {
                // A fixed fallback user is used when neither TalkList nor dingdangUrl names a
                // support peer.
                targetUser = "kefu03";
            }
            if (string.IsNullOrWhiteSpace(targetDisplayName))
            {
                targetDisplayName = targetUser;
            }
            ShowOverlay("联系客服", new ChatShellControl(
                App.Services.GetRequiredService<IChatClient>(),
                targetUser,
                targetDisplayName,
                "support"));
        }
        catch (Exception ex)
        {
            // The dialog is not awaited, so the failure message is shown without blocking the
            // click handler.
            _ = ShowInfoAsync("打开客服聊天失败：" + ex.Message);
        }
    }

    private (string TargetUser, string TargetDisplayName) GetSupportPeer()
    {
        var talkList = _config.Get("TalkSupport", "TalkList", "");
        if (!string.IsNullOrWhiteSpace(talkList))
        {
            // Only the first entry of the pipe-separated TalkList is used. For example, "u1,Desk
            // One|u2" gives the pair ("u1", "Desk One"), and an entry without a comma uses the
            // user as the display name.
            var first = talkList.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(first))
            {
                var values = first.Split(',', StringSplitOptions.TrimEntries);
                var target = values.Length > 0 ? values[0] : "";
                var display = values.Length > 1 ? values[1] : target;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    return (target, display);
                }
            }
        }

        // Second source: the destVip and destName query parameters of dingdangUrl, with destName
        // defaulting to destVip.
        if (Uri.TryCreate(_config.GetUrl("dingdangUrl", ""), UriKind.Absolute, out var uri))
        {
            var query = ParseQuery(uri.Query);
            var destVip = query.GetValueOrDefault("destVip", "");
            var destName = query.GetValueOrDefault("destName", destVip);
            if (!string.IsNullOrWhiteSpace(destVip))
            {
                return (destVip, destName);
            }
        }

        return ("", "");
    }

    private async Task OpenUpdateUrlAsync(string urlName)
    {
        var raw = _config.GetUrl(urlName);
        if (string.IsNullOrWhiteSpace(raw) && string.Equals(urlName, "appUrl", StringComparison.OrdinalIgnoreCase))
            raw = _config.GetUrl("downUrl");
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url))
        {
            await ShowInfoAsync("更新链接未配置，请检查 main.txt 的 [Url]。");
            return;
        }
        AppLog.Info("url", $"update urlName={urlName} url={url}");
        await Launcher.LaunchUriAsync(url);
    }

    private async Task ClearCacheAsync()
    {
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "清理缓存",
            Content = "将清理网页缓存和临时配置缓存。下载任务、账号、设置、种子文件和已下载内容都会保留。",
            PrimaryButtonText = "清理",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };

        // Closing or cancelling the confirmation returns without deleting anything.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Local files are cleared before WebView2 is touched, so they are removed even when
        // WebView2 later throws.
        var cleared = Elvilin.App.Composition.AppCacheCleaner.ClearLocalCacheFiles();
        var webCleared = false;
        try
        {
            await CacheCleanerWebView.EnsureCoreWebView2Async();
            await CacheCleanerWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            webCleared = true;
        }
        catch
        {
            // Local cache cleanup is still useful even if WebView2 is unavailable.
        }

        var message = webCleared
            ? "缓存已清理。"
            : "本地缓存已清理；网页缓存会在 WebView2 可用时继续清理。";
        // Adds the names returned by the cleaner, joined with "、", to the message.
        if (cleared.Count > 0)
            message += "\n已删除：" + string.Join("、", cleared);
        await ShowInfoAsync(message);
    }

    private void ShowOverlay(string title, UIElement content)
    {
        OverlayTitle.Text = title;
        // The overlay has a single host, so showing new content replaces whatever was open.
        OverlayHost.Content = content;
        Overlay.Visibility = Visibility.Visible;
    }

    private void CloseOverlay_Click(object sender, RoutedEventArgs e)
    {
        // Read before the flags are reset. It only decides whether the extra log line is written,
        // because RefreshAccountUi runs on every close.
        var shouldRefresh = _accountUiRefreshPending;
        OverlayHost.Content = null;
        Overlay.Visibility = Visibility.Collapsed;
        _memberLogoutHandled = false;
        _accountUiRefreshPending = false;
        if (shouldRefresh)
        {
            AppLog.Info("账号状态", "用户已手动返回会员设置列表，开始刷新列表和顶层导航");
        }
        RefreshAccountUi();
    }

    private void RefreshAccountUi()
    {
        AppLog.Info("账号退出", "刷新会员列表和主导航，当前vipName=" + _appData.VipName);
        LoadItems();
        if (App.MainWindow is MainWindow main)
        {
            main.ReloadNavigationTabs();
        }
    }

    private void DeferAccountUiRefreshUntilOverlayClosed(string itemName)
    {
        if (!IsMemberAccountItem(itemName))
        {
            return;
        }
        _accountUiRefreshPending = true;
        // After a sign-out, IsConfigured is false, so the handled flag makes later local sign-out
        // requests for this page no-ops; after a sign-in it stays false.
        _memberLogoutHandled = !_appData.IsConfigured;
        AppLog.Info(_appData.IsConfigured ? "账号登录" : "账号退出", "账号状态已更新，保留会员网页并等待用户手动返回，vipName=" + _appData.VipName);
    }

    private Task<bool> ApplyMemberTitleAsync(string title)
    {
        // MemberTitleSync decides from the title whether the account changed, and it receives a
        // sign-out delegate it can call.
        return Elvilin.App.Composition.MemberTitleSync.ApplyTitleAsync(title, _appData, _config, PrepareForAccountLogoutAsync);
    }

    private async Task ApplyLocalLogoutAsync()
    {
        // Skips the request while a sign-out is running or after one already succeeded for the
        // open page.
        if (_accountLogoutInProgress || _memberLogoutHandled)
        {
            AppLog.Info("账号退出", "本地退出清理已执行或正在执行，跳过重复请求");
            return;
        }
        try
        {
            _accountLogoutInProgress = true;
            var oldVip = _appData.VipName;
            AppLog.Info("账号退出", "开始清空本地账号，当前vipName=" + oldVip);
            await App.Services.GetRequiredService<Elvilin.App.Composition.AccountLifecycleService>().SignOutAsync();
            AppLog.Info("账号退出", "本地账号已清空并保存，原vipName=" + oldVip + "，当前vipName=" + _appData.VipName);
            // Both flags are set only after SignOutAsync succeeds.
            _memberLogoutHandled = true;
            _accountUiRefreshPending = true;
            AppLog.Info("账号退出", "保留退出成功页，等待用户手动返回会员设置列表");
        }
        catch (Exception ex)
        {
            AppLog.Error("账号退出", "清空并保存本地账号失败", ex);
            // Not rethrown: the callers are async dispatcher lambdas, where it would go unhandled.
            // The flags stay unset and the account stays signed in, so a later title or navigation
            // event can try again.
        }
        finally
        {
            // Cleared on success and failure alike, so a failed attempt does not block later
            // retries.
            _accountLogoutInProgress = false;
        }
    }

    private static Task PrepareForAccountLogoutAsync()
    {
        return App.Services.GetRequiredService<Elvilin.App.Composition.AccountLifecycleService>().SignOutAsync();
    }

    private bool LooksLikeLogoutNavigation(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return false;
        // '+' becomes %20 before unescaping, so encoded spaces and plus signs both read as spaces
        // in the keyword check.
        var normalized = Uri.UnescapeDataString(uri.Replace("+", "%20"));
        if (normalized.Contains("logout", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("loginout", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("signout", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("退出成功", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("会员退出成功", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("已退出", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The second test compares host and path with the configured loginUrl, ignoring the query,
        // so the login page with extra parameters still matches; the plain substring test applies
        // only when either URI fails to parse.
        var loginUrl = _config.GetUrl("loginUrl");
        if (Uri.TryCreate(uri, UriKind.Absolute, out var navUri) &&
            Uri.TryCreate(loginUrl, UriKind.Absolute, out var loginUri))
        {
            return navUri.Host.Equals(loginUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   navUri.AbsolutePath.Equals(loginUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
        return uri.Contains("vip-login", StringComparison.OrdinalIgnoreCase) ||
               uri.Contains("login.php", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeLoggedOutTitle(string? title)
    {
        // Matches page titles containing login-page phrases; a blank or null title is never
        // treated as logged out.
        return !string.IsNullOrWhiteSpace(title) &&
               (title.Contains("会员登录", StringComparison.OrdinalIgnoreCase) ||
                title.Contains("用户登录", StringComparison.OrdinalIgnoreCase) ||
                title.Contains("登录会员", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsMemberAccountItem(string? itemName)
    {
        return string.Equals(itemName, "login", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(itemName, "vip", StringComparison.OrdinalIgnoreCase);
    }

    private async Task ShowInfoAsync(string message)
    {
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "提示", Content = message, CloseButtonText = "好", DefaultButton = ContentDialogButton.Close };
        await dialog.ShowAsync();
    }

    private static Dictionary<string, string> ParseKv(string line)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splits each part at its first colon, so values may contain colons. Parts without a colon
        // or with an empty key are ignored, and a repeated key keeps its last value. For example,
        // "name:vip|url:vipUrl" gives name=vip and url=vipUrl.
        foreach (var part in line.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf(':');
            if (index > 0) values[part[..index].Trim()] = part[(index + 1)..].Trim();
        }
        return values;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A part without '=' maps to an empty value. Keys and values are unescaped, but only
        // values turn '+' into a space, and a repeated key keeps its last value.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            var key = index >= 0 ? part[..index] : part;
            var value = index >= 0 ? part[(index + 1)..] : "";
            if (key.Length > 0) values[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace("+", "%20"));
        }
        return values;
    }

    private static bool IsContactItem(string name, string text)
    {
        return string.Equals(name, "support", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "contact", StringComparison.OrdinalIgnoreCase) ||
            text.Trim().StartsWith("联系客服", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps config icon names to glyph characters; any unmatched name, including an empty one, gets
    /// the last default glyph.
    /// </summary>
    private static string IconGlyph(string sf) => sf switch
    {
        "bag" => "\uE7BF",
        "list.clipboard" or "list.bullet.rectangle.portrait" => "\uE16F",
        "gearshape" or "gear" => "\uE713",
        "person" => "\uE77B",
        "arrow.down.square" => "\uE896",
        "externaldrive.badge.timemachine" => "\uE898",
        "message" => "\uE8BD",
        _ => "\uE82D"
    };

    /// <summary>
    /// One list row: the glyph, the display text, the config name, the item type and the URL key
    /// name.
    /// </summary>
    public sealed record AboutItem(string Glyph, string Text, string Name, string Type, string UrlName);
}
