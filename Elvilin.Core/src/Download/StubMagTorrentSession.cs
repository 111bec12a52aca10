/*
 * Stands in for one torrent session and returns whatever Snapshot and NextDrain currently hold.
 * Each control call only bumps a counter or stores its last argument. Callers can assign both
 * properties at any time to change what later reads return.
 */
using Elvilin.Core.Api;
using Elvilin.Core.Heartbeat;

namespace Elvilin.Core.Download;

public sealed class StubMagTorrentSession : IMagTorrentSession, IHeartbeatSource
{
    public StubMagTorrentSession(string infoHash, string magnetUri, string savePath)
    {
        InfoHash = infoHash;
        MagnetUri = magnetUri;
        SavePath = savePath;
    }

    public string InfoHash { get; }

    public string MagnetUri { get; }

    public string SavePath { get; }

    public int PauseCount { get; private set; }

    public int ResumeCount { get; private set; }

    public int StopCount { get; private set; }

    public int? LastAccelerateValue { get; private set; }

    public int AccelerateCallCount { get; private set; }

    public int UploadModeCallCount { get; private set; }

    public int DrainCount { get; private set; }

    public int CommitCount { get; private set; }

    /// <summary>
    /// Reads "paid" until SetUploadModeAsync is called.
    /// </summary>
    public string LastUploadMode { get; private set; } = "paid";

    /// <summary>
    /// Returned by every drain without being cleared; null means there is nothing to drain.
    /// </summary>
    public HeartbeatPayload? NextDrain { get; set; }

    /// <summary>
    /// Initial state: progress 0, status "paused", and zero size, rates and peers.
    /// </summary>
    public TaskProgressSnapshot Snapshot { get; set; } = new(0, "paused", 0, 0, 0, 0);

    public Task PauseAsync(CancellationToken ct = default)
    {
        PauseCount++;
        return Task.CompletedTask;
    }

    public Task ResumeAsync(CancellationToken ct = default)
    {
        ResumeCount++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike pause, resume and stop, a recheck leaves no counter behind.
    /// </summary>
    public Task RecheckAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        StopCount++;
        return Task.CompletedTask;
    }

    public Task SetAccelerateModeAsync(bool enabled, CancellationToken ct = default)
    {
        AccelerateCallCount++;
        // Stored as 1 for enabled and 0 for disabled; null means the method was never called.
        LastAccelerateValue = enabled ? 1 : 0;
        return Task.CompletedTask;
    }

    public Task SetUploadModeAsync(string mode, CancellationToken ct = default)
    {
        UploadModeCallCount++;
        LastUploadMode = mode;
        return Task.CompletedTask;
    }

    public TaskProgressSnapshot GetProgressSnapshot() => Snapshot;

    public TorrentRuntimeDetails GetRuntimeDetails() => TorrentRuntimeDetails.Empty;

    public Task<HeartbeatPayload?> DrainAsync(CancellationToken ct = default)
    {
        DrainCount++;
        return Task.FromResult(NextDrain);
    }

    public Task CommitAsync(HeartbeatPayload payload, CancellationToken ct = default)
    {
        // The payload is ignored and NextDrain stays set, so the next drain returns the same
        // payload again.
        CommitCount++;
        return Task.CompletedTask;
    }
}
