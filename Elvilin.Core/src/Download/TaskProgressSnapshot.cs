/*
 * Immutable per-task progress reading; the stub engine uses 1 for completed and 0 initially.
 */
namespace Elvilin.Core.Download;

public readonly record struct TaskProgressSnapshot(
    double Progress,
    string Status,
    long TotalBytes,
    double DownloadRateBytesPerSec,
    double UploadRateBytesPerSec,
    int ConnectedPeers,
    bool IsVerifyingExistingData = false);
