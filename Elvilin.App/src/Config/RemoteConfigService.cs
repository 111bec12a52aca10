/*
 * Refreshes configuration from remote sources. It downloads a root config from the first
 * '|'-separated base URL that gives a valid file, caches it in the config directory and applies it
 * to MacConfig. It then fetches every item listed in the merged Download section. Each download
 * can be checked against a SHA-256 digest, is validated where a validator exists, and is written
 * through a .tmp file that is then moved into place. While the cached root file is younger than
 * the refresh interval and newer than the bundled files, the root download is skipped, but the
 * download list is still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Elvilin.Core.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Elvilin.App.Config;

public sealed class RemoteConfigService
{
    private readonly MacConfig _config;
    private readonly HttpClient _http;
    private readonly string _configDirectory;
    private readonly string _remoteConfigPath;

    /// <summary>
    /// Default location only: an instance built with another configDirectory writes there, so this
    /// static path can differ from _remoteConfigPath.
    /// </summary>
    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin",
        "Config");

    public static string RemoteConfigPath => Path.Combine(ConfigDirectory, "win_melmeno.txt");
    public static string AppConfigPath => Path.Combine(ConfigDirectory, "appconfig.txt");

    public RemoteConfigService(MacConfig config, HttpClient? http = null, string? configDirectory = null)
    {
        _config = config;
        // A client created here has a 12-second timeout; a supplied client keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        _configDirectory = configDirectory ?? ConfigDirectory;
        _remoteConfigPath = Path.Combine(_configDirectory, "win_melmeno.txt");
    }

    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        var changed = false;
        var rootFile = _config.Get("Root", "rootFile", "win_melmeno.txt");
        var rootPaths = _config.Get("Root", "rootPath", "");
        var rootSha256 = _config.Get("Root", "rootFileSha256", "");
        // Returns "" for a missing or malformed digest.
        var expectedRootSha256 = NormalizeSha256(rootSha256);
        AppLog.Info("config", $"remote refresh roots={rootPaths.Split('|', StringSplitOptions.RemoveEmptyEntries).Length} rootFile={Path.GetFileName(rootFile)}");
        if (string.IsNullOrWhiteSpace(rootPaths) || string.IsNullOrWhiteSpace(rootFile)) return false;
        // A digest that is present but malformed stops the refresh instead of being ignored.
        // ChecksumMatches treats "" as "accept anything", so letting it through would turn off
        // verification.
        if (!string.IsNullOrWhiteSpace(rootSha256) && expectedRootSha256.Length == 0)
        {
            AppLog.Warn("config", "remote refresh disabled, rootFileSha256 is invalid");
            return false;
        }

        Directory.CreateDirectory(_configDirectory);
        // Defaults to 86,400 seconds. With that value, a cache written 3 hours ago and newer than
        // both bundled files is reused. An interval of 0 or less never skips.
        var interval = _config.GetInt("Root", "refreshIntervalSeconds", 86_400);
        if (interval > 0 && File.Exists(_remoteConfigPath) &&
            IsCacheNewerThanBundledFiles(_remoteConfigPath) &&
            DateTimeOffset.UtcNow - new DateTimeOffset(File.GetLastWriteTimeUtc(_remoteConfigPath), TimeSpan.Zero) <
            TimeSpan.FromSeconds(interval))
        {
            AppLog.Info("config", "remote config refresh skipped by interval");
            return await RefreshDownloadListAsync(ct).ConfigureAwait(false);
        }

        // Roots are tried in order, and the loop breaks after the first one that is stored and
        // applied.
        foreach (var raw in rootPaths.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var url = CombineUrl(raw, rootFile);
            try
            {
                AppLog.Info("config", $"remote config download start {LogSanitizer.DescribeUrl(url, true)}");
                using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (!TryDecodeUtf8(bytes, out var text))
                {
                    AppLog.Warn("config", $"remote config ignored, invalid UTF-8 source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }

                // The digest is computed over the raw downloaded bytes, including any BOM, not
                // over the decoded text.
                if (!ChecksumMatches(bytes, expectedRootSha256))
                {
                    AppLog.Warn("config", $"remote config ignored, checksum mismatch source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }
                // Validation happens before anything is written, so text that fails it never
                // replaces the cached file.
                if (!MacConfig.TryValidateRemoteConfigText(text, out var contentIssue))
                {
                    AppLog.Warn("config", $"remote config ignored, validation={contentIssue} source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }

                var tmp = _remoteConfigPath + ".tmp";
                await File.WriteAllTextAsync(tmp, text, new UTF8Encoding(false), ct).ConfigureAwait(false);
                File.Move(tmp, _remoteConfigPath, true);
                // A throw here is caught below, so the next root is tried, while the file already
                // moved into place stays on disk.
                if (!_config.TryApplyRemoteConfig(text)) throw new InvalidDataException("Remote config could not be applied after validation.");
                AppLog.Info("config", $"remote config updated {_remoteConfigPath}");
                changed = true;
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Warn("config", $"remote config download failed source={LogSanitizer.DescribeUrl(url, true)} error={ex.GetType().Name}");
                TryDelete(_remoteConfigPath + ".tmp");
            }
        }

        // Runs whether or not a root download succeeded. Its result is OR-ed into the return
        // value.
        if (await RefreshDownloadListAsync(ct).ConfigureAwait(false)) changed = true;
        return changed;
    }

    private async Task<bool> RefreshDownloadListAsync(CancellationToken ct)
    {
        var changed = false;
        // Case-insensitive, matching Windows paths. When two URLs resolve to the same file name,
        // only the first line is used.
        var claimedDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in _config.GetMergedSectionLines("Download"))
        {
            var item = ParseDownloadItem(line);
            if (item is null) continue;
            var (url, marker, expectedSha256) = item.Value;
            var filename = GetFileNameFromUrl(url);
            // A URL whose path has no file name, such as one ending in '/', has nowhere to be
            // saved and is skipped.
            if (string.IsNullOrWhiteSpace(filename)) continue;
            var dest = Path.Combine(_configDirectory, filename);
            if (!claimedDestinations.Add(dest))
            {
                AppLog.Info("config", $"download item ignored duplicate destination={filename} source={LogSanitizer.DescribeUrl(url, true)}");
                continue;
            }
            // The marker is compared with the existing file's length. A marker of 2048 and a
            // 2048-byte file means no download. A marker of 0 or 1 always downloads.
            if (marker > 1 && File.Exists(dest) && new FileInfo(dest).Length == marker)
            {
                AppLog.Info("config", $"download item unchanged destination={filename} marker={marker}");
                continue;
            }

            try
            {
                var currentSize = File.Exists(dest) ? new FileInfo(dest).Length : -1L;
                AppLog.Info("config", $"download item start source={LogSanitizer.DescribeUrl(url, true)} destination={filename} currentSize={currentSize} marker={marker}");
                using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (!ChecksumMatches(bytes, expectedSha256))
                {
                    AppLog.Warn("config", $"download item ignored, checksum mismatch source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }
                // Only the file that lands on MacConfig's cached app-config path is decoded,
                // validated and applied. All other items are stored as raw bytes.
                var isAppConfig = string.Equals(dest, _config.CachedAppConfigPath, StringComparison.OrdinalIgnoreCase);
                string? appConfigText = null;
                if (isAppConfig && !TryDecodeUtf8(bytes, out appConfigText))
                {
                    AppLog.Warn("config", $"downloaded app config ignored, invalid UTF-8 source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }
                if (appConfigText is not null && !MacConfig.TryValidateAppConfigText(appConfigText, out var contentIssue))
                {
                    AppLog.Warn("config", $"downloaded app config ignored, validation={contentIssue} source={LogSanitizer.DescribeUrl(url, true)}");
                    continue;
                }
                var tmp = dest + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
                File.Move(tmp, dest, true);
                // The app config is applied after it has been written. If applying fails, the new
                // file stays on disk, the item is logged as failed and changed stays false.
                if (appConfigText is not null && !_config.TryApplyAppConfig(appConfigText))
                    throw new InvalidDataException("App config could not be applied after validation.");
                changed = true;
                AppLog.Info("config", $"download item updated {dest} size={bytes.Length}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Warn("config", $"download item failed source={LogSanitizer.DescribeUrl(url, true)} error={ex.GetType().Name}");
                TryDelete(dest + ".tmp");
            }
        }

        return changed;
    }

    /// <summary>
    /// Strips a UTF-8 byte-order mark. The strict decoder throws on invalid sequences, which turns
    /// into a false result with empty text.
    /// </summary>
    private static bool TryDecodeUtf8(byte[] bytes, out string text)
    {
        try
        {
            var offset = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? 3 : 0;
            text = new UTF8Encoding(false, true).GetString(bytes, offset, bytes.Length - offset);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = "";
            return false;
        }
    }

    private static string CombineUrl(string root, string file)
    {
        if (Uri.TryCreate(file, UriKind.Absolute, out var absolute)) return absolute.ToString();
        return root.TrimEnd('/') + "/" + file.TrimStart('/');
    }

    /// <summary>
    /// The line format is url|marker|sha256. Blank lines and lines starting with "//" are skipped,
    /// and only absolute http or https URLs are accepted. A marker that does not parse becomes 0. A
    /// sha256 field that is present but malformed rejects the whole line.
    /// </summary>
    private static (string Url, long Marker, string Sha256)? ParseDownloadItem(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal)) return null;
        var parts = trimmed.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || !Uri.TryCreate(parts[0], UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        long marker = 0;
        if (parts.Length > 1) _ = long.TryParse(parts[1], out marker);
        var rawSha = parts.Length > 2 ? parts[2] : "";
        var sha = NormalizeSha256(rawSha);
        if (!string.IsNullOrWhiteSpace(rawSha) && sha.Length == 0) return null;
        return (uri.ToString(), marker, sha);
    }

    /// <summary>
    /// Trims the value and removes a case-insensitive "sha256=" prefix. It then requires exactly 64
    /// hex characters and uppercases them to match the uppercase output of Convert.ToHexString, so
    /// the ordinal comparison works. Anything else gives "".
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var sha = (value ?? "").Trim();
        if (sha.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)) sha = sha[7..];
        return sha.Length == 64 && sha.All(Uri.IsHexDigit) ? sha.ToUpperInvariant() : "";
    }

    private static bool ChecksumMatches(byte[] bytes, string expectedSha256) =>
        expectedSha256.Length == 0 ||
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
            .Equals(expectedSha256, StringComparison.Ordinal);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static string GetFileNameFromUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "";
        return Path.GetFileName(uri.LocalPath);
    }

    /// <summary>
    /// Returns false when any existing bundled file was written after the cache, which forces a
    /// fresh root download. Missing bundled files are ignored.
    /// </summary>
    private bool IsCacheNewerThanBundledFiles(string cachePath)
    {
        if (!File.Exists(cachePath)) return false;
        var cacheTime = File.GetLastWriteTimeUtc(cachePath);
        foreach (var bundled in new[] { _config.BundledPath, _config.BundledRemotePath })
        {
            if (File.Exists(bundled) && cacheTime < File.GetLastWriteTimeUtc(bundled)) return false;
        }
        return true;
    }
}
