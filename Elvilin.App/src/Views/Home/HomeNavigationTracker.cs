/*
 * Holds a check for rebinding the WebView when the proxy address changes, and a tracker for the
 * current navigation. Begin and Reset both advance Generation, so a value saved from Begin no
 * longer matches after a later call to either one.
 */
namespace Elvilin.App.Views.Home;

/// <summary>
/// Proxy address changes must rebind the hosted WebView2.
/// </summary>
public static class HomeProxyWebViewRebindPolicy
{
    /// <summary>
    /// Null equals null, but null against any address counts as a change.
    /// </summary>
    public static bool ShouldRecreate(
        bool favoriteActivationInProgress,
        bool webUsesProxy,
        string? boundProxyAddress,
        string? nextProxyAddress) =>
        !favoriteActivationInProgress &&
        webUsesProxy &&
        !string.Equals(boundProxyAddress, nextProxyAddress, StringComparison.OrdinalIgnoreCase);
}

public sealed class HomeNavigationTracker
{
    public long Generation { get; private set; }
    public ulong? NavigationId { get; private set; }
    public bool IsLoading { get; private set; }

    public long Begin(ulong navigationId)
    {
        Generation++;
        NavigationId = navigationId;
        IsLoading = true;
        return Generation;
    }

    public bool MarkContentReady(ulong navigationId) => FinishIfCurrent(navigationId);

    public bool MarkCompleted(ulong navigationId) => FinishIfCurrent(navigationId);

    public void Reset()
    {
        Generation++;
        NavigationId = null;
        IsLoading = false;
    }

    /// <summary>
    /// Both finish calls share this, so a repeated call for the current id returns true again.
    /// After Reset, NavigationId is null and no id matches.
    /// </summary>
    private bool FinishIfCurrent(ulong navigationId)
    {
        if (NavigationId != navigationId)
        {
            return false;
        }

        IsLoading = false;
        return true;
    }
}
