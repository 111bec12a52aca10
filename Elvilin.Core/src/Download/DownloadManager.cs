/*
 * Keeps the app's download tasks: one record per id in _records and in the UI-bound _tasks list,
 * one running session per id in _sessions, and every change saved through TaskPersistence.
 * Queueing waits for the one-time restore, skips ids that already exist under _queueGate, saves
 * the new record and starts it when ShouldRun allows. StartSessionAsync picks an HTTP, .torrent or
 * magnet session, Attach registers it with the heartbeat, and RefreshLiveProgress copies each
 * session's snapshot into its record. Record changes go through OnUiAsync onto the attached UI
 * context.
 */
using System.Collections.ObjectModel;
using Elvilin.Core.Api;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Network;
using Elvilin.Core.Tasks;
using TaskStatus = Elvilin.Core.Tasks.TaskStatus;

namespace Elvilin.Core.Download;

/// <summary>
/// Owns the download tasks: one per info hash (or Mag-ID for HTTP), persisted in TaskPersistence,
/// each running as an engine session that reports to the heartbeat. .torrent files are cached in
/// the download folder's .melmeno/torrents, beside its portable task index.
/// </summary>
public sealed class DownloadManager
{
    private readonly MagServiceClient _client;
    private readonly HeartbeatScheduler _heartbeat;
    private readonly IMagTorrentEngine _engine;
    private readonly TaskPersistence _persistence;
    private readonly TaskSidecarStore _sidecars;
    private string _downloadDirectory;
    private readonly WalletDisplayProjection _wallet;
    private readonly ObservableCollection<TorrentTaskRecord> _tasks = [];
    /// <summary>
    /// Lookup by id, ignoring case, guarded by locking the dictionary itself; _tasks is its
    /// UI-facing mirror and changes only through OnUiAsync.
    /// </summary>
    private readonly Dictionary<string, TorrentTaskRecord> _records = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Running sessions by id, guarded by their own lock; a task without an entry here is not
    /// running.
    /// </summary>
    private readonly Dictionary<string, IMagTorrentSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Makes the find-then-add in QueueAsync one step, so two concurrent queues of the same id
    /// create only one task.
    /// </summary>
    private readonly SemaphoreSlim _queueGate = new(1, 1);
    private readonly object _initGate = new();
    /// <summary>
    /// The single restore run that every InitializeAsync call returns.
    /// </summary>
    private Task? _initTask;
    /// <summary>
    /// Carries the portable entry being imported down to QueueAsync through the async call chain;
    /// each async flow sees its own value.
    /// </summary>
    private static readonly AsyncLocal<PortableTaskEntry?> Importing = new();
    private SynchronizationContext? _ui;
    /// <summary>
    /// Tagged with the wallet's date, so TodayEarned shows 0 once that date moves on.
    /// </summary>
    private (string Date, double Earned) _todayEarned = ("", 0);

    public DownloadManager(MagServiceClient client, HeartbeatScheduler heartbeat, IMagTorrentEngine engine, TaskPersistence persistence,
        TaskSidecarStore sidecars, string downloadDirectory, WalletDisplayProjection walletProjection)
    {
        _client = client;
        _heartbeat = heartbeat;
        _engine = engine;
        _persistence = persistence;
        _sidecars = sidecars;
        _downloadDirectory = downloadDirectory;
        _wallet = walletProjection;
        Tasks = new(_tasks);
        // Balance items committed by the heartbeat update each task's earnings at once, and each
        // successful heartbeat also fetches the full balance.
        _heartbeat.BalanceItemsCommitted += (items, _) => { ApplyBalanceItems(items); return Task.CompletedTask; };
        _heartbeat.HeartbeatSucceeded += async ct => await RefreshBalanceAsync(ct).ConfigureAwait(false);
    }

    public ReadOnlyObservableCollection<TorrentTaskRecord> Tasks { get; }
    public event Action<TorrentTaskRecord>? TaskCompleted;
    public event Action<DownloadPreparationState>? PreparationStateChanged;
    /// <summary>
    /// Starts as "preparing, 0 of 0" until the restore reports counts.
    /// </summary>
    public DownloadPreparationState PreparationState { get; private set; } = new(true, 0, 0);

    public double DisplayedWalletBalance => _wallet.Snapshot.DisplayedBalance;
    public double TodaySpent => _wallet.Snapshot.DisplayedTodaySpent;
    public double TodayEarned => _todayEarned.Date == _wallet.Snapshot.ChinaDate ? _todayEarned.Earned : 0;
    public double WalletBalanceConfirmed { get; private set; }
    public double WalletPendingNet { get; private set; }
    public double WithdrawableBalance { get; private set; }
    public bool CanPublishResource { get; private set; }

    /// <summary>
    /// Follows _downloadDirectory, so it moves when ImportFromDownloadDirectoryAsync switches
    /// folders.
    /// </summary>
    private string CacheDirectory => TaskSidecarStore.TorrentDirectory(_downloadDirectory);
    private AppData AppData => _client.AppData;

    /// <summary>Collection changes are raised on this context (the UI thread) from then on.</summary>
    public void AttachUiContext(SynchronizationContext? context) => _ui = context;

    /// <summary>Loads and restarts the saved tasks once; later and concurrent calls share that run.</summary>
    public Task InitializeAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Only the first caller's progress reporter is used; later callers get the same task,
        // finished or not.
        lock (_initGate) return _initTask ??= RestoreAsync(progress);
    }

    private async Task RestoreAsync(IProgress<string>? progress)
    {
        SetPreparation(new(true, 0, 0));
        try
        {
            progress?.Report("正在读取下载任务…");
            await _persistence.InitializeAsync().ConfigureAwait(false);
            var saved = await _persistence.LoadAllAsync().ConfigureAwait(false);
            // Every saved task is listed before any is started, so the UI shows them all while the
            // slow starts run.
            foreach (var record in saved) Track(record);
            SetPreparation(new(true, saved.Count, 0));
            var done = 0;
            foreach (var record in saved)
            {
                progress?.Report($"正在恢复任务 {done + 1}/{saved.Count}：{record.DisplayName}");
                // Each task that ShouldRun allows is started with a data check, one after another.
                // For example, with 3 saved tasks the state moves 0/3, 1/3, 2/3, 3/3.
                if (ShouldRun(record)) await StartSessionAsync(record, verify: true).ConfigureAwait(false);
                SetPreparation(new(true, saved.Count, ++done));
            }
        }
        finally
        {
            // Runs even when loading fails, so the app leaves the preparing state; after a failed
            // load the counts stay 0.
            SetPreparation(new(false, PreparationState.Total, PreparationState.Total));
        }
    }

    // ---- queueing ----

    public async Task<TorrentTaskRecord> QueueMagnetAsync(string magnetUri, string savePath) => (await QueueMagnetWithResultAsync(magnetUri, savePath).ConfigureAwait(false)).TaskRecord;

    /// <summary>
    /// Convenience forms that keep only the record from the result.
    /// </summary>
    public async Task<TorrentTaskRecord> QueueTorrentFileAsync(string torrentUriOrPath, string savePath, string category = "")
        => (await QueueTorrentFileWithResultAsync(torrentUriOrPath, savePath, category).ConfigureAwait(false)).TaskRecord;

    public async Task<TorrentTaskRecord> QueueHttpAsync(string url, string savePath) => (await QueueHttpWithResultAsync(url, savePath).ConfigureAwait(false)).TaskRecord;

    public Task<QueueTaskResult> QueueMagnetWithResultAsync(string magnetUri, string savePath, string category = "")
    {
        // The magnet is parsed before QueueAsync, so an invalid link never reaches the queue.
        var parsed = MagnetParser.Parse(magnetUri);
        // LocalTorrentPath names the cache file under the hash; StartSessionAsync uses it only
        // once that file exists and runs a magnet session before then.
        return QueueAsync(parsed.InfoHash, () => Task.FromResult(NewRecord(parsed.InfoHash, parsed.DisplayName ?? parsed.InfoHash, savePath, category) with
        {
            MagnetUri = magnetUri.Trim(),
            LocalTorrentPath = Path.Combine(CacheDirectory, parsed.InfoHash + ".torrent")
        }));
    }

    /// <summary>The path may be a local .torrent file or an http(s) URL of one.</summary>
    public async Task<QueueTaskResult> QueueTorrentFileWithResultAsync(string torrentUriOrPath, string savePath, string category = "")
    {
        // Metadata is prepared before queueing, so an unreadable or invalid .torrent throws before
        // any record exists; the file is cached even when the task turns out to be a duplicate.
        var metadata = await _engine.PrepareTorrentFileAsync(torrentUriOrPath, CacheDirectory).ConfigureAwait(false);
        // The record also gets a magnet URI built from the hash and the escaped name.
        return await QueueAsync(metadata.InfoHash, () => Task.FromResult(NewRecord(metadata.InfoHash, metadata.Name, savePath, category) with
        {
            MagnetUri = $"magnet:?xt=urn:btih:{metadata.InfoHash}&dn={Uri.EscapeDataString(metadata.Name)}",
            LocalTorrentPath = metadata.TorrentPath,
            Files = metadata.Files,
            TotalSize = metadata.TotalSize
        })).ConfigureAwait(false);
    }

    public async Task<QueueTaskResult> QueueTorrentBytesWithResultAsync(byte[] torrentBytes, string nameHint, string savePath)
    {
        // A unique temporary file lets the bytes go through the same path-based route; the task
        // keeps the cached copy under its hash, not this file.
        var path = Path.Combine(Path.GetTempPath(), $"elvilin-{Guid.NewGuid():N}.torrent");
        await File.WriteAllBytesAsync(path, torrentBytes).ConfigureAwait(false);
        try
        {
            return await QueueTorrentFileWithResultAsync(path, savePath).ConfigureAwait(false);
        }
        finally
        {
            // Deleted whether queueing succeeded or failed.
            File.Delete(path);
        }
    }

    public Task<QueueTaskResult> QueueHttpWithResultAsync(string url, string savePath, string category = "")
    {
        // Only absolute http or https URLs are accepted; anything else throws FormatException
        // before queueing.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new FormatException("只支持 http(s) 下载链接。");
        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        // The id comes from the absolute URI through HttpDownloadSession.MagId.
        var id = HttpDownloadSession.MagId(uri.AbsoluteUri);
        return QueueAsync(id, () => Task.FromResult(NewRecord(id, name.Length > 0 ? name : uri.Host, savePath, category) with
        {
            DownloadUrl = uri.AbsoluteUri,
            DownloadTypeValue = DownloadType.Http
        }));
    }

    private async Task<QueueTaskResult> QueueAsync(string id, Func<Task<TorrentTaskRecord>> create)
    {
        // Waits for the restore so saved tasks are known before checking for duplicates.
        await InitializeAsync().ConfigureAwait(false);
        TorrentTaskRecord record;
        await _queueGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A task with the same id is returned with AlreadyExists true, and create is not
            // called.
            if (Find(id) is { } existing) return new QueueTaskResult(existing, true);
            record = await create().ConfigureAwait(false);
            // An entry imported from a portable index keeps the status and progress it has there.
            if (Importing.Value is { } entry) (record.Status, record.Progress) = (entry.Status, entry.Progress);
            Track(record);
            // The record is saved while the gate is still held.
            await SaveAsync(record).ConfigureAwait(false);
        }
        finally
        {
            _queueGate.Release();
        }
        AppLog.Info("download", $"queued hash={id} type={record.DownloadTypeValue}");
        // Starting happens outside the gate, so a slow start does not hold up other queueing.
        if (ShouldRun(record)) await StartSessionAsync(record, verify: true).ConfigureAwait(false);
        return new QueueTaskResult(record, false);
    }

    /// <summary>
    /// New tasks start as FetchingMetadata, which ShouldRun always starts, and take the owner and
    /// upload mode from the current app data.
    /// </summary>
    private TorrentTaskRecord NewRecord(string id, string name, string savePath, string category) => new()
    {
        InfoHash = id,
        Name = name,
        MagnetUri = "",
        DownloadUrl = "",
        LocalTorrentPath = "",
        AddedDate = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        Category = category ?? "",
        OwnerUserId = AppData.VipName,
        LocalSavePath = savePath,
        UploadModeValue = AppData.UploadMode,
        Status = TaskStatus.FetchingMetadata
    };

    // ---- task actions ----

    public async Task PauseAsync(string infoHash)
    {
        if (Find(infoHash) is not { } record) return;
        // Without a running session the task is only marked paused.
        if (SessionOf(infoHash) is { } session) await session.PauseAsync().ConfigureAwait(false);
        await OnUiAsync(() => record.Status = TaskStatus.Paused).ConfigureAwait(false);
        await SaveAsync(record).ConfigureAwait(false);
    }

    public async Task ResumeAsync(string infoHash)
    {
        if (Find(infoHash) is not { } record) return;
        // A live session is resumed in place; otherwise a new one is started with a data check.
        if (SessionOf(infoHash) is { } session)
        {
            await session.ResumeAsync().ConfigureAwait(false);
            ApplySnapshot(record, session.GetProgressSnapshot());
        }
        else
        {
            await StartSessionAsync(record, verify: true).ConfigureAwait(false);
        }
        await SaveAsync(record).ConfigureAwait(false);
    }

    public async Task RemoveAsync(string infoHash, bool deleteFiles)
    {
        if (Find(infoHash) is not { } record) return;
        // The session is stopped before the engine state, the saved record and the list entry are
        // removed.
        await StopSessionAsync(infoHash).ConfigureAwait(false);
        // Paths are collected before anything is removed.
        var files = KnownFilePaths(record);
        // HTTP tasks have no torrent engine state.
        if (record.DownloadTypeValue != DownloadType.Http) await _engine.DeleteTaskStateAsync(infoHash).ConfigureAwait(false);
        await _persistence.DeleteAsync(infoHash).ConfigureAwait(false);
        lock (_records) _records.Remove(infoHash);
        await OnUiAsync(() =>
        {
            var index = IndexOf(infoHash);
            if (index >= 0) _tasks.RemoveAt(index);
        }).ConfigureAwait(false);
        // Files are deleted only on request and only after the task is gone from the list;
        // failures are logged, not thrown.
        if (deleteFiles) DeleteFiles(record, files);
        AppLog.Info("download", $"removed hash={infoHash} files={(deleteFiles ? files.Count : 0)}");
    }

    public async Task RecheckAsync(string infoHash)
    {
        if (Find(infoHash) is not { } record) return;
        if (SessionOf(infoHash) is { } session)
        {
            // CheckState shows the check while it runs and is reset in the finally block even when
            // the check fails.
            await OnUiAsync(() => record.CheckState = TaskCheckState.Checking).ConfigureAwait(false);
            try { await session.RecheckAsync().ConfigureAwait(false); }
            finally { await OnUiAsync(() => record.CheckState = TaskCheckState.None).ConfigureAwait(false); }
            ApplySnapshot(record, session.GetProgressSnapshot());
        }
        else
        {
            // Without a session, a recheck is a fresh start that verifies the data on disk.
            await StartSessionAsync(record, verify: true).ConfigureAwait(false);
        }
        await SaveAsync(record).ConfigureAwait(false);
    }

    /// <summary>Throws the task's data away and downloads it again.</summary>
    public async Task RedownloadAsync(string infoHash)
    {
        if (Find(infoHash) is not { } record) return;
        // The session is stopped and the engine state cleared before the files are deleted.
        await StopSessionAsync(infoHash).ConfigureAwait(false);
        var files = KnownFilePaths(record);
        if (record.DownloadTypeValue != DownloadType.Http) await _engine.DeleteTaskStateAsync(infoHash).ConfigureAwait(false);
        DeleteFiles(record, files);
        await OnUiAsync(() =>
        {
            // Progress goes back to zero while the known total size is kept.
            record.UpdateLiveProgress(0, record.TotalSize, 0, 0, 0);
            record.Notes = "";
            record.Status = TaskStatus.FetchingMetadata;
        }).ConfigureAwait(false);
        // No data check, because the data has just been deleted.
        await StartSessionAsync(record, verify: false).ConfigureAwait(false);
        await SaveAsync(record).ConfigureAwait(false);
    }

    public async Task SetAccelerateAsync(string infoHash, bool enabled)
    {
        if (Find(infoHash) is not { } record) return;
        // The flag is stored on the record, so a later StartSessionAsync reapplies it.
        await OnUiAsync(() => record.AccelerateEnabled = enabled).ConfigureAwait(false);
        if (SessionOf(infoHash) is { } session) await session.SetAccelerateModeAsync(enabled).ConfigureAwait(false);
        await SaveAsync(record).ConfigureAwait(false);
    }

    public TorrentRuntimeDetails? GetRuntimeDetails(string infoHash) => SessionOf(infoHash)?.GetRuntimeDetails();

    /// <summary>
    /// Checks that a finished task's files are still on disk; a missing one puts the task in error
    /// with the reason in Notes. Null when there is no such task.
    /// </summary>
    public async Task<TorrentTaskRecord?> CheckLocalFilesAsync(string infoHash)
    {
        if (Find(infoHash) is not { } record) return null;
        // Only Completed or Seeding tasks are checked; other tasks are returned as they are.
        if (record.Status is not (TaskStatus.Completed or TaskStatus.Seeding)) return record;
        // Stops at the first missing file, which is the one named in Notes.
        var missing = KnownFilePaths(record).FirstOrDefault(p => !File.Exists(p));
        if (missing is null) return record;
        await StopSessionAsync(infoHash).ConfigureAwait(false);
        await OnUiAsync(() =>
        {
            record.Status = TaskStatus.Error;
            record.Notes = "本地文件缺失：" + missing;
        }).ConfigureAwait(false);
        await SaveAsync(record).ConfigureAwait(false);
        return record;
    }

    /// <summary>Publisher seeding: checks the data against the .torrent and seeds it; a failed check puts the task in error and throws.</summary>
    public async Task EnsureSeedingAsync(string infoHash)
    {
        // Unlike the other actions, an unknown id throws here.
        if (Find(infoHash) is not { } record) throw new InvalidOperationException("任务不存在：" + infoHash);
        // Any running session is stopped, so the task reruns from its .torrent with the seeding
        // check.
        await StopSessionAsync(infoHash).ConfigureAwait(false);
        try
        {
            var metadata = await _engine.PrepareTorrentFileAsync(record.LocalTorrentPath, CacheDirectory).ConfigureAwait(false);
            // forceSeeding hashes the data and throws when it is incomplete, which leads to the
            // catch below.
            var session = await _engine.StartTorrentFileAsync(metadata, record.LocalSavePath, forceSeeding: true, uploadModeOverride: record.UploadModeValue).ConfigureAwait(false);
            Attach(record, session);
            await OnUiAsync(() => record.Notes = "").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The task goes into Error with the reason and the exception is rethrown; cancellation
            // skips this and only propagates.
            await FailAsync(record, ex.Message).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // The record is saved on success, failure and cancellation alike.
            await SaveAsync(record).ConfigureAwait(false);
        }
    }

    public async Task SetUploadModeAsync(string mode)
    {
        // Works on a copy of the records, one task at a time, awaiting each.
        foreach (var record in Snapshot())
        {
            await OnUiAsync(() => record.UploadModeValue = mode).ConfigureAwait(false);
            if (SessionOf(record.InfoHash) is { } session)
            {
                // "disabled" also ends the seeding of finished tasks, which are then completed.
                if (mode == UploadMode.Disabled && record.Progress >= 1)
                {
                    // The session is stopped, not switched, and the task is marked Completed.
                    await StopSessionAsync(record.InfoHash).ConfigureAwait(false);
                    await OnUiAsync(() => record.Status = TaskStatus.Completed).ConfigureAwait(false);
                }
                else await session.SetUploadModeAsync(mode).ConfigureAwait(false);
            }
            else if (ShouldRun(record))
            {
                // A task without a session is started when the new mode lets it run, such as a
                // finished torrent once uploads are on again.
                await StartSessionAsync(record, verify: true).ConfigureAwait(false);
            }
            await SaveAsync(record).ConfigureAwait(false);
        }
    }

    // ---- progress ----

    public LiveProgressAggregate RefreshLiveProgress()
    {
        // Only sessions that are downloading, fetching metadata or seeding add to the totals and
        // the active count, but every running session's snapshot is applied to its record.
        double down = 0, up = 0;
        int peers = 0, active = 0;
        foreach (var (record, session) in RunningSessions())
        {
            var snapshot = session.GetProgressSnapshot();
            ApplySnapshot(record, snapshot);
            if (snapshot.Status is TaskStatus.Downloading or TaskStatus.FetchingMetadata or TaskStatus.Seeding)
            {
                active++;
                down += snapshot.DownloadRateBytesPerSec;
                up += snapshot.UploadRateBytesPerSec;
                peers += snapshot.ConnectedPeers;
            }
        }
        return new LiveProgressAggregate(down, up, peers, active);
    }

    /// <summary>Record changes are raised on the UI context, where the list binds to them.</summary>
    private void ApplySnapshot(TorrentTaskRecord record, TaskProgressSnapshot snapshot) => _ = OnUiAsync(() =>
    {
        // Computed before the update, so TaskCompleted fires only on the change from unfinished to
        // finished.
        var wasDone = record.Progress >= 1 || record.Status is TaskStatus.Completed or TaskStatus.Seeding;
        // A snapshot size of 0, as for a magnet before metadata, keeps the record's known size.
        record.UpdateLiveProgress(snapshot.Progress, snapshot.TotalBytes > 0 ? snapshot.TotalBytes : record.TotalSize,
            snapshot.DownloadRateBytesPerSec, snapshot.UploadRateBytesPerSec, snapshot.ConnectedPeers);
        // CheckState follows the session, showing Checking while MonoTorrent is hashing.
        record.CheckState = snapshot.IsVerifyingExistingData ? TaskCheckState.Checking : TaskCheckState.None;
        record.Status = snapshot.Status;
        // With upload off, a finished torrent is completed, not seeding, and its session stops.
        if (snapshot.Status == TaskStatus.Seeding && record.UploadModeValue == UploadMode.Disabled)
        {
            record.Status = TaskStatus.Completed;
            // The stop is started without waiting for it, since this runs inside a UI callback.
            _ = StopSessionAsync(record.InfoHash);
        }
        // An HTTP session's error text is shown in the task's Notes.
        if (SessionOf(record.InfoHash) is HttpDownloadSession { Error: { } error }) record.Notes = error;
        // For example, a record at 0.99 and Downloading that gets a 1.0 Seeding snapshot is saved
        // and raises TaskCompleted once; later snapshots see it already done.
        if (!wasDone && (snapshot.Progress >= 1 || snapshot.Status is TaskStatus.Completed or TaskStatus.Seeding))
        {
            _ = SaveAsync(record);
            TaskCompleted?.Invoke(record);
        }
    });

    // ---- wallet ----

    /// <summary>Reads the account's balance; false when there is no account or the call failed.</summary>
    public async Task<bool> RefreshBalanceAsync(CancellationToken ct = default)
    {
        // Returns false without calling the service when there are no account credentials.
        if (!AppData.HasBrowserProxyCredentials) return false;
        var result = await _client.GetUserBalanceAsync(ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is not { } balance) return false;
        // The service's balance and today's spending replace the displayed figures.
        _wallet.ApplyAuthoritative(AppData.VipName, balance.WalletBalance, balance.TodaySpent);
        WalletBalanceConfirmed = balance.WalletBalanceConfirmed;
        WalletPendingNet = balance.PendingNet;
        WithdrawableBalance = balance.WithdrawableBalance;
        CanPublishResource = balance.CanPublishResource;
        // Items are converted to heartbeat items, so both sources go through ApplyBalanceItems.
        ApplyBalanceItems(balance.Items.Select(i => new HeartbeatBalanceItem { InfoHash = i.InfoHash, Earned = i.Earned, Spent = i.Spent }).ToList());
        return true;
    }

    private void ApplyBalanceItems(IReadOnlyList<HeartbeatBalanceItem> items)
    {
        var today = _wallet.Snapshot.ChinaDate;
        foreach (var item in items)
        {
            // Items for ids with no task here are ignored.
            if (Find(item.InfoHash) is not { } record) continue;
            // Only growth past the task's stored earnings counts toward today; for example, stored
            // 3.0 with item 5.5 adds 2.5, and an item of 2.0 adds nothing.
            var earned = Math.Max(0, item.Earned - record.CurrencyEarned);
            // On a new day the total restarts from this item's growth.
            _todayEarned = _todayEarned.Date == today ? (today, _todayEarned.Earned + earned) : (today, earned);
            _ = OnUiAsync(() =>
            {
                record.CurrencyEarned = item.Earned;
                record.CurrencySpent = item.Spent;
            });
        }
    }

    // ---- account, exit, portable index ----

    /// <summary>Sends the last heartbeat and stops every session; tasks and files stay, paused.</summary>
    public async Task PrepareForAccountLogoutAsync(CancellationToken ct = default)
    {
        // The last heartbeat is sent first, so traffic counted before the stop still reaches the
        // service.
        await FlushHeartbeatAsync(ct).ConfigureAwait(false);
        foreach (var (record, _) in RunningSessions())
        {
            await StopSessionAsync(record.InfoHash).ConfigureAwait(false);
            // Active tasks become Paused, so the next restore does not start them.
            if (record.Status is TaskStatus.Downloading or TaskStatus.FetchingMetadata or TaskStatus.Seeding)
                await OnUiAsync(() => record.Status = TaskStatus.Paused).ConfigureAwait(false);
            await SaveAsync(record).ConfigureAwait(false);
        }
    }

    /// <summary>Stops every session before exit; the saved states let the next start restore them.</summary>
    public async Task ShutdownAsync()
    {
        // Unlike logout, statuses are kept, so the next restore's ShouldRun starts the same tasks
        // again.
        await FlushHeartbeatAsync(default).ConfigureAwait(false);
        foreach (var (record, _) in RunningSessions())
        {
            await StopSessionAsync(record.InfoHash).ConfigureAwait(false);
            await SaveAsync(record).ConfigureAwait(false);
        }
    }

    /// <summary>Writes .melmeno/tasks.txt in the download folder.</summary>
    public Task WritePortableTaskSummaryAsync() => _sidecars.WriteAsync(_downloadDirectory, Snapshot());

    /// <summary>
    /// Queues the tasks of a download folder's portable index that aren't tasks yet. It is called
    /// when the download folder changes, so that folder takes the index and the .torrent cache from
    /// then on.
    /// </summary>
    public async Task<int> ImportFromDownloadDirectoryAsync(string directory)
    {
        // The folder is switched before queueing, so the cache directory and new tasks already use
        // it.
        _downloadDirectory = directory;
        var imported = 0;
        foreach (var entry in await _sidecars.ReadAsync(directory).ConfigureAwait(false))
        {
            // Tasks that already exist are skipped and not counted.
            if (Find(entry.InfoHash) is not null) continue;
            // Set before queueing, so QueueAsync copies the entry's status and progress onto the
            // new record.
            Importing.Value = entry;
            // A save folder that no longer exists falls back to the imported directory.
            var savePath = Directory.Exists(entry.SavePath) ? entry.SavePath : directory;
            var torrent = Path.Combine(TaskSidecarStore.TorrentDirectory(directory), entry.InfoHash + ".torrent");
            try
            {
                // HTTP entries use their URL, torrents cached in the folder use the .torrent file,
                // and the rest are queued as magnets from the entry's source.
                var result = entry.DownloadType == DownloadType.Http ? await QueueHttpWithResultAsync(entry.Source, savePath).ConfigureAwait(false)
                    : File.Exists(torrent) ? await QueueTorrentFileWithResultAsync(torrent, savePath).ConfigureAwait(false)
                    : await QueueMagnetWithResultAsync(entry.Source, savePath).ConfigureAwait(false);
                // Only newly created tasks are counted.
                if (!result.AlreadyExists) imported++;
            }
            catch (Exception ex) when (ex is FormatException or IOException or InvalidDataException or HttpRequestException)
            {
                AppLog.Warn("download", $"import skipped hash={entry.InfoHash}: {ex.Message}");
            }
        }
        return imported;
    }

    // ---- sessions ----

    private static bool ShouldRun(TorrentTaskRecord record)
        => record.Status is TaskStatus.Downloading or TaskStatus.FetchingMetadata
           || (record.Status is TaskStatus.Seeding or TaskStatus.Completed && record.DownloadTypeValue == DownloadType.Torrent && record.UploadModeValue != UploadMode.Disabled);

    private async Task StartSessionAsync(TorrentTaskRecord record, bool verify)
    {
        try
        {
            IMagTorrentSession session;
            if (record.DownloadTypeValue == DownloadType.Http)
            {
                // The file is the save folder joined with the task's name.
                var http = new HttpDownloadSession(record.DownloadUrl, Path.Combine(record.LocalSavePath, record.Name));
                // A completed HTTP task gets no session.
                if (record.Status == TaskStatus.Completed) return;
                await http.ResumeAsync().ConfigureAwait(false);
                session = http;
            }
            else if (!string.IsNullOrEmpty(record.LocalTorrentPath) && File.Exists(record.LocalTorrentPath))
            {
                // A cached .torrent is preferred over the magnet, since it needs no metadata from
                // peers.
                var metadata = await _engine.PrepareTorrentFileAsync(record.LocalTorrentPath, CacheDirectory).ConfigureAwait(false);
                // A stored progress above 0 makes the engine hash-check even when verify is false;
                // after RedownloadAsync resets progress to 0, no check runs.
                session = await _engine.StartTorrentFileAsync(metadata, record.LocalSavePath, uploadModeOverride: record.UploadModeValue,
                    verifyExistingData: verify, persistedProgressHint: record.Progress).ConfigureAwait(false);
            }
            else
            {
                session = await _engine.StartMagnetSessionAsync(record.InfoHash, record.MagnetUri, record.LocalSavePath).ConfigureAwait(false);
            }
            // A new session starts without acceleration, so a task's saved setting is applied
            // again.
            if (record.AccelerateEnabled) await session.SetAccelerateModeAsync(true).ConfigureAwait(false);
            Attach(record, session);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed start leaves the task in Error with the message in Notes, saved.
            // Cancellation is not caught and reaches the caller.
            AppLog.Error("download", $"start failed hash={record.InfoHash}", ex);
            await FailAsync(record, ex.Message).ConfigureAwait(false);
            await SaveAsync(record).ConfigureAwait(false);
        }
    }

    private void Attach(TorrentTaskRecord record, IMagTorrentSession session)
    {
        // Replaces any earlier entry under the same id.
        lock (_sessions) _sessions[record.InfoHash] = session;
        _heartbeat.Register(session);
        // The first snapshot is applied at once, so the record shows the session's state without
        // waiting for the next refresh.
        ApplySnapshot(record, session.GetProgressSnapshot());
    }

    private async Task StopSessionAsync(string infoHash)
    {
        IMagTorrentSession? session;
        // Taken out of the map under the lock before the awaited stop, so a concurrent caller
        // finds no session and does nothing.
        lock (_sessions) _sessions.Remove(infoHash, out session);
        if (session is null) return;
        // Unregistered from the heartbeat before the stop.
        _heartbeat.Unregister(infoHash);
        await session.StopAsync().ConfigureAwait(false);
    }

    private async Task FlushHeartbeatAsync(CancellationToken ct)
    {
        // A failure of this last tick is logged and never stops the shutdown or logout.
        try { await _heartbeat.TickOnceAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Error("download", "final heartbeat failed", ex); }
    }

    // ---- records ----

    private TorrentTaskRecord? Find(string id)
    {
        lock (_records) return _records.GetValueOrDefault(id);
    }

    private IMagTorrentSession? SessionOf(string id)
    {
        lock (_sessions) return _sessions.GetValueOrDefault(id);
    }

    private List<TorrentTaskRecord> Snapshot()
    {
        // A copy, so callers can await while iterating without holding the lock.
        lock (_records) return [.. _records.Values];
    }

    private List<(TorrentTaskRecord, IMagTorrentSession)> RunningSessions()
    {
        // Sessions whose record is gone are left out; the records lock is taken inside the
        // sessions lock here.
        lock (_sessions) return _sessions.Select(s => (Find(s.Key), s.Value)).Where(p => p.Item1 is not null).Select(p => (p.Item1!, p.Value)).ToList();
    }

    /// <summary>Newest first, as TaskPersistence loads them.</summary>
    private void Track(TorrentTaskRecord record)
    {
        lock (_records) _records[record.InfoHash] = record;
        _ = OnUiAsync(() =>
        {
            // An id already in the list is not added twice.
            if (IndexOf(record.InfoHash) >= 0) return;
            var index = 0;
            while (index < _tasks.Count && _tasks[index].AddedDate >= record.AddedDate) index++;
            _tasks.Insert(index, record);
        });
    }

    private int IndexOf(string infoHash)
    {
        for (var i = 0; i < _tasks.Count; i++)
            if (string.Equals(_tasks[i].InfoHash, infoHash, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private List<string> KnownFilePaths(TorrentTaskRecord record)
    {
        // An HTTP task has exactly one file: the save folder joined with its name.
        if (record.DownloadTypeValue == DownloadType.Http) return [Path.Combine(record.LocalSavePath, record.Name)];
        // The record's own file list is used when it has one; otherwise the list the engine
        // learned from metadata is used.
        var files = record.Files.Count > 0 ? record.Files : _engine.GetKnownFiles(record.InfoHash);
        return files.Select(f => Path.Combine(record.LocalSavePath, f.Path)).ToList();
    }

    private static void DeleteFiles(TorrentTaskRecord record, List<string> files)
    {
        foreach (var file in files)
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
                // Folders the task's files leave empty go too, up to the save folder.
                for (var dir = Path.GetDirectoryName(file); dir is not null && dir.Length > record.LocalSavePath.TrimEnd(Path.DirectorySeparatorChar).Length
                     && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
                    Directory.Delete(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure is logged and the next file is still tried.
                AppLog.Warn("download", $"delete failed {file}: {ex.Message}");
            }
        }
    }

    private async Task SaveAsync(TorrentTaskRecord record)
    {
        // Save failures are logged, never thrown, so callers always carry on with their in-memory
        // state.
        try { await _persistence.SaveTaskAsync(record).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Error("download", $"save failed hash={record.InfoHash}", ex); }
    }

    private void SetPreparation(DownloadPreparationState state)
    {
        PreparationState = state;
        PreparationStateChanged?.Invoke(state);
    }

    private Task FailAsync(TorrentTaskRecord record, string reason) => OnUiAsync(() =>
    {
        // Runs through OnUiAsync, so bindings see the status and reason change together on the UI
        // context.
        record.Status = TaskStatus.Error;
        record.Notes = reason;
    });

    /// <summary>Runs on the UI context once one is attached (inline when already there or without one).</summary>
    private Task OnUiAsync(Action action)
    {
        var ui = _ui;
        // Without a UI context, or when already on it, the action runs at once.
        if (ui is null || SynchronizationContext.Current == ui)
        {
            action();
            return Task.CompletedTask;
        }
        // Continuations run asynchronously, so awaiters do not resume inside the UI callback; an
        // exception from the action is returned through the task, and callers that discard it do
        // not see it.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(_ =>
        {
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }
}
