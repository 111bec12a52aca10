/*
 * Copies the backend address from MacConfig into AppData only when it is an absolute http or https
 * URL that differs from the current one. It also shortens such an address to a form suitable for
 * logging.
 */
using System;
using Elvilin.Core;

namespace Elvilin.App.Config;

public static class RuntimeConfigSynchronizer
{
    /// <summary>
    /// Applies the refreshed backend address to the app data.
    /// </summary>
    public static bool ApplyMagserverUrl(MacConfig config, AppData appData)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(appData);

        // A missing key gives "", which fails the endpoint check, so AppData keeps its current
        // address.
        var refreshed = config.GetUrl("magserverUrl", "").Trim();
        // The comparison is ordinal, so a difference only in letter case counts as a change. True
        // is returned only when the value was replaced.
        if (!IsSupportedEndpoint(refreshed) ||
            string.Equals(refreshed, appData.MagserverUrl, StringComparison.Ordinal))
            return false;

        appData.MagserverUrl = refreshed;
        return true;
    }

    public static string DescribeMagserverUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return "invalid";
        return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    private static bool IsSupportedEndpoint(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
         uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
}
