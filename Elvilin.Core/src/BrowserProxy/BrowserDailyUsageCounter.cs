/*
 * Counts browser proxy bytes for the current day, as WalletDisplayProjection.ChinaDate gives it,
 * both raw and multiplied by a usage factor. The snapshot is an immutable record replaced under a
 * lock and reset to zero when the date string changes. Changed is raised outside the lock with the
 * new snapshot.
 */
namespace Elvilin.Core.BrowserProxy;

/// <summary>Today's proxy traffic (Beijing date), raw and weighted by the server's usage factor.</summary>
public sealed record BrowserDailyUsageSnapshot(string ChinaDate, long RawBytes, double MeteredBytes);

public sealed class BrowserDailyUsageCounter
{
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;
    private BrowserDailyUsageSnapshot _snapshot;

    public event Action<BrowserDailyUsageSnapshot>? Changed;

    public BrowserDailyUsageCounter() : this(() => DateTimeOffset.UtcNow)
    {
    }

    internal BrowserDailyUsageCounter(Func<DateTimeOffset> clock)
    {
        _clock = clock;
        // The first day is taken from the clock at construction.
        _snapshot = new(WalletDisplayProjection.ChinaDate(clock()), 0, 0);
    }

    public BrowserDailyUsageSnapshot Snapshot
    {
        get
        {
            // Reading the snapshot first rolls the day over if the date has moved on, so a stale
            // total is not returned after midnight.
            CheckChinaDay();
            lock (_gate) return _snapshot;
        }
    }

    public void Add(long rawBytes, double usageFactor)
    {
        // Zero or negative byte counts are ignored, and no event is raised.
        if (rawBytes <= 0) return;
        // A factor that is zero, negative, NaN or infinite counts as 1. For example, 1000 bytes at
        // 1.5 meter 1500, and at NaN they meter 1000.
        var factor = usageFactor > 0 && double.IsFinite(usageFactor) ? usageFactor : 1;
        BrowserDailyUsageSnapshot snapshot;
        lock (_gate)
        {
            // The day is rolled over before adding, so the first bytes of a new day start from
            // zero.
            ResetForDayIfNeeded();
            _snapshot = _snapshot with { RawBytes = _snapshot.RawBytes + rawBytes, MeteredBytes = _snapshot.MeteredBytes + rawBytes * factor };
            snapshot = _snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    public void CheckChinaDay()
    {
        BrowserDailyUsageSnapshot? snapshot = null;
        lock (_gate)
        {
            if (ResetForDayIfNeeded()) snapshot = _snapshot;
        }
        if (snapshot is not null) Changed?.Invoke(snapshot);
    }

    private bool ResetForDayIfNeeded()
    {
        var today = WalletDisplayProjection.ChinaDate(_clock());
        // Any change in the date string resets the counts, even when the clock moves backwards.
        if (string.Equals(today, _snapshot.ChinaDate, StringComparison.Ordinal)) return false;
        _snapshot = new(today, 0, 0);
        return true;
    }
}
