/*
 * Keeps a tab-separated task list in the download folder's .melmeno directory. WriteAsync writes
 * one seven-field line per task behind a header, and ReadAsync parses those lines back into
 * PortableTaskEntry values in the same column order.
 */
using System.Globalization;
using System.Text;

namespace Elvilin.Core.Tasks;

/// <summary>One line of a download folder's .melmeno/tasks.txt.</summary>
public sealed record PortableTaskEntry(string InfoHash, string DownloadType, string Status, double Progress, string Name, string Source, string SavePath);

/// <summary>
/// The portable task index kept inside a download folder (.melmeno/tasks.txt, tab-separated, with
/// the tasks' .torrent copies in .melmeno/torrents), so another installation can import the
/// folder's tasks.
/// </summary>
public sealed class TaskSidecarStore
{
    /// <summary>
    /// The column order here must match both the AppendJoin call and the f[0]..f[6] indices in
    /// ReadAsync.
    /// </summary>
    private const string Header = "# info_hash\ttype\tstatus\tprogress\tname\tsource\tsave_path";

    public static string MetadataDirectory(string downloadDirectory) => Path.Combine(downloadDirectory, ".melmeno");

    public static string TorrentDirectory(string downloadDirectory) => Path.Combine(MetadataDirectory(downloadDirectory), "torrents");

    public async Task WriteAsync(string downloadDirectory, IEnumerable<TorrentTaskRecord> tasks, CancellationToken ct = default)
    {
        var text = new StringBuilder(Header).Append('\n');
        foreach (var t in tasks)
        {
            // HTTP tasks record their URL as the source; every other type records its magnet URI.
            var source = t.DownloadTypeValue == DownloadType.Http ? t.DownloadUrl : t.MagnetUri;
            // Progress is written invariantly with at most four decimals: 0.123456 becomes
            // "0.1235" and 1 becomes "1". Only the last three fields pass through Clean.
            text.AppendJoin('\t', t.InfoHash, t.DownloadTypeValue, t.Status, t.Progress.ToString("0.####", CultureInfo.InvariantCulture),
                Clean(t.Name), Clean(source), Clean(t.LocalSavePath)).Append('\n');
        }
        var path = Path.Combine(MetadataDirectory(downloadDirectory), "tasks.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a .tmp file first and is then moved over tasks.txt, so a failed write
        // leaves the previous list in place. The file is UTF-8 without a BOM.
        await File.WriteAllTextAsync(path + ".tmp", text.ToString(), new UTF8Encoding(false), ct).ConfigureAwait(false);
        File.Move(path + ".tmp", path, true);
    }

    public async Task<IReadOnlyList<PortableTaskEntry>> ReadAsync(string downloadDirectory, CancellationToken ct = default)
    {
        var path = Path.Combine(MetadataDirectory(downloadDirectory), "tasks.txt");
        if (!File.Exists(path)) return [];
        var entries = new List<PortableTaskEntry>();
        foreach (var line in await File.ReadAllLinesAsync(path, ct).ConfigureAwait(false))
        {
            var f = line.Split('\t');
            // Skipped lines are the header or other '#' lines, lines with fewer than seven fields,
            // and lines whose hash is not 32 or 40 characters long. Fields past the seventh are
            // ignored.
            if (line.StartsWith('#') || f.Length < 7 || f[0].Length is not (32 or 40)) continue;
            // Progress that cannot be parsed is read as 0.
            _ = double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var progress);
            entries.Add(new PortableTaskEntry(f[0], f[1], f[2], progress, f[4], f[5], f[6]));
        }
        return entries;
    }

    /// <summary>
    /// Tabs and line breaks become spaces so that a value cannot split a field or a line; null
    /// becomes "".
    /// </summary>
    private static string Clean(string? value) => (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
}
