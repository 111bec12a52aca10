/*
 * Adapts one MonoTorrent TorrentManager to IMagTorrentSession. Pause, resume and stop drive the
 * manager and then report the new state to the service through the engine's RegisterAsync.
 * Progress snapshots map MonoTorrent states onto task statuses. DrainAsync and CommitAsync compute
 * traffic deltas against counters that move only on commit, so bytes from a payload that was
 * drained but never committed are counted again in the next drain.
 */
using Elvilin.Core.Api;
using Elvilin.Core.Download;
using MonoTorrent.Client;

namespace Elvilin.BT;

/// <summary>
/// One running torrent. Its heartbeat carries the traffic since the last committed beat, so a
/// beat the service didn't receive is sent again with the next.
/// </summary>
internal sealed class MagTorrentSession(MagTorrentEngine engine, TorrentManager manager, long totalBytes, string uploadMode) : IMagTorrentSession
{
    /// <summary>
    /// Guards the two committed counters shared by DrainAsync and CommitAsync.
    /// </summary>
    private readonly object _gate = new();
    private long _committedUp;
    private long _committedDown;
    /// <summary>
    /// Remembered so that ResumeAsync also asks for the accelerated peer set.
    /// </summary>
    private bool _accelerate;
    private string _uploadMode = uploadMode;

    /// <summary>
    /// Computed once, as hex, from the manager's hash.
    /// </summary>
    public string InfoHash { get; } = manager.InfoHash.ToHex();

    public async Task PauseAsync(CancellationToken ct = default)
    {
        await manager.PauseAsync().ConfigureAwait(false);
        await engine.RegisterAsync(InfoHash, ResourceStatus.Offline, _uploadMode, TotalBytes, ct).ConfigureAwait(false);
    }

    public async Task ResumeAsync(CancellationToken ct = default)
    {
        // The order matters: the manager runs before the service is told its state, and peers are
        // added only to a started manager.
        await manager.StartAsync().ConfigureAwait(false);
        await engine.RegisterAsync(InfoHash, ResourceState(), _uploadMode, TotalBytes, ct).ConfigureAwait(false);
        await engine.AddServicePeersAsync(manager, _accelerate, ct).ConfigureAwait(false);
    }

    public async Task RecheckAsync(CancellationToken ct = default)
    {
        // Any state other than Paused or Stopped counts as running; the flag is passed to
        // HashCheckAsync so a running torrent starts again after the check, while a paused one
        // stays put.
        var wasRunning = manager.State is not (TorrentState.Paused or TorrentState.Stopped);
        await manager.HashCheckAsync(wasRunning).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await manager.StopAsync().ConfigureAwait(false);
        await engine.RegisterAsync(InfoHash, ResourceStatus.Offline, _uploadMode, TotalBytes, ct).ConfigureAwait(false);
    }

    public async Task SetAccelerateModeAsync(bool enabled, CancellationToken ct = default)
    {
        // Turning acceleration off only clears the flag; peers that were already added stay.
        _accelerate = enabled;
        // Accelerating opens the paid peers too.
        if (enabled && manager.State is TorrentState.Downloading or TorrentState.Metadata)
            await engine.AddServicePeersAsync(manager, true, ct).ConfigureAwait(false);
    }

    public async Task SetUploadModeAsync(string mode, CancellationToken ct = default)
    {
        // The new mode is stored before registering, so later heartbeats and registrations carry
        // it.
        _uploadMode = mode;
        await engine.RegisterAsync(InfoHash, ResourceState(), mode, TotalBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// MonoTorrent reports progress as a percentage, so 42.5 becomes 0.425. Hashing counts as
    /// seeding when the data is complete and as downloading otherwise. Every other state, such as
    /// Paused or Stopped, is shown as Paused.
    /// </summary>
    public TaskProgressSnapshot GetProgressSnapshot() => new(
        manager.Progress / 100,
        manager.State switch
        {
            TorrentState.Metadata => Elvilin.Core.Tasks.TaskStatus.FetchingMetadata,
            TorrentState.Downloading or TorrentState.Starting => Elvilin.Core.Tasks.TaskStatus.Downloading,
            TorrentState.Seeding => Elvilin.Core.Tasks.TaskStatus.Seeding,
            TorrentState.Error => Elvilin.Core.Tasks.TaskStatus.Error,
            TorrentState.Hashing => manager.Complete ? Elvilin.Core.Tasks.TaskStatus.Seeding : Elvilin.Core.Tasks.TaskStatus.Downloading,
            _ => Elvilin.Core.Tasks.TaskStatus.Paused
        },
        TotalBytes,
        manager.Monitor.DownloadRate,
        manager.Monitor.UploadRate,
        manager.OpenConnections,
        manager.State == TorrentState.Hashing);

    /// <summary>
    /// Before metadata arrives the manager has no Torrent, and the piece count is 0.
    /// </summary>
    public TorrentRuntimeDetails GetRuntimeDetails()
        => new(manager.Torrent?.PieceCount ?? 0, manager.VerifiedPieces, manager.HashFails, manager.Peers.Count, 0, 0, manager.OpenConnections);

    /// <summary>
    /// Deltas are the monitor's running totals minus the committed ones. For example, 5000 bytes
    /// sent with 3000 committed gives 2000; if that beat is not committed and the total reaches
    /// 6000, the next drain gives 3000. Each drain gets a new EventId.
    /// </summary>
    public Task<HeartbeatPayload?> DrainAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            return Task.FromResult<HeartbeatPayload?>(new HeartbeatPayload
            {
                EventId = Guid.NewGuid().ToString("N"),
                InfoHash = InfoHash,
                Status = ResourceState(),
                UploadMode = _uploadMode,
                UploadDelta = manager.Monitor.DataBytesSent - _committedUp,
                DownloadDelta = manager.Monitor.DataBytesReceived - _committedDown,
                Accelerate = _accelerate
            });
        }
    }

    /// <summary>
    /// Adds the payload's own deltas, not the current totals. For example, with 3000 committed and
    /// a 2000 delta, committed becomes 5000, so if traffic had reached 6000 in the meantime, the
    /// next delta is 1000.
    /// </summary>
    public Task CommitAsync(HeartbeatPayload payload, CancellationToken ct = default)
    {
        lock (_gate)
        {
            _committedUp += payload.UploadDelta;
            _committedDown += payload.DownloadDelta;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to the size given at construction, which is 0 for a magnet, until the manager has
    /// its Torrent.
    /// </summary>
    private long TotalBytes => manager.Torrent?.Size ?? totalBytes;

    /// <summary>
    /// Downloading or fetching metadata is reported as plain leeching only when uploads are
    /// disabled. Every state other than seeding, downloading or fetching metadata, including
    /// hashing, is reported as Offline.
    /// </summary>
    private string ResourceState() => manager.State switch
    {
        TorrentState.Seeding => ResourceStatus.Seeding,
        TorrentState.Downloading or TorrentState.Metadata => _uploadMode == UploadMode.Disabled ? ResourceStatus.Leeching : ResourceStatus.LeechingSeeding,
        _ => ResourceStatus.Offline
    };
}
