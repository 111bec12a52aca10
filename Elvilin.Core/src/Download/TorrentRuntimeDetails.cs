/*
 * Immutable piece, hash-failure and peer counters for one torrent, with peers split by category.
 */
namespace Elvilin.Core.Download;

public sealed record TorrentRuntimeDetails(
    int PieceCount,
    int VerifiedPieces,
    int HashFails,
    int PlatformPeers,
    int PublicBtPeers,
    int UnknownPeers,
    int ConnectedPeers)
{
    /// <summary>
    /// Shared all-zero instance, returned by the stub session's GetRuntimeDetails.
    /// </summary>
    public static TorrentRuntimeDetails Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);
}
