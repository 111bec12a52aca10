/*
 * Implements the torrent engine contract entirely in memory, with no network or disk access, and
 * records each call so that it can be inspected afterwards. The two prepare methods return
 * NextTorrentMetadata when it is set, and otherwise build metadata from the parsed magnet or from
 * a hash found in the path or URI. Every start method goes through the optional StartDelay,
 * creates a StubMagTorrentSession and appends it to StartedSessions. The counters and Last*
 * properties only change when the matching call reaches that point.
 */
using System.Text.RegularExpressions;
using Elvilin.Core.Tasks;

namespace Elvilin.Core.Download;

public sealed class StubMagTorrentEngine : IMagTorrentEngine
{
    public int ListeningPort { get; set; } = 6881;
    public List<StubMagTorrentSession> StartedSessions { get; } = new();
    public IReadOnlyList<TaskFileRecord> KnownFiles { get; set; } = Array.Empty<TaskFileRecord>();

    /// <summary>
    /// Zero or negative skips the wait. Otherwise Task.Delay observes the token, so a cancelled
    /// start throws before any session is added to StartedSessions.
    /// </summary>
    public TimeSpan StartDelay { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// When set, both prepare methods return this object unchanged and ignore their input. It is
    /// never cleared, so every later prepare call returns it too.
    /// </summary>
    public TorrentFileMetadata? NextTorrentMetadata { get; set; }

    public int DirectMagnetStartCount { get; private set; }

    public int DeleteTaskStateCount { get; private set; }

    public string? LastDeletedTaskStateHash { get; private set; }

    public bool? LastVerifyExistingData { get; private set; }

    public double? LastPersistedProgressHint { get; private set; }

    public Task<TorrentFileMetadata> PrepareMagnetMetadataAsync(
        string magnetUri,
        string cacheDirectory,
        CancellationToken ct = default)
    {
        // The magnet is parsed before NextTorrentMetadata is checked, so parsing runs on every
        // call even when its result is discarded.
        var parsed = MagnetParser.Parse(magnetUri);
        // A blank or missing display name becomes "stub magnet". The cache path is cacheDirectory
        // joined with "<infoHash>.torrent".
        var metadata = NextTorrentMetadata ?? new TorrentFileMetadata(
            parsed.InfoHash,
            string.IsNullOrWhiteSpace(parsed.DisplayName) ? "stub magnet" : parsed.DisplayName!,
            123,
            Array.Empty<TaskFileRecord>(),
            Path.Combine(cacheDirectory, parsed.InfoHash + ".torrent"),
            magnetUri);
        return Task.FromResult(metadata);
    }

    public Task<TorrentFileMetadata> PrepareTorrentFileAsync(
        string torrentUriOrPath,
        string cacheDirectory,
        CancellationToken ct = default)
    {
        // The hash comes from the input string itself; when the string contains no 40-character
        // hex run, this fixed value is used.
        var hash = TryFindHash(torrentUriOrPath) ?? "0011223344556677889900112233445566778899";
        var metadata = NextTorrentMetadata ?? new TorrentFileMetadata(
            hash,
            "stub torrent",
            123,
            Array.Empty<TaskFileRecord>(),
            Path.Combine(cacheDirectory, hash + ".torrent"),
            torrentUriOrPath);
        return Task.FromResult(metadata);
    }

    private static string? TryFindHash(string value)
    {
        // The pattern is unanchored, so the first 40 hex characters anywhere in the string match.
        // For example, a 41-character hex run yields its first 40 characters, lowercased.
        var match = Regex.Match(value, "[0-9a-fA-F]{40}");
        return match.Success ? match.Value.ToLowerInvariant() : null;
    }

    public async Task<IMagTorrentSession> StartAsync(string infoHash, string magnetUri, string savePath, CancellationToken ct = default)
    {
        if (StartDelay > TimeSpan.Zero)
            await Task.Delay(StartDelay, ct);
        var session = new StubMagTorrentSession(infoHash, magnetUri, savePath);
        StartedSessions.Add(session);
        return session;
    }

    public async Task<IMagTorrentSession> StartMagnetSessionAsync(
        string infoHash,
        string magnetUri,
        string savePath,
        CancellationToken ct = default)
    {
        // Counted before StartAsync runs, so a start that is cancelled during the delay is still
        // counted.
        DirectMagnetStartCount++;
        return await StartAsync(infoHash, magnetUri, savePath, ct);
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
        if (StartDelay > TimeSpan.Zero)
            await Task.Delay(StartDelay, ct);
        // Recorded only after the delay, so a cancelled call leaves the values from the previous
        // call in place.
        LastVerifyExistingData = verifyExistingData;
        LastPersistedProgressHint = persistedProgressHint;
        var session = new StubMagTorrentSession(metadata.InfoHash, metadata.Source, savePath);
        // Forced seeding replaces the snapshot with progress 1, status "completed" and the
        // metadata's total size. Rates and peer count stay zero.
        if (forceSeeding)
            session.Snapshot = session.Snapshot with { Progress = 1, Status = "completed", TotalBytes = metadata.TotalSize };
        StartedSessions.Add(session);
        return session;
    }

    /// <summary>
    /// The info hash is ignored; every hash gets the same list.
    /// </summary>
    public IReadOnlyList<TaskFileRecord> GetKnownFiles(string infoHash) => KnownFiles;

    public Task DeleteTaskStateAsync(string infoHash, CancellationToken ct = default)
    {
        // No state is removed; the call is only counted and its hash remembered.
        DeleteTaskStateCount++;
        LastDeletedTaskStateHash = infoHash;
        return Task.CompletedTask;
    }
}
