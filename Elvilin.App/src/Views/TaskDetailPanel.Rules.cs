using Elvilin.Core.Tasks;

namespace Elvilin.App.Views;

/// <summary>A task's files on disk; no WinUI here.</summary>
public sealed partial class TaskDetailPanel
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts" };

    /// <summary>Each file of the task with its full path and whether it is on disk (an HTTP task is its one file).</summary>
    internal static IReadOnlyList<(string FullPath, long Length, bool Exists)> LocalFiles(TorrentTaskRecord task)
    {
        var root = task.LocalSavePath ?? "";
        var files = task.DownloadTypeValue == DownloadType.Http || task.Files.Count == 0
            ? [(Path.Combine(root, task.Name), task.TotalSize)]
            : task.Files.Select(f => (Path.Combine(root, f.Path), f.Length)).ToList();
        return files.Select(f => (f.Item1, f.Item2, File.Exists(f.Item1))).ToList();
    }

    /// <summary>The largest video file of the task that is on disk, or null.</summary>
    internal static string? PlayableVideo(TorrentTaskRecord task)
        => LocalFiles(task).Where(f => f.Exists && VideoExtensions.Contains(Path.GetExtension(f.FullPath)))
            .OrderByDescending(f => f.Length).Select(f => Path.GetFullPath(f.FullPath)).FirstOrDefault();
}
