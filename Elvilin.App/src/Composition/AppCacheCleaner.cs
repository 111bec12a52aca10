/*
 * Deletes two fixed cache files from the app's folder under LocalApplicationData and reports which
 * ones it removed. Each file is handled separately, so a locked or protected file is skipped
 * without stopping the other.
 */
namespace Elvilin.App.Composition;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// 本机应用缓存清理：删除 %LocalAppData%\Elvilin 下的 runmode.ini 和 cache.ini，
/// 不触碰 settings.json、accounts.json、published.json 以及其他任何目录或文件。
/// </summary>
internal static class AppCacheCleaner
{
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin");

    /// <summary>
    /// 删除本地的 runmode.ini 和 cache.ini（如果存在），返回已成功删除的文件名列表。
    /// 不会删除 settings.json、accounts.json 或 published.json。
    /// </summary>
    public static IReadOnlyList<string> ClearLocalCacheFiles()
    {
        // The list holds only files that existed and were actually deleted. If neither file
        // exists, or both deletions fail, an empty list is returned.
        var deleted = new List<string>();
        var targets = new[] { "runmode.ini", "cache.ini" };

        foreach (var fileName in targets)
        {
            var filePath = Path.Combine(AppDataDir, fileName);
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    deleted.Add(fileName);
                }
            }
            catch (IOException)
            {
                // 文件被占用（例如另一实例正在运行）时跳过，不影响其他文件的清理。
            }
            catch (UnauthorizedAccessException)
            {
                // 权限不足时同样跳过。
            }
        }

        return deleted;
    }
}
