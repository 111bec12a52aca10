/*
 * Holds an immutable home display snapshot with value equality and uses it to decide how the home
 * page reacts to a refresh. HomeCreationCoordinator keeps the last snapshot it accepted. The first
 * CompleteRefresh always returns Create. Later calls return Keep when the new snapshot equals the
 * stored one, and otherwise store it and return Recreate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvilin.App.Config;

/// <summary>
/// 首页 chrome 可公开消费的业务投影；不得含 kernel、browser 或 callback 引用。
/// </summary>
public sealed class HomeDisplaySnapshot: IEquatable<HomeDisplaySnapshot>
{
    public HomeDisplaySnapshot(
        HomePageMode mode,
        bool showTraffic,
        bool billingEnabled,
        string legacyHomeUrl,
        IEnumerable<HomeFavoriteDisplayItem> favorites,
        string proxyServerAddress = "",
        string proxyServerName = "",
        bool proxyInsecureSkipVerify = false,
        string proxyCredentialFingerprint = "")
    {
        Mode = mode;
        ShowTraffic = showTraffic;
        BillingEnabled = billingEnabled;
        ProxyServerAddress = proxyServerAddress;
        ProxyServerName = proxyServerName;
        ProxyInsecureSkipVerify = proxyInsecureSkipVerify;
        ProxyCredentialFingerprint = proxyCredentialFingerprint;
        LegacyHomeUrl = legacyHomeUrl;
        // Copies favorites into an array so that later changes to the caller's sequence cannot
        // alter the snapshot; a null sequence throws here.
        Favorites = favorites.ToArray();
    }

    public HomePageMode Mode { get; }
    public bool ShowTraffic { get; }
    public bool BillingEnabled { get; }
    public string ProxyServerAddress { get; }
    public string ProxyServerName { get; }
    public bool ProxyInsecureSkipVerify { get; }
    public string ProxyCredentialFingerprint { get; }
    public string LegacyHomeUrl { get; }
    public IReadOnlyList<HomeFavoriteDisplayItem> Favorites { get; }

    /// <summary>
    /// Compares every field, with strings compared ordinally, and compares favorites item by item
    /// in order using the record's value equality, so reordering the same favorites counts as a
    /// change.
    /// </summary>
    public bool Equals(HomeDisplaySnapshot other)
        => other is not null
           && Mode == other.Mode
           && ShowTraffic == other.ShowTraffic
           && BillingEnabled == other.BillingEnabled
           && string.Equals(ProxyServerAddress, other.ProxyServerAddress, StringComparison.Ordinal)
           && string.Equals(ProxyServerName, other.ProxyServerName, StringComparison.Ordinal)
           && ProxyInsecureSkipVerify == other.ProxyInsecureSkipVerify
           && string.Equals(ProxyCredentialFingerprint,
               other.ProxyCredentialFingerprint,
               StringComparison.Ordinal)
           && string.Equals(LegacyHomeUrl, other.LegacyHomeUrl, StringComparison.Ordinal)
           && Favorites.SequenceEqual(other.Favorites);

    public override bool Equals(object obj) => Equals(obj as HomeDisplaySnapshot);

    /// <summary>
    /// Hashes the same fields with the same ordinal comparer as Equals and adds favorites in order,
    /// so snapshots that are equal also hash equally.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Mode);
        hash.Add(ShowTraffic);
        hash.Add(BillingEnabled);
        hash.Add(ProxyServerAddress, StringComparer.Ordinal);
        hash.Add(ProxyServerName, StringComparer.Ordinal);
        hash.Add(ProxyInsecureSkipVerify);
        hash.Add(ProxyCredentialFingerprint, StringComparer.Ordinal);
        hash.Add(LegacyHomeUrl, StringComparer.Ordinal);
        foreach (HomeFavoriteDisplayItem favorite in Favorites)
            hash.Add(favorite);
        return hash.ToHashCode();
    }
}

public sealed class HomeCreationCoordinator
{
    public bool InitialSyncCompleted { get; private set; }
    public HomeDisplaySnapshot CurrentSnapshot { get; private set; }

    public HomeRefreshAction CompleteRefresh(HomeDisplaySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The first refresh creates the page whatever its content and stores the snapshot as the
        // baseline that later refreshes are compared against.
        if (!InitialSyncCompleted)
        {
            InitialSyncCompleted = true;
            CurrentSnapshot = snapshot;
            return HomeRefreshAction.Create;
        }

        // CurrentSnapshot is null only before the first call, and this comparison runs only after
        // that call has set it.
        if (snapshot.Equals(CurrentSnapshot))
            return HomeRefreshAction.Keep;
        CurrentSnapshot = snapshot;
        return HomeRefreshAction.Recreate;
    }
}
