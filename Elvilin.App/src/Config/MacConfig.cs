using System.Security.Cryptography;
using System.Text;
using Elvilin.Core;

namespace Elvilin.App.Config;

/// <summary>A tab named in [HomeTabs] (name:…|text:…|icon:… with an SF Symbols icon name).</summary>
public sealed record HomeTabDefinition(string Name, string Text, string Icon);

/// <summary>
/// The app's configuration: INI-like UTF-8 text with [Section] headers, key=value entries and list
/// sections whose lines are |-separated records. Layers, later ones winning: the bundled main.txt,
/// the remote config (the cached copy when it is newer than the bundled files, else the bundled
/// win_melmeno.txt), then the cached appconfig.txt. A refresh swaps in a new immutable snapshot, so
/// readers on other threads never see a half-applied one.
/// </summary>
public sealed class MacConfig
{
    private readonly object _applyGate = new();
    private Layer _main;
    private Layer _remote;
    private Layer _app;
    private volatile Layer _merged;

    public MacConfig() : this(AppContext.BaseDirectory, RemoteConfigService.ConfigDirectory)
    {
    }

    internal MacConfig(string bundledDirectory, string cacheDirectory)
    {
        BundledPath = Path.Combine(bundledDirectory, "main.txt");
        BundledRemotePath = Path.Combine(bundledDirectory, "win_melmeno.txt");
        RemotePath = Path.Combine(cacheDirectory, "win_melmeno.txt");
        CachedAppConfigPath = Path.Combine(cacheDirectory, "appconfig.txt");
        _main = Load(BundledPath);
        _remote = Load(IsNewer(RemotePath, BundledPath, BundledRemotePath) ? RemotePath : BundledRemotePath);
        _app = Load(CachedAppConfigPath);
        _merged = Layer.Merge(_main, _remote, _app);
    }

    public string BundledPath { get; }
    public string BundledRemotePath { get; }
    public string RemotePath { get; }
    public string CachedAppConfigPath { get; }

    public string Get(string section, string key, string defaultValue = "")
        => _merged.Values.TryGetValue((section, key), out var value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;

    public int GetInt(string section, string key, int defaultValue)
        => int.TryParse(Get(section, key), out var value) ? value : defaultValue;

    public string GetUrl(string key, string defaultValue = "") => Get("Url", key, defaultValue);

    public string GetAppInfo(string key, string defaultValue) => Get("AppInfo", key, defaultValue);

    /// <summary>The lines of a list section, from the last layer that has it.</summary>
    public IEnumerable<string> GetSectionLines(string section)
        => _merged.Lines.GetValueOrDefault(section) ?? [];

    /// <summary>The lines of a list section from every layer, each line once.</summary>
    public IEnumerable<string> GetMergedSectionLines(string section)
    {
        var (main, remote, app) = (_main, _remote, _app);
        return new[] { main, remote, app }.SelectMany(l => l.Lines.GetValueOrDefault(section) ?? []).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Adds the member's parameters to a configured web address; "" when none is configured, and
    /// non-web addresses (local: pages) are returned as they are.
    /// </summary>
    public string BuildVipUrl(string rawUrl, AppData appData, string page, string sub, string coin, string group)
    {
        var url = rawUrl?.Trim() ?? "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return url;
        var query = new[] { ("vipName", appData.VipName), ("deviceId", appData.DeviceId), ("page", page), ("sub", sub), ("coin", coin), ("group", group) }
            .Where(p => !string.IsNullOrEmpty(p.Item2))
            .Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2));
        var separator = url.Contains('?') ? (url.EndsWith('?') || url.EndsWith('&') ? "" : "&") : "?";
        return url + separator + string.Join('&', query);
    }

    public string GetVipUrl(string urlName, AppData appData, string page, string sub, string coin, string group, int mode = 0)
        => BuildVipUrl(GetUrl(urlName), appData, page, sub, coin, group);

    public IReadOnlyList<HomeTabDefinition> GetHomeTabs()
        => GetSectionLines("HomeTabs").Select(ParseRecord)
            .Where(v => v.ContainsKey("name"))
            .Select(v => new HomeTabDefinition(v["name"], v.GetValueOrDefault("text", v["name"]), v.GetValueOrDefault("icon", "")))
            .ToList();

    public HomeFavoriteBrowserConfiguration GetHomeFavoriteBrowserConfiguration()
    {
        var favorites = new List<HomeFavoriteDescriptor>();
        foreach (var v in GetSectionLines("HomeFavorites").Select(ParseRecord))
        {
            if (!int.TryParse(v.GetValueOrDefault("index"), out var index) ||
                !Uri.TryCreate(v.GetValueOrDefault("url", ""), UriKind.Absolute, out var url)) continue;
            favorites.Add(new HomeFavoriteDescriptor(index, v.GetValueOrDefault("title", url.Host), url, v.GetValueOrDefault("icon", ""),
                IsTrue(v.GetValueOrDefault("useProxy")), IsTrue(v.GetValueOrDefault("useVipParameters")),
                HomeFavoriteColor.Parse(v.GetValueOrDefault("color", ""))));
        }
        return new HomeFavoriteBrowserConfiguration(
            IsTrue(Get("HomeFavorites", "Enabled")),
            IsTrue(Get("HomeFavorites", "ShowTraffic")),
            IsTrue(Get("HomeFavorites", "BillingEnabled")),
            Get("HomeFavorites", "ProxyServerAddress"),
            Get("HomeFavorites", "ProxyServerName"),
            Get("HomeFavorites", "ProxyPskBase64"),
            IsTrue(Get("HomeFavorites", "ProxyInsecureSkipVerify")),
            Math.Max(5, GetInt("HomeFavorites", "StateRefreshSeconds", 15)),
            favorites.OrderBy(f => f.Index).ToList());
    }

    public HomeDisplaySnapshot GetHomeDisplaySnapshot()
    {
        var favorites = GetHomeFavoriteBrowserConfiguration();
        var psk = favorites.ProxyPskBase64;
        return new HomeDisplaySnapshot(
            favorites.IsUsable ? HomePageMode.Favorites : HomePageMode.Legacy,
            favorites.ShowTraffic,
            favorites.BillingEnabled,
            GetAppInfo("homeUrl", ""),
            favorites.Favorites.Select(f => new HomeFavoriteDisplayItem(f.Index, f.Title, f.Url.ToString(), f.Icon, f.UseProxy, f.UseVipParameters, f.Color?.Value ?? "")),
            favorites.ProxyServerAddress,
            favorites.ProxyServerName,
            favorites.ProxyInsecureSkipVerify,
            psk.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(psk)))[..16]);
    }

    public static bool TryValidateRemoteConfigText(string text, out string issue) => Layer.TryParse(text, out _, out issue);

    public static bool TryValidateAppConfigText(string text, out string issue) => Layer.TryParse(text, out _, out issue);

    public bool TryApplyRemoteConfig(string text) => TryApply(text, layer => _remote = layer);

    public bool TryApplyAppConfig(string text) => TryApply(text, layer => _app = layer);

    private bool TryApply(string text, Action<Layer> replace)
    {
        if (!Layer.TryParse(text, out var layer, out _)) return false;
        lock (_applyGate)
        {
            replace(layer);
            _merged = Layer.Merge(_main, _remote, _app);
        }
        return true;
    }

    private static bool IsNewer(string path, params string[] than)
        => File.Exists(path) && than.All(t => !File.Exists(t) || File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(t));

    private static Layer Load(string path)
    {
        try
        {
            return File.Exists(path) && Layer.TryParse(File.ReadAllText(path, Encoding.UTF8), out var layer, out _) ? layer : Layer.Empty;
        }
        catch (IOException)
        {
            return Layer.Empty;
        }
    }

    private static bool IsTrue(string? value) => value?.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    /// <summary>
    /// Parses "key:value|key:value". Only the first ':' splits, so values may contain colons such
    /// as URLs. Parts without a key are dropped, a later duplicate key wins, and keys ignore case.
    /// </summary>
    internal static Dictionary<string, string> ParseRecord(string line)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in line.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf(':');
            if (index > 0) values[part[..index].Trim()] = part[(index + 1)..].Trim();
        }
        return values;
    }

    private sealed record Layer(IReadOnlyDictionary<(string, string), string> Values, IReadOnlyDictionary<string, IReadOnlyList<string>> Lines)
    {
        public static readonly Layer Empty = new(new Dictionary<(string, string), string>(), new Dictionary<string, IReadOnlyList<string>>());

        public static Layer Merge(params Layer[] layers)
        {
            var values = new Dictionary<(string, string), string>();
            var lines = new Dictionary<string, IReadOnlyList<string>>();
            foreach (var layer in layers)
            {
                foreach (var (key, value) in layer.Values) values[key] = value;
                foreach (var (section, list) in layer.Lines) lines[section] = list;
            }
            return new(values, lines);
        }

        /// <summary>
        /// A line "key=value" (key of letters, digits, '_' or '.') sets a value; any other line is a
        /// list line of its section. Blank lines and lines starting with '#' or ';' are skipped.
        /// </summary>
        public static bool TryParse(string text, out Layer layer, out string issue)
        {
            layer = Empty;
            issue = "";
            var values = new Dictionary<(string, string), string>();
            var lines = new Dictionary<string, List<string>>();
            string? section = null;
            var number = 0;
            foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
            {
                number++;
                var line = raw.Trim();
                if (line.Length == 0 || line[0] is '#' or ';') continue;
                if (line[0] == '[' && line[^1] == ']')
                {
                    section = line[1..^1].Trim();
                    if (section.Length == 0) { issue = $"line {number}: empty section name"; return false; }
                    continue;
                }
                if (section is null) { issue = $"line {number}: entry before any [Section]"; return false; }
                var eq = line.IndexOf('=');
                if (eq > 0 && line[..eq].Trim().All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.'))
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                else
                    (lines.TryGetValue(section, out var list) ? list : lines[section] = []).Add(line);
            }
            if (section is null) { issue = "no [Section]"; return false; }
            layer = new(values, lines.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value));
            return true;
        }
    }
}
