using System.Security.Cryptography;
using System.Text;
using Elvilin.App.Composition;
using Elvilin.App.Config;
using Elvilin.App.Update;
using Elvilin.App.ViewModels;
using Elvilin.BT;
using Elvilin.Core;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Download;
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Tasks;
using TaskStatus = Elvilin.Core.Tasks.TaskStatus;

namespace Elvilin.Tests;

[Collection("server")]
public class AppLogicTests(ServerFixture server) : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The bundled folder holds main.txt and win_melmeno.txt as the remote layer; the default
    /// remote of NewVer=4 is what a failed refresh must leave in force.
    /// </summary>
    private MacConfig Config(string mainTxt, string remoteTxt = "[Update]\nNewVer=4\n")
    {
        var bundled = Directory.CreateDirectory(Path.Combine(_dir.Path, "app")).FullName;
        File.WriteAllText(Path.Combine(bundled, "main.txt"), mainTxt);
        File.WriteAllText(Path.Combine(bundled, "win_melmeno.txt"), remoteTxt);
        return new MacConfig(bundled, Path.Combine(_dir.Path, "cache"));
    }

    private static AppData Data(string vip = "") => new() { MagserverUrl = "http://127.0.0.1:1", VipName = vip, Password = "", DeviceId = "dev" };

    [Fact]
    public async Task RemoteConfigSync_FetchesChecksAndAppliesTheFile_AndAWrongChecksumKeepsTheOldConfig()
    {
        var name = $"remote-{Guid.NewGuid():N}.txt";
        var remote = "[Update]\nNewVer=9\nType=1\n[Url]\nmagserverUrl=http://127.0.0.1:8003\n";
        File.WriteAllText(Path.Combine(server.ConfigDir, name), remote);
        // The digest is taken over the exact UTF-8 bytes written to the file, so any change to
        // remote breaks the good case.
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remote)));
        // {{0}} survives the interpolation as {0}, which string.Format then fills with the
        // checksum.
        var main = $"[Root]\nrootPath={server.Url}/config\nrootFile={name}\nrootFileSha256={{0}}\n";

        var good = Config(string.Format(main, sha));
        Assert.True(await new RemoteConfigService(good, configDirectory: Path.Combine(_dir.Path, "cache")).RefreshAsync());
        Assert.Equal(9, good.GetInt("Update", "NewVer", 0));
        Assert.Equal(remote, File.ReadAllText(good.RemotePath));
        var appData = Data();
        Assert.True(RuntimeConfigSynchronizer.ApplyMagserverUrl(good, appData));
        Assert.Equal("http://127.0.0.1:8003", appData.MagserverUrl);

        // Both configs share the cache folder, so the good file is removed first; otherwise the
        // bad case could read it back.
        File.Delete(good.RemotePath);
        // A checksum that does not match the served file must leave NewVer at the bundled 4 and
        // write nothing to the cache.
        var bad = Config(string.Format(main, new string('0', 64)));
        Assert.False(await new RemoteConfigService(bad, configDirectory: Path.Combine(_dir.Path, "cache")).RefreshAsync());
        Assert.Equal(4, bad.GetInt("Update", "NewVer", 0));
        Assert.False(File.Exists(bad.RemotePath));
    }

    [Fact]
    public void MacConfig_LayersTheRemoteOverMain_AndRefusesTextOutsideSections()
    {
        var config = Config("[Url]\nmagserverUrl=http://a\nloginUrl=http://a/login?x=1\n[SetList]\nname:vip|url:vipUrl\n", "[Url]\nmagserverUrl=http://b\n[Download]\nhttp://b/appconfig.txt|0|\n");

        Assert.Equal("http://b", config.GetUrl("magserverUrl"));
        Assert.Equal(["name:vip|url:vipUrl"], config.GetSectionLines("SetList"));
        // loginUrl already has a query, so the extra parameters join with &; a key missing from
        // both layers gives "" as the next line shows.
        Assert.Equal("http://a/login?x=1&vipName=bob&deviceId=dev&page=p", config.GetVipUrl("loginUrl", Data("bob"), "p", "", "", ""));
        Assert.Equal("", config.GetVipUrl("rechargeUrl", Data("bob"), "p", "", "", ""));
        // Text before the first section is refused, and the issue names the offending line.
        Assert.False(MacConfig.TryValidateRemoteConfigText("key=value\n[Url]\n", out var issue));
        Assert.Contains("line 1", issue);
        Assert.True(config.TryApplyAppConfig("[Url]\nmagserverUrl=http://c\n"));
        Assert.Equal("http://c", config.GetUrl("magserverUrl"));
    }

    [Fact]
    public void UpdateService_PromptsForANewerVersionWithAPositiveType_NotForTheSameOrTypeZero_UnlessAsked()
    {
        // The same version reports IsLatest; a newer version with Type 0 prompts only on a manual
        // check, and then with Type 0.
        Assert.Equal((true, 2, false), Decide(5, 2));
        Assert.Equal((false, 0, true), Decide(4, 0));
        Assert.Equal((false, 0, false), Decide(5, 0));
        Assert.Equal((true, 0, false), Decide(5, 0, manual: true));

        (bool, int, bool) Decide(int version, int type, bool manual = false)
        {
            var d = new UpdateService(Config($"[Update]\nNewVer={version}\nType={type}\n", "[Update]\n")).Check(manual);
            return (d.ShouldPrompt, d.Type, d.IsLatest);
        }
    }

    [Fact]
    public void ShellTabs_ShowTheChatTabOnlyToSupportUsers()
    {
        // Only "kefu" is in serviceList, so only that user gets the chat tab.
        var config = Config("[TalkSupport]\nserviceList=kefu:客服\n[HomeTabs]\nname:home|text:首页|icon:house\nname:download|text:x|icon:arrow.down.circle\nname:chat|text:聊天|icon:message\n");
        var client = server.NewClient();
        var dm = new DownloadManager(client, new HeartbeatScheduler(client), new StubMagTorrentEngine(), new TaskPersistence(Path.Combine(_dir.Path, "t.db")),
            new TaskSidecarStore(), _dir.Path, new WalletDisplayProjection());

        var support = new ShellViewModel(config, dm, Data("kefu"));
        var plain = new ShellViewModel(config, dm, Data("alice"));

        // myResources is added after download even though the config does not list it.
        Assert.Equal(["home", "download", "myResources", "chat"], support.Tabs.Select(t => t.Name));
        Assert.Equal(["home", "download", "myResources"], plain.Tabs.Select(t => t.Name));
        // The download tab's title comes from the app, not from the configured text "x".
        Assert.Equal("下载任务", support.Tabs[1].ToString());
    }

    [Fact]
    public async Task DownloadTabBadge_FollowsATasksStatus_ToZeroWhenTheDownloadCompletes()
    {
        var client = await server.SignedInClientAsync();
        File.WriteAllBytes(Path.Combine(server.ConfigDir, "badge.bin"), new byte[200_000]);
        var dm = new DownloadManager(client, new HeartbeatScheduler(client), new StubMagTorrentEngine(), new TaskPersistence(Path.Combine(_dir.Path, "t.db")),
            new TaskSidecarStore(), _dir.Path, new WalletDisplayProjection());
        var shell = new ShellViewModel(Config("[HomeTabs]\nname:download|text:x|icon:arrow.down.circle\n"), dm, Data());
        var badges = new List<int>();
        // Every property change records the badge, so the exact list [1, 0] also rules out
        // repeated or extra values.
        shell.Tabs[0].PropertyChanged += (_, _) => badges.Add(shell.Tabs[0].BadgeCount);

        var task = (await dm.QueueHttpWithResultAsync(server.Url + "/config/badge.bin", _dir.Path)).TaskRecord;
        for (var i = 0; i < 100 && task.Status != TaskStatus.Completed; i++) { dm.RefreshLiveProgress(); await Task.Delay(100); }

        Assert.Equal([1, 0], badges);
    }

    [Fact]
    public void ChatHostContext_TakesTheWebSocketUrl_OrBuildsItFromServerAndPort()
    {
        Assert.Equal("ws://chat.example:9000/ws", new ElvilinChatHostContext(Data(), Config("[TalkSupport]\nChatWSUrl=ws://chat.example:9000/ws\n")).WebSocketUrl.ToString());
        // Without ChatWSUrl the port is the configured one plus 10: 8010 gives 8020.
        Assert.Equal("ws://chathost:8020/ws", new ElvilinChatHostContext(Data(), Config("[TalkSupport]\nchatServer=chathost\nport=8010\n")).WebSocketUrl.ToString());
    }
}
