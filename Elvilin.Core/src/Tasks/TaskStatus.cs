/*
 * Holds string constants for a task's download type, status and check state, used as plain strings
 * rather than enums.
 */
namespace Elvilin.Core.Tasks;

public static class DownloadType
{
    public const string Torrent = "torrent";
    public const string Http = "http";
}

/// <summary>
/// Seeding and Completed are separate values, so a finished task can carry either one.
/// </summary>
public static class TaskStatus
{
    public const string FetchingMetadata = "fetchingMetadata";
    public const string Downloading = "downloading";
    public const string Paused = "paused";
    public const string Seeding = "seeding";
    public const string Completed = "completed";
    public const string Error = "error";
}

public static class TaskCheckState
{
    public const string None = "";
    public const string Pending = "pending";
    public const string Checking = "checking";
}
