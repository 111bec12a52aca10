/*
 * Sorts a navigation target into allowed, a download to intercept, or a blocked unsupported
 * scheme. The checks run in order and the first one that decides returns.
 */
namespace Elvilin.App.Views.Home;

public static class HomeBrowserNavigationPolicy
{
    public static HomeNavigationBlockReason Evaluate(string? rawUri)
    {
        if (string.IsNullOrWhiteSpace(rawUri))
        {
            return HomeNavigationBlockReason.UnsupportedScheme;
        }

        // Tested on the raw string before parsing, so magnet links count as downloads whether or
        // not Uri.TryCreate accepts them.
        if (rawUri.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            return HomeNavigationBlockReason.Download;
        }

        if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri))
        {
            return HomeNavigationBlockReason.UnsupportedScheme;
        }

        // Only the host "download" under this scheme is a download; any other host is blocked.
        if (uri.Scheme.Equals("melmeno", StringComparison.OrdinalIgnoreCase))
        {
            return uri.Host.Equals("download", StringComparison.OrdinalIgnoreCase) ?
                HomeNavigationBlockReason.Download :
                HomeNavigationBlockReason.UnsupportedScheme;
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals("about", StringComparison.OrdinalIgnoreCase))
        {
            return HomeNavigationBlockReason.UnsupportedScheme;
        }

        // AbsolutePath leaves out the query, so a path ending in ".torrent" with a query after it
        // is a download, but ".torrent" appearing only in the query is allowed.
        return uri.AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) ?
            HomeNavigationBlockReason.Download :
            HomeNavigationBlockReason.None;
    }
}
