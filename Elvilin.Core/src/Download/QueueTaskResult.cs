using Elvilin.Core.Tasks;

namespace Elvilin.Core.Download;

/// <summary>
/// Signals whether the torrent was newly queued or already existed.
/// </summary>
public sealed record QueueTaskResult(
    TorrentTaskRecord TaskRecord,
    bool AlreadyExists);
