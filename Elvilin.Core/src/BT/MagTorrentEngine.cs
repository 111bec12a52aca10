/*
 * Turns magnet links and .torrent files into running torrent sessions on one MonoTorrent
 * ClientEngine, which is built on first use. PrepareMagnetMetadataAsync and
 * PrepareTorrentFileAsync store the .torrent in a cache folder under its hex info hash. Both
 * return a TorrentFileMetadata whose file list is also kept in _knownFiles. The Start methods add
 * a manager to the engine, replacing any earlier manager with the same hash, and wrap it in a
 * MagTorrentSession. That session calls back into RegisterAsync and AddServicePeersAsync to
 * announce itself to the service and to hand the engine the service's peers. Settings are read
 * from the factory on every call, but the engine takes them only once, when it is built.
 */
using System.Collections.Concurrent;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using Elvilin.Core.Tasks;
using MonoTorrent;
using MonoTorrent.Client;

namespace Elvilin.BT;

/// <summary>The engine's settings; 0 means unlimited for the speed limits.</summary>
public sealed record MagTorrentEngineOptions(
    int MaxConnections,
    int ListeningPort,
    int DownloadSpeedLimitBytesPerSec,
    int UploadSpeedLimitBytesPerSec,
    bool EnableDht,
    bool AutoLanPeerScan);

/// <summary>
/// The torrent engine over MonoTorrent. Each resource is registered with the service and takes
/// its peers from it; sessions report their traffic to the heartbeat.
/// </summary>
public sealed class MagTorrentEngine : IMagTorrentEngine
{
    /// <summary>
    /// One shared client with a 30-second timeout; within this class it is used only to fetch
    /// .torrent files from http(s) URLs.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly MagServiceClient _client;
    private readonly AppData _appData;
    private readonly Factories? _factories;
    private readonly Func<MagTorrentEngineOptions> _settingsFactory;
    /// <summary>
    /// File lists keyed by hex info hash, compared ignoring case so that upper- and lower-case hex
    /// find the same entry. Describe and StartTorrentFileAsync fill it, and GetKnownFiles reads it,
    /// so a task's file paths can be found even when its record has none.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<TaskFileRecord>> _knownFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards only the creation of _engine.
    /// </summary>
    private readonly object _engineGate = new();
    private ClientEngine? _engine;

    public MagTorrentEngine(MagServiceClient client, AppData appData, Factories? factories, Func<MagTorrentEngineOptions> settingsFactory)
    {
        _client = client;
        _appData = appData;
        _factories = factories;
        _settingsFactory = settingsFactory;
    }

    /// <summary>
    /// Read from the settings factory on every call; RegisterAsync sends this value to the service
    /// with each registration.
    /// </summary>
    public int ListeningPort => _settingsFactory().ListeningPort;

    private ClientEngine Engine
    {
        get
        {
            // The lock makes threads that reach Engine for the first time at the same moment share
            // one ClientEngine. Settings read later do not reach an engine that is already built.
            lock (_engineGate)
            {
                if (_engine is not null) return _engine;
                var o = _settingsFactory();
                // Maps the options onto EngineSettings field by field; a speed limit of 0 stays
                // unlimited.
                return _engine = new ClientEngine(new EngineSettings(o.MaxConnections, o.ListeningPort, o.DownloadSpeedLimitBytesPerSec,
                    o.UploadSpeedLimitBytesPerSec, o.EnableDht, o.AutoLanPeerScan), _factories);
            }
        }
    }

    /// <summary>Uses the cached .torrent when there is one, else waits for the metadata from peers.</summary>
    public async Task<TorrentFileMetadata> PrepareMagnetMetadataAsync(string magnetUri, string cacheDirectory, CancellationToken ct = default)
    {
        // The link holds only the parsed info hash. The cache file name uses the same hex-hash
        // naming as PrepareTorrentFileAsync, so either method can reuse a file the other cached.
        var link = ToLink(magnetUri);
        var cached = Path.Combine(cacheDirectory, link.InfoHash.ToHex() + ".torrent");
        // With a cached file present, no metadata is requested from peers.
        if (!File.Exists(cached))
        {
            // Waits until peers deliver the metadata or ct is cancelled. The directory is created
            // only once there is something to write.
            var bytes = await Engine.DownloadMetadataAsync(link, ct).ConfigureAwait(false);
            Directory.CreateDirectory(cacheDirectory);
            await File.WriteAllBytesAsync(cached, bytes.ToArray(), ct).ConfigureAwait(false);
        }
        // The torrent is loaded from the cache file in both branches, so a freshly fetched torrent
        // and a cached one go through the same Describe.
        return Describe(await Torrent.LoadAsync(cached).ConfigureAwait(false), cached, magnetUri);
    }

    /// <summary>Reads a local .torrent or fetches one over http(s), and caches it as &lt;hash&gt;.torrent.</summary>
    public async Task<TorrentFileMetadata> PrepareTorrentFileAsync(string torrentUriOrPath, string cacheDirectory, CancellationToken ct = default)
    {
        // Only an absolute URI with the http or https scheme is downloaded; any other text is read
        // as a local file path.
        var bytes = Uri.TryCreate(torrentUriOrPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? await Http.GetByteArrayAsync(uri, ct).ConfigureAwait(false)
            : await File.ReadAllBytesAsync(torrentUriOrPath, ct).ConfigureAwait(false);
        // Parsing happens before anything is written, so bytes that are not a valid torrent leave
        // no cache file.
        var torrent = Torrent.Load(bytes);
        Directory.CreateDirectory(cacheDirectory);
        var cached = Path.Combine(cacheDirectory, torrent.InfoHash.ToHex() + ".torrent");
        // Full paths are compared ignoring case, so a .torrent that already sits in the cache
        // under its own hash name, such as a task's LocalTorrentPath, is not rewritten onto
        // itself.
        if (!string.Equals(Path.GetFullPath(cached), Path.GetFullPath(torrentUriOrPath), StringComparison.OrdinalIgnoreCase))
            await File.WriteAllBytesAsync(cached, bytes, ct).ConfigureAwait(false);
        // The source is kept exactly as the caller gave it, whether URL or path, while the
        // metadata points at the cached copy.
        return Describe(torrent, cached, torrentUriOrPath);
    }

    /// <summary>
    /// Same as StartMagnetSessionAsync.
    /// </summary>
    public Task<IMagTorrentSession> StartAsync(string infoHash, string magnetUri, string savePath, CancellationToken ct = default)
        => StartMagnetSessionAsync(infoHash, magnetUri, savePath, ct);

    public async Task<IMagTorrentSession> StartMagnetSessionAsync(string infoHash, string magnetUri, string savePath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Size is passed as 0 because a magnet has no metadata yet; the session reports the
        // torrent's real size once MonoTorrent has it.
        var manager = await AddAsync(infoHash, () => Engine.AddAsync(ToLink(magnetUri), savePath)).ConfigureAwait(false);
        return await StartSessionAsync(manager, 0, _appData.UploadMode, ct).ConfigureAwait(false);
    }

    public async Task<IMagTorrentSession> StartTorrentFileAsync(
        TorrentFileMetadata metadata,
        string savePath,
        bool forceSeeding = false,
        string? uploadModeOverride = null,
        CancellationToken ct = default,
        bool verifyExistingData = false,
        double? persistedProgressHint = null)
    {
        // The torrent is loaded again from the cached path in the metadata, not taken from the
        // caller's object.
        var torrent = await Torrent.LoadAsync(metadata.TorrentPath).ConfigureAwait(false);
        // Recorded here too, so GetKnownFiles works for metadata that did not come through
        // Describe in this process.
        _knownFiles[metadata.InfoHash] = metadata.Files;
        ct.ThrowIfCancellationRequested();
        var manager = await AddAsync(metadata.InfoHash, () => Engine.AddAsync(torrent, savePath)).ConfigureAwait(false);
        // Data already on disk (a restore, an import, a publisher's files) is checked piece by
        // piece before anything is announced.
        if (verifyExistingData || forceSeeding || persistedProgressHint > 0)
            await manager.HashCheckAsync(false).ConfigureAwait(false);
        // forceSeeding demands complete data after the hash check. The manager is removed first,
        // so a failed check leaves nothing in the engine; the exception reports verified pieces
        // out of the piece count.
        if (forceSeeding && !manager.Complete)
        {
            await Engine.RemoveAsync(manager).ConfigureAwait(false);
            throw new InvalidDataException($"本地文件校验失败：{manager.VerifiedPieces}/{torrent.PieceCount} 个分块正确。");
        }
        // A per-task upload mode wins over the app-wide one.
        return await StartSessionAsync(manager, torrent.Size, uploadModeOverride ?? _appData.UploadMode, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An unknown hash gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<TaskFileRecord> GetKnownFiles(string infoHash) => _knownFiles.GetValueOrDefault(infoHash) ?? [];

    public async Task DeleteTaskStateAsync(string infoHash, CancellationToken ct = default)
    {
        // With no manager for the hash there is nothing to remove, and the call does nothing.
        var manager = Find(infoHash);
        if (manager is not null) await Engine.RemoveAsync(manager).ConfigureAwait(false);
    }

    /// <summary>
    /// Sessions call this on start, pause, stop and upload-mode change, so the service sees the
    /// resource's status, upload mode, listening port and size.
    /// </summary>
    internal Task RegisterAsync(string infoHash, string status, string uploadMode, long totalBytes, CancellationToken ct)
        => _client.RegisterResourceAsync(new RegisterRequest { InfoHash = infoHash, Status = status, UploadMode = uploadMode, Port = ListeningPort, TotalBytes = totalBytes }, ct);

    /// <summary>Hands the service's peers for the resource to the engine.</summary>
    internal async Task AddServicePeersAsync(TorrentManager manager, bool accelerate, CancellationToken ct)
    {
        // Acceleration asks for every peer (PeerQueryMode.All); otherwise only Free peers are
        // requested.
        var peers = await _client.GetPeersAsync(manager.InfoHash.ToHex(), accelerate ? PeerQueryMode.All : PeerQueryMode.Free, ct).ConfigureAwait(false);
        // A query without a value is treated as an empty peer list.
        foreach (var peer in peers.Value ?? [])
        {
            // A peer that prefers local and has a LAN address is dialled there. For example,
            // PreferLocal true with an empty LocalIp falls back to the public Ip.
            var ip = peer.PreferLocal && peer.LocalIp.Length > 0 ? peer.LocalIp : peer.Ip;
            if (ip.Length > 0 && peer.Port > 0) await manager.AddPeerAsync(new PeerInfo(new Uri($"ipv4://{ip}:{peer.Port}"))).ConfigureAwait(false);
        }
    }

    private async Task<IMagTorrentSession> StartSessionAsync(TorrentManager manager, long totalBytes, string uploadMode, CancellationToken ct)
    {
        var session = new MagTorrentSession(this, manager, totalBytes, uploadMode);
        try
        {
            // ResumeAsync starts the manager, registers the resource and adds the service's peers.
            // Only cancellation removes the manager here; other exceptions reach the caller.
            await session.ResumeAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await Engine.RemoveAsync(manager).ConfigureAwait(false);
            throw;
        }
        return session;
    }

    private async Task<TorrentManager> AddAsync(string infoHash, Func<Task<TorrentManager>> add)
    {
        // A task started again (resume after stop, recheck, redownload) replaces its old manager.
        if (Find(infoHash) is { } previous) await Engine.RemoveAsync(previous).ConfigureAwait(false);
        // Runs only after any earlier manager for the hash has been removed, so the engine never
        // holds two managers for one hash.
        return await add().ConfigureAwait(false);
    }

    /// <summary>
    /// Only the info hash from the parsed magnet is carried into the MagnetLink.
    /// </summary>
    private static MagnetLink ToLink(string magnetUri) => new(InfoHash.FromHex(MagnetParser.Parse(magnetUri).InfoHash));

    /// <summary>
    /// A linear search ignoring case. Going through Engine builds the engine if it does not exist
    /// yet.
    /// </summary>
    private TorrentManager? Find(string infoHash)
        => Engine.Torrents.FirstOrDefault(t => string.Equals(t.InfoHash.ToHex(), infoHash, StringComparison.OrdinalIgnoreCase));

    private TorrentFileMetadata Describe(Torrent torrent, string cachedPath, string source)
    {
        // Records are numbered by position. For a multi-file torrent each path is prefixed with
        // the torrent's name, so joining it to a save path gives the file's location, as
        // KnownFilePaths in DownloadManager does.
        var files = torrent.Files.Select((f, i) => new TaskFileRecord
        {
            Idx = i,
            Path = torrent.IsMultiFile ? Path.Combine(torrent.Name, f.Path) : f.Path,
            Length = f.Length
        }).ToArray();
        var hash = torrent.InfoHash.ToHex();
        // Every described torrent's file list is remembered for GetKnownFiles.
        _knownFiles[hash] = files;
        AppLog.Info("bt", $"metadata hash={hash} files={files.Length} size={torrent.Size}");
        return new TorrentFileMetadata(hash, torrent.Name, torrent.Size, files, cachedPath, source);
    }
}
