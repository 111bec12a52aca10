/*
 * Persists user settings as an indented JSON snapshot in settings.json and hands back normalized
 * copies. Load and Save share one lock, so reads and writes from within this process do not
 * interleave. Both pass values through Normalize, so blank paths, unknown upload modes and
 * out-of-range numbers are replaced or clamped on the way in and out. A missing or unreadable
 * file, or one that deserializes to null, yields Defaults.
 */
namespace Elvilin.App.Composition;

using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// 设置快照。
/// </summary>
internal sealed record AppSettingsSnapshot(
    string DownloadDirectory,
    string PublishResourceRootDirectory,
    string UploadMode,
    int MaxConnections,
    int ListeningPort,
    int DownloadSpeedLimitBytesPerSec,
    int UploadSpeedLimitBytesPerSec,
    bool EnableDht,
    bool AutoLanPeerScan);

/// <summary>
/// 设置持久化：%LocalAppData%\Elvilin\settings.json。
/// </summary>
internal static class AppSettings
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin");

    private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");
    private static readonly object Gate = new object();

    public static AppSettingsSnapshot Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // A JSON literal null gives null here and falls through to Defaults. Any
                    // exception, including malformed JSON, is caught below with the same result.
                    var settings = JsonSerializer.Deserialize<AppSettingsSnapshot>(json);
                    if (settings is not null)
                    {
                        return Normalize(settings);
                    }
                }
            }
            catch
            {
                // 文件损坏时返回默认值
            }

            return Defaults();
        }
    }

    public static void Save(AppSettingsSnapshot settings)
    {
        lock (Gate)
        {
            // CreateDirectory does nothing if the folder already exists. Unlike Load, write
            // failures are not caught and propagate to the caller.
            Directory.CreateDirectory(DirectoryPath);
            var json = JsonSerializer.Serialize(Normalize(settings), new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            File.WriteAllText(FilePath, json);
        }
    }

    public static AppSettingsSnapshot Defaults()
    {
        return new AppSettingsSnapshot(
            DownloadDirectory: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads",
                "Elvilin"),
            PublishResourceRootDirectory: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Documents",
                "ElvilinPublish"),
            UploadMode: "paid",
            MaxConnections: 50,
            ListeningPort: 6881,
            DownloadSpeedLimitBytesPerSec: 0,
            UploadSpeedLimitBytesPerSec: 0,
            EnableDht: true,
            AutoLanPeerScan: false);
    }

    private static AppSettingsSnapshot Normalize(AppSettingsSnapshot settings)
    {
        var defaults = Defaults();
        // Only the members listed below are adjusted; EnableDht and AutoLanPeerScan pass through
        // unchanged.
        return settings with
        {
            DownloadDirectory = string.IsNullOrWhiteSpace(settings.DownloadDirectory)
                ? defaults.DownloadDirectory
                : settings.DownloadDirectory,
            PublishResourceRootDirectory = string.IsNullOrWhiteSpace(settings.PublishResourceRootDirectory)
                ? defaults.PublishResourceRootDirectory
                : settings.PublishResourceRootDirectory,
            UploadMode = settings.UploadMode is "disabled" or "free" or "paid"
                ? settings.UploadMode
                : defaults.UploadMode,
            MaxConnections = Math.Clamp(settings.MaxConnections, 10, 200),
            ListeningPort = settings.ListeningPort <= 0
                ? defaults.ListeningPort
                : Math.Clamp(settings.ListeningPort, 1, 65535),
            DownloadSpeedLimitBytesPerSec = Math.Max(0, settings.DownloadSpeedLimitBytesPerSec),
            UploadSpeedLimitBytesPerSec = Math.Max(0, settings.UploadSpeedLimitBytesPerSec),
        };
    }
}
