/*
 * Splits torrent work between an engine and its sessions. The engine prepares metadata from a
 * magnet URI or a torrent file into a cache directory. It then starts sessions from an info hash
 * and a magnet URI, or from that metadata. Each session is also an IHeartbeatSource and offers
 * pause, resume, recheck, stop, accelerate and upload-mode control, plus progress and runtime
 * snapshots.
 */
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Tasks;

namespace Elvilin.Core.Download;

public interface IMagTorrentEngine
{
    int ListeningPort { get; }
    Task<TorrentFileMetadata> PrepareMagnetMetadataAsync(string magnetUri, string cacheDirectory, CancellationToken ct = default);
    Task<TorrentFileMetadata> PrepareTorrentFileAsync(string torrentUriOrPath, string cacheDirectory, CancellationToken ct = default);
    Task<IMagTorrentSession> StartAsync(
        string infoHash,
        string magnetUri,
        string savePath,
        CancellationToken ct = default);
    Task<IMagTorrentSession> StartMagnetSessionAsync(
        string infoHash,
        string magnetUri,
        string savePath,
        CancellationToken ct = default);
    /// <summary>
    /// verifyExistingData and persistedProgressHint come after the token, so callers set them by
    /// name or after passing ct explicitly.
    /// </summary>
    Task<IMagTorrentSession> StartTorrentFileAsync(
        TorrentFileMetadata metadata,
        string savePath,
        bool forceSeeding = false,
        string? uploadModeOverride = null,
        CancellationToken ct = default,
        bool verifyExistingData = false,
        double? persistedProgressHint = null);
    IReadOnlyList<TaskFileRecord> GetKnownFiles(string infoHash);
    Task DeleteTaskStateAsync(string infoHash, CancellationToken ct = default);
}

public interface IMagTorrentSession : IHeartbeatSource
{
    Task PauseAsync(CancellationToken ct = default);
    Task ResumeAsync(CancellationToken ct = default);
    Task RecheckAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task SetAccelerateModeAsync(bool enabled, CancellationToken ct = default);
    Task SetUploadModeAsync(string mode, CancellationToken ct = default);
    TaskProgressSnapshot GetProgressSnapshot();
    TorrentRuntimeDetails GetRuntimeDetails();
}
