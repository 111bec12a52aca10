/*
 * Tracks the wallet figures shown for one user. It combines the server's authoritative balance and
 * today's spend with a locally estimated spend for the active session, which is shown as already
 * deducted until server figures account for it. All state is one immutable snapshot, replaced
 * whole under a lock. Changed fires after the lock is released, carrying the snapshot captured
 * inside. Days are China calendar dates held as yyyy-MM-dd strings, and today's figures roll over
 * whenever the date seen differs. The expected flow is BeginSession, then AddEstimatedSpend per
 * use, ApplyAuthoritative as server numbers arrive, and EndSession.
 */
namespace Elvilin.Core.BrowserProxy;

public sealed record WalletDisplaySnapshot(string UserId, string? SessionId, string ChinaDate, double AuthoritativeBalance, double AuthoritativeTodaySpent, double PendingDisplaySpend)
{
    /// <summary>
    /// Example: balance 10 with pending 3 shows 7; with pending 12 it shows 0, not -2.
    /// </summary>
    public double DisplayedBalance => Math.Max(0, AuthoritativeBalance - PendingDisplaySpend);
    public double DisplayedTodaySpent => Math.Max(0, AuthoritativeTodaySpent + PendingDisplaySpend);
}

public sealed class WalletDisplayProjection
{
    private static readonly TimeZoneInfo ChinaTimeZone = ResolveChinaTimeZone();
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Each change assigns a new record, which lets CheckChinaDay detect a change by reference.
    /// </summary>
    private WalletDisplaySnapshot _snapshot;

    public event Action<WalletDisplaySnapshot>? Changed;

    public WalletDisplayProjection() : this(() => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// The clock is injectable so day rollover can be driven deterministically.
    /// </summary>
    internal WalletDisplayProjection(Func<DateTimeOffset> clock)
    {
        _clock = clock;
        _snapshot = EmptySnapshot(ChinaDate(clock()));
    }

    public WalletDisplaySnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                // The getter may roll the day over but raises no Changed event.
                ResetForDayIfNeeded();
                return _snapshot;
            }
        }
    }

    public void BeginSession(string userId, string sessionId, string? chinaDate = null)
    {
        WalletDisplaySnapshot snapshot;
        lock (_gate)
        {
            var effectiveDate = EffectiveChinaDate(chinaDate);
            ResetForDayIfNeeded(effectiveDate);
            // For a different user, the figures start empty; for the same user, the authoritative
            // values are kept. Pending spend is zeroed either way.
            if (!string.Equals(_snapshot.UserId, userId, StringComparison.Ordinal))
            {
                _snapshot = EmptySnapshot(effectiveDate) with { UserId = userId };
            }
            _snapshot = _snapshot with { SessionId = sessionId, PendingDisplaySpend = 0 };
            snapshot = _snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    public void ApplyAuthoritative(string userId, double balance, double todaySpent, string? chinaDate = null)
    {
        WalletDisplaySnapshot snapshot;
        lock (_gate)
        {
            var effectiveDate = EffectiveChinaDate(chinaDate);
            ResetForDayIfNeeded(effectiveDate);
            // An empty UserId adopts the incoming user without a reset. A different user's figures
            // are dropped so the differences below never compare across accounts.
            if (!string.IsNullOrEmpty(_snapshot.UserId) && !string.Equals(_snapshot.UserId, userId, StringComparison.Ordinal))
            {
                _snapshot = EmptySnapshot(effectiveDate);
            }

            // 余额差额和当日消费增量都是消费的证据，取最大值，避免重复扣减。
            var spendFromBalance = Math.Max(0, _snapshot.AuthoritativeBalance - balance);
            var spendFromToday = Math.Max(0, todaySpent - _snapshot.AuthoritativeTodaySpent);
            // Example: prior balance 10, today 2, pending 3. The server reports balance 8, today
            // 4, so both evidences are 2, consumed is 2 and pending becomes 1 (displayed balance
            // 7).
            var consumed = Math.Max(spendFromBalance, spendFromToday);
            _snapshot = _snapshot with
            {
                UserId = userId,
                ChinaDate = effectiveDate,
                AuthoritativeBalance = Math.Max(0, balance),
                AuthoritativeTodaySpent = Math.Max(0, todaySpent),
                PendingDisplaySpend = Math.Max(0, _snapshot.PendingDisplaySpend - consumed)
            };
            snapshot = _snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    public void AddEstimatedSpend(string userId, string sessionId, double amount)
    {
        // NaN needs its own check because NaN <= 0 is false.
        if (amount <= 0 || double.IsNaN(amount) || double.IsInfinity(amount)) return;
        WalletDisplaySnapshot snapshot;
        lock (_gate)
        {
            ResetForDayIfNeeded();
            // Estimates for another user or a stale session are dropped without raising an event.
            if (!string.Equals(_snapshot.UserId, userId, StringComparison.Ordinal) ||
                !string.Equals(_snapshot.SessionId, sessionId, StringComparison.Ordinal)) return;
            _snapshot = _snapshot with { PendingDisplaySpend = _snapshot.PendingDisplaySpend + amount };
            snapshot = _snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    public void EndSession(string sessionId)
    {
        WalletDisplaySnapshot? snapshot = null;
        lock (_gate)
        {
            // A late EndSession from an earlier session cannot wipe the current session's pending
            // spend.
            if (!string.Equals(_snapshot.SessionId, sessionId, StringComparison.Ordinal))
            {
                return;
            }
            _snapshot = _snapshot with { SessionId = null, PendingDisplaySpend = 0 };
            snapshot = _snapshot;
        }
        if (snapshot is not null) Changed?.Invoke(snapshot);
    }

    public void ClearAccount()
    {
        WalletDisplaySnapshot snapshot;
        lock (_gate)
        {
            // Dated from the clock, ignoring any server date applied earlier.
            _snapshot = EmptySnapshot(ChinaDate(_clock()));
            snapshot = _snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    public void CheckChinaDay()
    {
        WalletDisplaySnapshot? snapshot = null;
        lock (_gate)
        {
            var previous = _snapshot;
            ResetForDayIfNeeded();
            // Changed fires only when a rollover actually happened.
            if (!ReferenceEquals(previous, _snapshot))
            {
                snapshot = _snapshot;
            }
        }
        if (snapshot is not null) Changed?.Invoke(snapshot);
    }

    private void ResetForDayIfNeeded(string? serverDate = null)
    {
        // A server date takes precedence over the clock. Dates compare as plain strings, so any
        // difference, not only a later day, triggers the reset.
        var currentDate = EffectiveChinaDate(serverDate);
        if (!string.Equals(_snapshot.ChinaDate, currentDate, StringComparison.Ordinal))
        {
            // 北京时间跨天时清零今日消费和预估消费；余额保持不变。
            _snapshot = _snapshot with
            {
                ChinaDate = currentDate,
                AuthoritativeTodaySpent = 0,
                PendingDisplaySpend = 0
            };
        }
    }

    private string EffectiveChinaDate(string? serverDate)
        => string.IsNullOrWhiteSpace(serverDate) ? ChinaDate(_clock()) : serverDate;

    private static WalletDisplaySnapshot EmptySnapshot(string date)
        => new("", null, date, 0, 0, 0);

    internal static string ChinaDate(DateTimeOffset instant)
        => TimeZoneInfo.ConvertTime(instant, ChinaTimeZone).ToString("yyyy-MM-dd");

    private static TimeZoneInfo ResolveChinaTimeZone()
    {
        try
        {
            // If looking up this zone ID throws, a fixed +8 hour zone with no daylight-saving
            // rules is used instead.
            return TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
        }
        catch
        {
            return TimeZoneInfo.CreateCustomTimeZone("UTC+08", TimeSpan.FromHours(8), "UTC+08", "UTC+08");
        }
    }
}
