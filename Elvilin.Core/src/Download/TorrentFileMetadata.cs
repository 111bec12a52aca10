using Elvilin.Core.Tasks;

namespace Elvilin.Core.Download;

/// <summary>What a .torrent describes; TorrentPath is its cached copy, Source where it came from.</summary>
public sealed record TorrentFileMetadata(
    string InfoHash,
    string Name,
    long TotalSize,
    IReadOnlyList<TaskFileRecord> Files,
    string TorrentPath,
    string Source);
