/*
 * Tests DownloadManager with its real heartbeat scheduler, torrent engine and task persistence.
 * Tasks are saved in a tasks.db file under a per-test TempDir, and the in-process server serves as
 * the account and HTTP source. Building a second manager over the same database file acts as a
 * restart: it must restore what the first manager saved. While polling, task records are refreshed
 * from live progress before their status is read.
 */
using Elvilin.BT;
using Elvilin.Core.Api;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Download;
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Network;
using Elvilin.Core.Publish;
using Elvilin.Core.Tasks;
using TaskStatus = Elvilin.Core.Tasks.TaskStatus;

namespace Elvilin.Tests;

[Collection("server")]
public class DownloadManagerTests(ServerFixture server) : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private string Db => Path.Combine(_dir.Path, "tasks.db");
    private string Downloads => Path.Combine(_dir.Path, "downloads");

    /// <summary>
    /// Every manager here gets a one-hour heartbeat interval and its own scheduler, engine and
    /// wallet projection. A restored manager shares only the client, database path and download
    /// folder with the first.
    /// </summary>
    private static DownloadManager NewManager(MagServiceClient client, string db, string downloads) => new(
        client,
        new HeartbeatScheduler(client, TimeSpan.FromHours(1)),
        new MagTorrentEngine(client, client.AppData, factories: null, settingsFactory: () => new MagTorrentEngineOptions(50, 6881, 0, 0, false, false)),
        new TaskPersistence(db),
        new TaskSidecarStore(),
        downloads,
        new WalletDisplayProjection());

    /// <summary>
    /// Live state is pulled into the records on each poll: up to 100 polls 100 ms apart, about 10
    /// seconds.
    /// </summary>
    private static async Task<TorrentTaskRecord> WaitForAsync(DownloadManager dm, string hash, Func<TorrentTaskRecord, bool> done)
    {
        for (var i = 0; i < 100; i++)
        {
            dm.RefreshLiveProgress();
            var task = dm.Tasks.Single(t => t.InfoHash == hash);
            if (done(task)) return task;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    private async Task<(CreatedTorrent Created, string Content)> CreateTorrentAsync()
    {
        var content = Directory.CreateDirectory(Path.Combine(_dir.Path, "publish", "album")).FullName;
        // 70,005 bytes in 16,384-byte pieces make 5 pieces (70,005 / 16,384 ≈ 4.27, rounded up),
        // the count checked after seeding.
        File.WriteAllBytes(Path.Combine(content, "a.bin"), new byte[70_000]);
        File.WriteAllText(Path.Combine(content, "b.txt"), "hello");
        return (await ElvilinTorrentCreator.CreateAsync(content, Path.Combine(_dir.Path, "torrents"), pieceLength: 16384), content);
    }

    [Fact]
    public async Task UploadOff_LeavesAFinishedTorrentCompleted_AndANewManagerDoesNotStartIt()
    {
        var client = await server.SignedInClientAsync();
        var dm = NewManager(client, Db, Downloads);
        var (created, _) = await CreateTorrentAsync();
        // The files already sit in the seed root, so the task comes back already seeding.
        var task = await dm.QueueTorrentFileAsync(created.TorrentPath, created.SeedRoot);
        Assert.Equal(TaskStatus.Seeding, task.Status);

        // Turning upload off moves the finished task to Completed and drops its runtime details.
        // The restored manager keeps it Completed without starting it.
        await dm.SetUploadModeAsync(UploadMode.Disabled);
        var restored = NewManager(client, Db, Downloads);
        await restored.InitializeAsync();

        Assert.Equal(TaskStatus.Completed, task.Status);
        Assert.Null(dm.GetRuntimeDetails(task.InfoHash));
        Assert.Equal(TaskStatus.Completed, Assert.Single(restored.Tasks).Status);
        Assert.Null(restored.GetRuntimeDetails(task.InfoHash));
    }

    [Fact]
    public async Task ImportFromANewFolder_KeepsACompletedHttpEntryCompleted_AndTheIndexFollowsThatFolder()
    {
        var dm = NewManager(await server.SignedInClientAsync(), Db, Downloads);
        var folder = Directory.CreateDirectory(Path.Combine(_dir.Path, "moved", ".melmeno")).Parent!.FullName;
        var url = server.Url + "/config/no-longer-served.bin";
        // Writes one tab-separated entry: task id, type, status, progress, file name, source URL
        // and folder. The URL is not served, so only a status kept at Completed passes the check
        // below.
        File.WriteAllText(Path.Combine(folder, ".melmeno", "tasks.txt"), $"{HttpDownloadSession.MagId(url)}\thttp\tcompleted\t1\tfile.bin\t{url}\t{folder}\n");

        Assert.Equal(1, await dm.ImportFromDownloadDirectoryAsync(folder));
        await Task.Delay(300);
        dm.RefreshLiveProgress();
        await dm.WritePortableTaskSummaryAsync();

        Assert.Equal((TaskStatus.Completed, 1d), (dm.Tasks.Single().Status, dm.Tasks.Single().Progress));
        // The rewritten summary starts with its header line and is written into the imported
        // folder, not the manager's default download folder.
        Assert.StartsWith("# info_hash", File.ReadAllText(Path.Combine(folder, ".melmeno", "tasks.txt")));
        Assert.False(Directory.Exists(Path.Combine(Downloads, ".melmeno")));
    }

    [Fact]
    public async Task HttpDownload_CompletesIsPersisted_AndANewManagerRestoresItAsCompleted()
    {
        var client = await server.SignedInClientAsync();
        var body = new byte[300_000];
        Random.Shared.NextBytes(body);
        File.WriteAllBytes(Path.Combine(server.ConfigDir, "file.bin"), body);
        var dm = NewManager(client, Db, Downloads);
        await dm.InitializeAsync();
        TorrentTaskRecord? completed = null;
        dm.TaskCompleted += t => completed = t;

        var queued = await dm.QueueHttpWithResultAsync(server.Url + "/config/file.bin", Downloads);
        var task = await WaitForAsync(dm, queued.TaskRecord.InfoHash, t => t.Status == TaskStatus.Completed);

        // An HTTP task's id is 32 lowercase hex characters, not the 40 of a torrent info hash.
        Assert.Matches("^[0-9a-f]{32}$", task.InfoHash);
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(Downloads, "file.bin")));
        Assert.Same(task, completed);
        var restored = NewManager(client, Db, Downloads);
        await restored.InitializeAsync();
        Assert.Equal(TaskStatus.Completed, Assert.Single(restored.Tasks).Status);
        Assert.False(restored.PreparationState.IsPreparing);
    }

    [Fact]
    public async Task UnreachableHttpUrl_EndsInTheErrorStatus()
    {
        var dm = NewManager(await server.SignedInClientAsync(), Db, Downloads);
        // Nothing listens on loopback port 1, so the connection fails.
        var queued = await dm.QueueHttpWithResultAsync("http://127.0.0.1:1/missing.bin", Downloads);

        var task = await WaitForAsync(dm, queued.TaskRecord.InfoHash, t => t.Status == TaskStatus.Error);

        Assert.Contains("下载失败", task.Notes);
    }

    [Fact]
    public async Task SameMagnetTwice_GivesAlreadyExists_AndPauseResumeChangeTheStatus()
    {
        var dm = NewManager(await server.SignedInClientAsync(), Db, Downloads);
        const string magnet = "magnet:?xt=urn:btih:3B245504CF5F11BBDBE1201CEA6A6BF45AEE1BC0&dn=demo";

        var first = await dm.QueueMagnetWithResultAsync(magnet, Downloads);
        // The base32 form names the same info hash, so the second call finds the first record.
        var second = await dm.QueueMagnetWithResultAsync("magnet:?xt=urn:btih:HMSFKBGPL4I3XW7BEAOOU2TL6RNO4G6A", Downloads);

        Assert.False(first.AlreadyExists);
        Assert.True(second.AlreadyExists);
        Assert.Same(first.TaskRecord, second.TaskRecord);
        // Without metadata, a magnet task starts in FetchingMetadata, and resume returns it there
        // from Paused.
        Assert.Equal(TaskStatus.FetchingMetadata, first.TaskRecord.Status);
        await dm.PauseAsync(first.TaskRecord.InfoHash);
        Assert.Equal(TaskStatus.Paused, first.TaskRecord.Status);
        await dm.ResumeAsync(first.TaskRecord.InfoHash);
        Assert.Equal(TaskStatus.FetchingMetadata, first.TaskRecord.Status);
    }

    [Fact]
    public async Task PublishedTorrent_VerifiesAndSeeds_AChangedByteFailsTheCheck_AndRemoveDeletesItsFiles()
    {
        var dm = NewManager(await server.SignedInClientAsync(), Db, Downloads);
        var (created, content) = await CreateTorrentAsync();
        var seedRoot = created.SeedRoot;

        var task = await dm.QueueTorrentFileAsync(created.TorrentPath, created.SeedRoot, "");
        await dm.EnsureSeedingAsync(task.InfoHash);

        Assert.Equal((TaskStatus.Seeding, 1d), (task.Status, task.Progress));
        Assert.Equal(5, dm.GetRuntimeDetails(task.InfoHash)!.VerifiedPieces);

        var bytes = File.ReadAllBytes(Path.Combine(content, "a.bin"));
        // Byte 40,000 lies in the third piece (40,000 / 16,384 ≈ 2.44), so flipping one bit there
        // fails verification.
        bytes[40_000] ^= 1;
        File.WriteAllBytes(Path.Combine(content, "a.bin"), bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => dm.EnsureSeedingAsync(task.InfoHash));
        Assert.Equal(TaskStatus.Error, task.Status);

        // Deleting files removes the content folder but leaves the seed root returned by the
        // creator in place.
        await dm.RemoveAsync(task.InfoHash, deleteFiles: true);
        Assert.Empty(dm.Tasks);
        Assert.False(Directory.Exists(content));
        Assert.True(Directory.Exists(seedRoot));
    }
}
