using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Elvilin.App.Config;

/// <summary>
/// 无浏览器加载路径的首页收藏 descriptor。
/// </summary>
public sealed record HomeFavoriteDescriptor(
    int Index,
    string Title,
    Uri Url,
    string Icon,
    bool UseProxy,
    bool UseVipParameters,
    HomeFavoriteColor Color);

/// <summary>
/// 运行期可公开的首页模式；kernel 与完整浏览器不会作为反射 DTO 暴露。
/// </summary>
public sealed record HomeFavoriteBrowserConfiguration(
    bool Enabled,
    bool ShowTraffic,
    bool BillingEnabled,
    string ProxyServerAddress,
    string ProxyServerName,
    string ProxyPskBase64,
    bool ProxyInsecureSkipVerify,
    int StateRefreshSeconds,
    IReadOnlyList<HomeFavoriteDescriptor> Favorites)
{
    /// <summary>
    /// Usable only when enabled and the list starts at index 1. An empty list, or one whose first
    /// favourite has another index, falls back to the non-favourite home page.
    /// </summary>
    public bool IsUsable => Enabled && Favorites.Count > 0 && Favorites[0].Index == 1;
}

/// <summary>
/// 已由 host facade 转换完成的业务 DTO；WinUI 只映射到 Observable 模型。
/// </summary>
public sealed record HomeFavoriteDisplayItem(
    int Index,
    string Title,
    string Url,
    string Icon,
    bool UseProxy,
    bool UseVipParameters,
    string Color);
