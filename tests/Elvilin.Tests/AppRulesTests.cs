using Elvilin.App.Composition;
using Elvilin.App.Config;
using Elvilin.App.Views;
using Elvilin.App.Views.Home;
using Elvilin.Core.Api;
using Elvilin.Core.Publish;
using Elvilin.Core.Tasks;

namespace Elvilin.Tests;

public class AppRulesTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void PublishedResourceHelpers_MagnetPriceAndTheJoinWithLocalRecords()
    {
        var resource = new PublishedResource { Id = 7, InfoHash = "ABCDEF0123456789ABCDEF0123456789ABCDEF01", Title = "", DisplayName = "Film A", PricingMode = "paid", ResourcePrice = 2.5 };
        // Id 7 and the same hash tie this local record to the server resource.
        var local = new PublishedResourceLocalRecord(7, resource.InfoHash, "Film A", "paid", 2.5, "published", "magnet:?xt=urn:btih:kept", "a.torrent", "/seed", 1);
        // Id 8 exists only locally, so Join must still list it.
        var other = local with { Id = 8, InfoHash = new string('c', 40), Title = "Only here" };

        // A magnet kept in the local record wins over one built from the hash.
        Assert.Equal("magnet:?xt=urn:btih:kept", MyPublishedResourcesPanel.Magnet(resource, local));
        // Without it, the hash is lower-cased and the display name percent-escaped: "Film A"
        // becomes Film%20A.
        Assert.Equal("magnet:?xt=urn:btih:abcdef0123456789abcdef0123456789abcdef01&dn=Film%20A", MyPublishedResourcesPanel.Magnet(resource, null));
        Assert.Equal("", MyPublishedResourcesPanel.Magnet(resource with { InfoHash = "" }, null));
        Assert.Equal("2.5000 磁力币", MyPublishedResourcesPanel.PriceText(resource));
        Assert.Equal("免费", MyPublishedResourcesPanel.PriceText(resource with { PricingMode = "free" }));
        // 1536 * 1024 = 1,572,864 bytes, which in 1024-based units is 1.5 MB.
        Assert.Equal("1.5 MB", MyPublishedResourcesPanel.FormatBytes(1536 * 1024));
        // Title is empty, so DisplayTitle falls back to DisplayName.
        Assert.Equal(["Film A", "Only here"], MyPublishedResourcesPanel.Join([resource], [local, other]).Select(MyPublishedResourcesPanel.DisplayTitle));
    }

    [Fact]
    public async Task PublishForm_RefusesAPaidResourceWithoutPrice_AndBuildsTheRequestFromTheTorrent()
    {
        var file = Path.Combine(_dir.Path, "movie.mkv");
        File.WriteAllBytes(file, new byte[1000]);
        var created = await ElvilinTorrentCreator.CreateAsync(file, Path.Combine(_dir.Path, "t"));

        Assert.NotNull(PublishResourcePanel.Validate(Path.Combine(_dir.Path, "missing"), false, 0));
        // A paid resource with price 0 is refused.
        Assert.NotNull(PublishResourcePanel.Validate(file, true, 0));
        Assert.Null(PublishResourcePanel.Validate(file, false, 0));
        // A blank title falls back to the file name, and free pricing drops the price 9 to 0.
        var request = PublishResourcePanel.BuildRequest(created, " ", "video", false, 9, "d", true);
        Assert.Equal(("movie.mkv", "free", 0d, 1000L, 1), (request.Title, request.PricingMode, request.ResourcePrice, request.OriginalTotalBytes, request.OriginalFileCount));
        Assert.Equal(created.TorrentData, Convert.FromBase64String(request.TorrentData!));
    }

    [Fact]
    public void TaskDetail_PlaysTheLargestVideoOnDisk()
    {
        var task = new TorrentTaskRecord
        {
            InfoHash = new string('a', 40), Name = "show", LocalSavePath = _dir.Path,
            Files = [new() { Idx = 0, Path = "show/ep1.mp4", Length = 10 }, new() { Idx = 1, Path = "show/ep2.mkv", Length = 50 }, new() { Idx = 2, Path = "show/big.iso", Length = 90 }]
        };
        Directory.CreateDirectory(Path.Combine(_dir.Path, "show"));
        File.WriteAllBytes(Path.Combine(_dir.Path, "show", "ep1.mp4"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_dir.Path, "show", "big.iso"), new byte[90]);

        // ep2.mkv is the largest video but is not on disk, and big.iso is larger still but not a
        // video, so ep1.mp4 is chosen.
        Assert.Equal(Path.Combine(_dir.Path, "show", "ep1.mp4"), TaskDetailPanel.PlayableVideo(task));
        Assert.Equal([true, false, true], TaskDetailPanel.LocalFiles(task).Select(f => f.Exists));
    }

    [Fact]
    public void HomeBrowser_DownloadLinksEnvironmentsAndTheFavoritesMode()
    {
        Assert.Equal("melmeno://download?magnet=magnet%3A%3Fxt%3Durn%3Abtih%3Aab", HomeFavoriteBrowserView.ToDownloadLink("magnet:?xt=urn:btih:ab").OriginalString);
        // Query[1..4] skips the leading '?', so a plain link is passed in a "url" parameter.
        Assert.Equal("url", HomeFavoriteBrowserView.ToDownloadLink("https://h/a.torrent").Query[1..4]);
        var direct = HomeWebViewEnvironmentProvider.Describe("/base", null);
        var proxied = HomeWebViewEnvironmentProvider.Describe("/base", "127.0.0.1:1080");
        Assert.Equal("", direct.Arguments);
        Assert.Equal("--proxy-server=socks5://127.0.0.1:1080 --proxy-bypass-list=<-loopback>", proxied.Arguments);
        // Proxied and direct browsing get separate user data folders.
        Assert.NotEqual(direct.UserDataFolder, proxied.UserDataFolder);
        // The same inputs give an equal description.
        Assert.Equal(proxied, HomeWebViewEnvironmentProvider.Describe("/base", "127.0.0.1:1080"));

        var bundled = Directory.CreateDirectory(Path.Combine(_dir.Path, "app")).FullName;
        File.WriteAllText(Path.Combine(bundled, "main.txt"), "[AppInfo]\nhomeUrl=http://h/home\n");
        File.WriteAllText(Path.Combine(bundled, "win_melmeno.txt"), "[HomeFavorites]\nEnabled=1\nindex:1|title:A|url:http://h/a|useProxy:1|color:abc123\n");
        var config = new MacConfig(bundled, Path.Combine(_dir.Path, "cache"));
        var snapshot = config.GetHomeDisplaySnapshot();
        Assert.Equal(HomePageMode.Favorites, snapshot.Mode);
        // The color is upper-cased and given a leading '#'.
        Assert.Equal("#ABC123", Assert.Single(snapshot.Favorites).Color);
        // Turning favorites off in the remote layer falls back to the homeUrl from main.txt.
        Assert.True(config.TryApplyRemoteConfig("[HomeFavorites]\nEnabled=0\n"));
        Assert.Equal((HomePageMode.Legacy, "http://h/home"), (config.GetHomeDisplaySnapshot().Mode, config.GetHomeDisplaySnapshot().LegacyHomeUrl));
    }
}
