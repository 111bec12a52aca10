namespace Elvilin.Core.Diagnostics;

/// <summary>
/// The app's log: one line per entry in %LocalAppData%\Elvilin\logs\elvilin.log, also raised as
/// <see cref="LineWritten"/> (on the writing thread) for the log panel.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvilin", "logs", "elvilin.log");

    public static event EventHandler<string>? LineWritten;

    public static void Info(string tag, string message) => Write("INFO", tag, message);

    public static void Warn(string tag, string message) => Write("WARN", tag, message);

    public static void Error(string tag, string message, Exception? ex)
        => Write("ERROR", tag, ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    /// <summary>The last lines of the log file, oldest first and newest last.</summary>
    public static IEnumerable<string> ReadTail(int maxLines)
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return [];
            var tail = new Queue<string>(maxLines);
            foreach (var line in File.ReadLines(FilePath))
            {
                if (tail.Count == maxLines) tail.Dequeue();
                tail.Enqueue(line);
            }
            return tail.ToArray();
        }
    }

    private static void Write(string level, string tag, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{tag}] {message.ReplaceLineEndings(" ")}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Logging never takes the app down; the line still reaches the panel.
            }
        }
        LineWritten?.Invoke(null, line);
    }
}
