// STAND-IN for MonoTorrent.Client (see Torrent.cs): an engine that keeps its torrents, checks
// their pieces against the data on disk and seeds what is complete, with no peer network.
using System.Security.Cryptography;

namespace MonoTorrent.Client;

public enum TorrentState
{
    Stopped,
    Paused,
    Starting,
    Downloading,
    Seeding,
    Hashing,
    Error,
    Metadata
}

public sealed record EngineSettings(
    int MaximumConnections = 150,
    int ListenPort = 0,
    int MaximumDownloadRate = 0,
    int MaximumUploadRate = 0,
    bool DhtEnabled = false,
    bool AllowLocalPeerDiscovery = false);

/// <summary>Lets the host replace the engine's parts; this stand-in has none to replace.</summary>
public partial class Factories
{
    public static Factories Default { get; } = new();
}

public sealed class PeerInfo(Uri connectionUri)
{
    public Uri ConnectionUri { get; } = connectionUri;
}

/// <summary>
/// Nothing sets these counters, so they stay at zero, unlike the library, which counts the traffic.
/// </summary>
public sealed class ConnectionMonitor
{
    public long DataBytesReceived { get; internal set; }
    public long DataBytesSent { get; internal set; }
    public long DownloadRate { get; internal set; }
    public long UploadRate { get; internal set; }
}

public sealed class ClientEngine
{
    private readonly List<TorrentManager> _torrents = [];

    /// <summary>Taken as the library takes them; with no peer network, none of them applies here.</summary>
    public ClientEngine(EngineSettings settings, Factories? factories = null)
    {
    }
    public IReadOnlyList<TorrentManager> Torrents { get { lock (_torrents) return [.. _torrents]; } }

    public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory) => Add(new TorrentManager(torrent.InfoHash, torrent, saveDirectory));

    public Task<TorrentManager> AddAsync(MagnetLink magnetLink, string saveDirectory) => Add(new TorrentManager(magnetLink.InfoHash, null, saveDirectory));

    public async Task RemoveAsync(TorrentManager manager)
    {
        await manager.StopAsync().ConfigureAwait(false);
        lock (_torrents) _torrents.Remove(manager);
    }

    /// <summary>Metadata comes from peers; with no peer network it never arrives.</summary>
    public async Task<ReadOnlyMemory<byte>> DownloadMetadataAsync(MagnetLink magnetLink, CancellationToken token)
    {
        // Throws OperationCanceledException once the token is cancelled; with a token that is
        // never cancelled, the call never finishes, unlike the library's, which returns the
        // metadata fetched from peers.
        await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
        return ReadOnlyMemory<byte>.Empty;
    }

    private Task<TorrentManager> Add(TorrentManager manager)
    {
        lock (_torrents)
        {
            if (_torrents.Any(t => t.InfoHash.Equals(manager.InfoHash))) throw new InvalidOperationException("torrent already added");
            _torrents.Add(manager);
        }
        return Task.FromResult(manager);
    }
}

public sealed class TorrentManager
{
    private readonly List<PeerInfo> _peers = [];
    private bool[] _verified;

    internal TorrentManager(InfoHash infoHash, Torrent? torrent, string savePath)
    {
        InfoHash = infoHash;
        Torrent = torrent;
        SavePath = savePath;
        _verified = new bool[torrent?.PieceCount ?? 0];
    }

    public InfoHash InfoHash { get; }
    public Torrent? Torrent { get; }
    public string SavePath { get; }
    public TorrentState State { get; private set; } = TorrentState.Stopped;
    public ConnectionMonitor Monitor { get; } = new();
    /// <summary>
    /// Always zero here; the library reports the live peer connections.
    /// </summary>
    public int OpenConnections => 0;
    public int HashFails { get; private set; }
    public int VerifiedPieces => _verified.Count(v => v);
    public IReadOnlyList<PeerInfo> Peers { get { lock (_peers) return [.. _peers]; } }

    /// <summary>Percent complete, 0 to 100.</summary>
    public double Progress => _verified.Length == 0 ? 0 : 100.0 * VerifiedPieces / _verified.Length;

    public bool Complete => _verified.Length > 0 && _verified.All(v => v);

    /// <summary>The full path of each file: single-file torrents sit in SavePath, others in SavePath/Name.</summary>
    public IEnumerable<string> FullPaths => Torrent is null ? []
        : Torrent.Files.Select(f => Torrent.IsMultiFile ? Path.Combine(SavePath, Torrent.Name, f.Path) : Path.Combine(SavePath, f.Path));

    public Task StartAsync()
    {
        State = Torrent is null ? TorrentState.Metadata : Complete ? TorrentState.Seeding : TorrentState.Downloading;
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        State = TorrentState.Paused;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        State = TorrentState.Stopped;
        return Task.CompletedTask;
    }

    public Task AddPeerAsync(PeerInfo peer)
    {
        lock (_peers)
        {
            if (_peers.All(p => p.ConnectionUri != peer.ConnectionUri)) _peers.Add(peer);
        }
        return Task.CompletedTask;
    }

    /// <summary>Reads the files on disk and marks each piece whose SHA-1 matches the torrent.</summary>
    public async Task HashCheckAsync(bool autoStart)
    {
        if (Torrent is null) throw new InvalidOperationException("no metadata to check against");
        State = TorrentState.Hashing;
        var verified = new bool[Torrent.PieceCount];
        var buffer = new byte[Torrent.PieceLength];
        var paths = FullPaths.ToList();
        long pieceStart = 0;
        for (var piece = 0; piece < verified.Length; piece++, pieceStart += Torrent.PieceLength)
        {
            var length = (int)Math.Min(Torrent.PieceLength, Torrent.Size - pieceStart);
            if (await ReadAsync(paths, pieceStart, buffer.AsMemory(0, length)).ConfigureAwait(false))
                verified[piece] = SHA1.HashData(buffer.AsSpan(0, length)).AsSpan().SequenceEqual(Torrent.Pieces.AsSpan(piece * 20, 20));
            if (!verified[piece] && _verified.ElementAtOrDefault(piece)) HashFails++;
        }
        _verified = verified;
        State = TorrentState.Stopped;
        if (autoStart) await StartAsync().ConfigureAwait(false);
    }

    private async Task<bool> ReadAsync(List<string> paths, long offset, Memory<byte> target)
    {
        var filled = 0;
        for (var i = 0; i < paths.Count && filled < target.Length; i++)
        {
            var file = Torrent!.Files[i];
            var position = offset + filled;
            if (position >= file.StartOffset + file.Length || position < file.StartOffset) continue;
            if (!File.Exists(paths[i]) || new FileInfo(paths[i]).Length != file.Length) return false;
            await using var stream = File.OpenRead(paths[i]);
            stream.Position = position - file.StartOffset;
            var count = (int)Math.Min(target.Length - filled, file.Length - stream.Position);
            await stream.ReadExactlyAsync(target.Slice(filled, count)).ConfigureAwait(false);
            filled += count;
        }
        return filled == target.Length;
    }
}
