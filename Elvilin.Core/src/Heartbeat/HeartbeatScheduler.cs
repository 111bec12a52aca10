/*
 * Periodically collects heartbeat payloads from registered sources, sends them to the client as
 * one batch, and commits each payload the server acknowledged. Register adds a source and starts
 * the background loop if it is not running. The loop calls TickOnceAsync on each timer tick, and a
 * semaphore lets only one tick run at a time, including manual calls. A tick drains every source,
 * retries the batch call with the configured backoffs, raises HeartbeatSucceeded, commits the
 * matched payloads and then raises BalanceItemsCommitted. Failures in a single source, a callback
 * or a whole tick are logged and the loop keeps going, while cancelling the loop's own token ends
 * it.
 */
using System.Collections.Concurrent;
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Network;

namespace Elvilin.Core.Heartbeat;

public sealed class HeartbeatScheduler : IAsyncDisposable
{
    private readonly MagServiceClient _client;
    private readonly TimeSpan _interval;
    private readonly TimeSpan[] _retryBackoffs;
    private readonly Func<Task>? _onTickFailure;
    /// <summary>
    /// Keyed by InfoHash ignoring case, so a source whose hash differs only in letter case replaces
    /// the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, IHeartbeatSource> _sources =
        new(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private readonly SemaphoreSlim _tickGate = new(1, 1);
    private readonly object _startLock = new();

    public HeartbeatScheduler(
        MagServiceClient client,
        TimeSpan? interval = null,
        IReadOnlyList<TimeSpan>? retryBackoffs = null,
        Func<Task>? onTickFailure = null)
    {
        _client = client;
        _interval = interval ?? TimeSpan.FromSeconds(30);
        // Copied to an array, so changes the caller makes to its list later do not reach the
        // scheduler. Its length sets the number of retries: the three defaults allow up to four
        // calls, and an empty list allows a single call.
        _retryBackoffs = (retryBackoffs ?? new[]
        {
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2)
        }).ToArray();
        _onTickFailure = onTickFailure;
    }

    /// <summary>
    /// Raised once per tick with the heartbeat response items that matched a registered
    /// source, after their commits were attempted.
    /// </summary>
    public event Func<IReadOnlyList<HeartbeatBalanceItem>, CancellationToken, Task>? BalanceItemsCommitted;

    /// <summary>
    /// Raised after any successful batch HTTP response, before source commits are attempted.
    /// </summary>
    public event Func<CancellationToken, Task>? HeartbeatSucceeded;

    public void Register(IHeartbeatSource source)
    {
        _sources[source.InfoHash] = source;
        // Restarts the loop if it was never started or has finished, for example after it stopped
        // on an unexpected exception.
        if (_loopTask is null || _loopTask.IsCompleted)
            Start();
    }

    public void Unregister(string infoHash) => _sources.TryRemove(infoHash, out _);

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while sources are added or removed.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredHashes => _sources.Keys.ToList();

    public void Start()
    {
        // Registers from several threads start one loop between them.
        lock (_startLock)
        {
            if (_loopTask is { IsCompleted: false }) return; // already running
            if (_loopTask is { IsCompleted: true })
                AppLog.Warn("heartbeat", "background loop was completed; restarting");
            // The token of a finished loop is cancelled and disposed before a new one replaces it.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _loopTask = RunLoopAsync(_cts.Token);
            AppLog.Info("heartbeat", $"started interval={_interval.TotalSeconds:0}s");
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        if (_loopTask is not null)
        {
            // Waits for the loop so that a running tick is not left holding the semaphore when it
            // is disposed below.
            try { await _loopTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _cts?.Dispose();
        _tickGate.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            // The first tick comes one full interval after Start, not right away.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await TickOnceAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the loop's own token ends the loop. Any other
                    // exception, including a cancellation raised from elsewhere, is logged and the
                    // loop waits for the next tick.
                    throw;
                }
                catch (Exception ex)
                {
                    AppLog.Error("heartbeat", "tick loop recovered", ex);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Error("heartbeat", "background loop stopped unexpectedly", ex);
        }
        finally
        {
            AppLog.Info("heartbeat", "background loop stopped");
        }
    }

    public async Task TickOnceAsync(CancellationToken ct = default)
    {
        // Stops a manual call and a timer tick from draining or committing the same sources at the
        // same time.
        await _tickGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await TickOnceCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _tickGate.Release();
        }
    }

    private async Task TickOnceCoreAsync(CancellationToken ct)
    {
        var pairs = new List<(IHeartbeatSource Source, HeartbeatPayload Payload)>();
        foreach (var src in _sources.Values)
        {
            HeartbeatPayload? payload;
            try
            {
                payload = await src.DrainAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Error("heartbeat", "drain failed hash=" + src.InfoHash, ex);
                continue;
            }

            // A null payload means the source has nothing to send this tick. Sources whose drain
            // threw were already skipped above.
            if (payload is not null)
                pairs.Add((src, payload));
        }

        if (pairs.Count == 0)
        {
            if (_sources.Count > 0)
                AppLog.Info("heartbeat", $"tick sources={_sources.Count} payloads=0");
            return;
        }

        var payloads = pairs.Select(x => x.Payload).ToList();
        AppLog.Info("heartbeat", $"tick sources={_sources.Count} payloads={payloads.Count}");
        foreach (var p in payloads)
            AppLog.Info("heartbeat",
                $"send hash={p.InfoHash} status={p.Status} up={p.UploadDelta} dl={p.DownloadDelta} peers={p.Peers?.Count ?? 0}");
        HeartbeatBatchResponse? resp = null;
        // Attempt runs from 0 to Length inclusive. With the defaults this is: call, wait 500 ms,
        // call, wait 1 s, call, wait 2 s, call.
        for (var attempt = 0; attempt <= _retryBackoffs.Length; attempt++)
        {
            resp = await _client.BatchHeartbeatAsync(payloads, ct).ConfigureAwait(false);
            if (resp is not null) break;
            // There is no delay after the final attempt.
            if (attempt >= _retryBackoffs.Length) break;
            try
            {
                await Task.Delay(_retryBackoffs[attempt], ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a backoff ends the tick quietly: the failure callback is not
                // invoked and nothing drained this tick is committed.
                return;
            }
        }

        if (resp is null)
        {
            AppLog.Warn("heartbeat", $"batch failed payloads={payloads.Count}");
            // An exception from this callback leaves the tick and is logged by the loop.
            if (_onTickFailure is not null)
                await _onTickFailure().ConfigureAwait(false);
            return;
        }

        AppLog.Info("heartbeat", $"response ok={resp.Ok} items={resp.Items.Count} errors={resp.Errors?.Count ?? 0}");

        if (HeartbeatSucceeded is not null)
        {
            try
            {
                // Invoking a multicast Func<Task> returns only the last handler's task, so only
                // that handler is awaited.
                await HeartbeatSucceeded(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Error("heartbeat", "post-heartbeat callback failed", ex);
            }
        }

        // With no items, nothing drained this tick is committed.
        if (resp.Items.Count == 0) return;

        // Match response items back to their source payload by info_hash and commit.
        var bySource = pairs.ToDictionary(x => x.Source.InfoHash, x => x, StringComparer.OrdinalIgnoreCase);
        var committed = new List<HeartbeatBalanceItem>();
        foreach (var item in resp.Items)
        {
            // Response items whose hash was not drained this tick are ignored.
            if (!bySource.TryGetValue(item.InfoHash, out var pair)) continue;
            try
            {
                await pair.Source.CommitAsync(pair.Payload, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Error("heartbeat", "commit failed hash=" + item.InfoHash, ex);
            }
            // The item is added even when its commit threw, so the event receives every matched
            // item, not only the ones that committed.
            committed.Add(item);
        }

        if (committed.Count > 0 && BalanceItemsCommitted is not null)
        {
            try
            {
                // As with HeartbeatSucceeded, only the last handler's task is awaited.
                await BalanceItemsCommitted(committed, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Error("heartbeat", "balance commit callback failed", ex);
            }
        }
    }
}
