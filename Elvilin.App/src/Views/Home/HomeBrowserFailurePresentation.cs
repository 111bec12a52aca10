/*
 * Turns three kinds of browser failure into a display title, a message and a retry flag: a proxy
 * failure kind, a web error status string and an HTTP status code. Each method stands alone and
 * holds no state, so the caller picks the one that matches where the failure came from. Values
 * that no case matches fall through to a generic entry that still allows retry.
 */
using Elvilin.Core.BrowserProxy;

namespace Elvilin.App.Views.Home;

/// <summary>
/// CanRetry tells the view whether to offer a retry action next to the title and message.
/// </summary>
public sealed record HomeBrowserFailurePresentation(string Title, string Message, bool CanRetry);

public static class HomeBrowserFailurePresenter
{
    /// <summary>
    /// The result depends only on kind. Retry is turned off for Unauthenticated,
    /// ServerNotSupported, ProxyComponentMissing and ProxyComponentOutdated, because those need the
    /// user to log in again, reinstall or update, or need a server change. Any kind not listed here
    /// gets the generic proxy entry.
    /// </summary>
    public static HomeBrowserFailurePresentation ForProxy(
        BrowserProxyFailureKind kind,
        string? detail = null) =>
        kind switch
        {
            BrowserProxyFailureKind.Unauthenticated =>
                new HomeBrowserFailurePresentation(
                    "登录已失效",
                    "请重新登录会员账号后再试。",
                    CanRetry: false),
            BrowserProxyFailureKind.QuotaExceeded =>
                new HomeBrowserFailurePresentation(
                    "可用额度不足",
                    "磁力币和今日免费额度均已用完。",
                    CanRetry: true),
            BrowserProxyFailureKind.ServerNotSupported =>
                new HomeBrowserFailurePresentation(
                    "代理服务未部署",
                    "当前服务器未提供浏览代理接口。",
                    CanRetry: false),
            BrowserProxyFailureKind.DnsResolution =>
                new HomeBrowserFailurePresentation(
                    "代理地址无法解析",
                    "请检查网络或稍后重试。",
                    CanRetry: true),
            BrowserProxyFailureKind.Connection =>
                new HomeBrowserFailurePresentation(
                    "代理连接超时",
                    "代理服务暂时没有响应，请稍后重试。",
                    CanRetry: true),
            BrowserProxyFailureKind.Tls =>
                new HomeBrowserFailurePresentation(
                    "安全连接失败",
                    "代理服务证书校验失败，请勿继续直连访问。",
                    CanRetry: true),
            BrowserProxyFailureKind.ProxyComponentMissing =>
                new HomeBrowserFailurePresentation(
                    "代理组件缺失",
                    "请重新安装完整版本的磁力飞梭。",
                    CanRetry: false),
            BrowserProxyFailureKind.ProxyComponentOutdated =>
                new HomeBrowserFailurePresentation(
                    "代理组件需要更新",
                    "当前代理组件版本过旧，请更新磁力飞梭。",
                    CanRetry: false),
            BrowserProxyFailureKind.Handshake =>
                new HomeBrowserFailurePresentation(
                    "代理节点握手失败",
                    "连接凭据或节点配置无效，请稍后重试。",
                    CanRetry: true),
            BrowserProxyFailureKind.ProcessExited =>
                new HomeBrowserFailurePresentation(
                    "代理组件已退出",
                    "正在尝试恢复代理线路。",
                    CanRetry: true),
            BrowserProxyFailureKind.AccountAuthority =>
                new HomeBrowserFailurePresentation(
                    "代理服务不可用",
                    "账号或代理服务暂时不可用，请稍后重试。",
                    CanRetry: true),
            _ =>
                new HomeBrowserFailurePresentation(
                    "代理线路连接失败",
                    "代理线路暂时不可用，请稍后重试。",
                    CanRetry: true)
        };

    /// <summary>
    /// Matches substrings of the lower-cased status in a fixed order, and the first match decides
    /// the result, so the order of the checks affects which message is shown.
    /// </summary>
    public static HomeBrowserFailurePresentation ForWebError(string status)
    {
        // Lower-casing with the invariant culture makes every later Contains check
        // case-insensitive whatever the current culture is.
        var normalized = status.ToLowerInvariant();
        // && binds tighter than ||, so this matches "hostname" on its own, or "name" together with
        // "resolved"; for example "HostNameNotResolved" becomes "hostnamenotresolved" and matches
        // the first clause.
        if (normalized.Contains("hostname") || normalized.Contains("name") && normalized.Contains("resolved"))
        {
            return new HomeBrowserFailurePresentation(
                "网页地址无法解析",
                "请检查网址或网络连接。",
                CanRetry: true);
        }

        // Runs before the connection check, so a status containing both "timeout" and "connect" is
        // reported as a timeout; "ConnectionTimedOut" lacks the substring "timeout" and reaches
        // the connection branch instead.
        if (normalized.Contains("timeout"))
        {
            return new HomeBrowserFailurePresentation(
                "网页加载超时",
                "网站暂时没有响应，请稍后重试。",
                CanRetry: true);
        }

        if (normalized.Contains("certificate") || normalized.Contains("authentication"))
        {
            return new HomeBrowserFailurePresentation(
                "网页安全连接失败",
                "网站证书或安全连接无效。",
                CanRetry: true);
        }

        // "connect" also matches statuses such as "ConnectionAborted", "ConnectionReset" and
        // "Disconnected".
        if (normalized.Contains("proxy") || normalized.Contains("connect") ||
            normalized.Contains("serverunreachable"))
        {
            return new HomeBrowserFailurePresentation(
                "网页连接失败",
                "无法通过当前线路连接网站。",
                CanRetry: true);
        }

        return new HomeBrowserFailurePresentation(
            "网页无法打开",
            "网页加载失败，请稍后重试。",
            CanRetry: true);
    }

    /// <summary>
    /// Arms are tested in order. Any code of 500 or above gets the server-unavailable entry. All
    /// other codes, including 429 and other 4xx codes, get the generic entry with the number shown;
    /// every arm allows retry.
    /// </summary>
    public static HomeBrowserFailurePresentation ForHttpStatus(int statusCode) =>
        statusCode switch
        {
            404 =>
                new HomeBrowserFailurePresentation(
                    "页面不存在",
                    "网站返回了 404，页面可能已被移动或删除。",
                    CanRetry: true),
            401 or 403 =>
                new HomeBrowserFailurePresentation(
                    "网站拒绝访问",
                    $"网站返回了 {statusCode}。",
                    CanRetry: true),
            >= 500 =>
                new HomeBrowserFailurePresentation(
                    "网站暂不可用",
                    $"网站返回了 {statusCode}，请稍后重试。",
                    CanRetry: true),
            _ =>
                new HomeBrowserFailurePresentation(
                    "网页请求失败",
                    $"网站返回了 {statusCode}。",
                    CanRetry: true)
        };
}
