/*
 * Immutable value holding download and upload byte rates, connected peer count and active task
 * count.
 */
namespace Elvilin.Core.Download;

public readonly record struct LiveProgressAggregate(
    double DownloadRateBytesPerSec,
    double UploadRateBytesPerSec,
    int ConnectedPeers,
    int ActiveTasks);
