/*
 * Keeps records of published resources on disk as JSON lists and merges them back on load. Upsert
 * writes each record to a global file under the local application data folder. It also writes
 * portable index files under the record's seed root and the configured publish root. Load reads
 * the global file plus the indexes under the download and publish roots. One lock guards every
 * read-modify-write so in-process callers don't interleave, and each written list stays
 * newest-first with no two entries sharing an Id or, ignoring case, an InfoHash.
 */
using System.Text.Json;
using Elvilin.Core.Api;

namespace Elvilin.App.Composition;

/// <summary>
/// Keeps a global list of published resources plus portable copies under
/// ".melmeno/publish/local-index.json" beside seed folders, so a record survives if the global file
/// is lost.
/// </summary>
internal static class PublishedResourceStore
{
    /// <summary>
    /// Held by every public entry point; the private helpers assume the caller already holds it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "published_resources.json");

    public static IReadOnlyList<PublishedResourceLocalRecord> Load()
    {
        lock (Gate)
        {
            try
            {
                var records = new List<PublishedResourceLocalRecord>();
                var settings = AppSettings.Load();
                records.AddRange(ReadList(FilePath));
                records.AddRange(ReadList(MelmenoPublishIndexPath(settings.DownloadDirectory)));
                records.AddRange(ReadList(MelmenoPublishIndexPath(settings.PublishResourceRootDirectory)));
                // Records from all three sources are kept only if they have a positive Id and a
                // non-blank InfoHash, then one per Id survives, the latest PublishedAt winning.
                // Example: Id 5 at 100 in the global file and at 200 in a portable index yields
                // only the 200 copy. Unlike the writers, this step does not merge entries that
                // share an InfoHash under different Ids.
                return records
                    .Where(x => x.Id > 0 && !string.IsNullOrWhiteSpace(x.InfoHash))
                    .GroupBy(x => x.Id)
                    .Select(g => g.OrderByDescending(x => x.PublishedAt).First())
                    .OrderByDescending(x => x.PublishedAt)
                    .ToList();
            }
            catch
            {
                // Any failure, including an unreadable file, gives an empty list rather than a
                // partial one.
                return Array.Empty<PublishedResourceLocalRecord>();
            }
        }
    }

    public static void Upsert(PublishedResource resource, string magnetUri, string torrentPath, string seedRoot)
    {
        if (resource.Id <= 0 || string.IsNullOrWhiteSpace(resource.InfoHash))
            return;

        lock (Gate)
        {
            // Title falls back to DisplayName when blank; PublishedAt is stamped with the current
            // UTC time in Unix milliseconds.
            PublishedResourceLocalRecord record = new(
                resource.Id,
                resource.InfoHash,
                string.IsNullOrWhiteSpace(resource.Title) ? resource.DisplayName : resource.Title,
                resource.PricingMode,
                resource.ResourcePrice,
                resource.Status,
                magnetUri,
                torrentPath,
                seedRoot,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var list = ReadList(FilePath).ToList();
            // Drops any entry with the same Id or the same InfoHash ignoring case, then puts the
            // new record first, so a republish replaces its older entry.
            list.RemoveAll(x => x.Id == resource.Id || string.Equals(x.InfoHash, resource.InfoHash, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, record);
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, JsonOptions));
            // Runs after the global file is written, so an exception here leaves the global file
            // updated and a portable copy not.
            WritePortableIndexes(record, AppSettings.Load().PublishResourceRootDirectory);
        }
    }

    public static void BackfillPortableIndexes()
    {
        lock (Gate)
        {
            // Rewrites portable copies from the global list only; nothing flows back from the
            // portable indexes.
            BackfillPortableIndexes(ReadList(FilePath), AppSettings.Load().PublishResourceRootDirectory);
        }
    }

    /// <summary>
    /// Missing or blank paths and bad JSON give an empty list, so a corrupt index is overwritten on
    /// the next write. A file that can't be read throws, so a write never replaces the records it
    /// couldn't read.
    /// </summary>
    private static IReadOnlyList<PublishedResourceLocalRecord> ReadList(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Array.Empty<PublishedResourceLocalRecord>();

            string raw = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<PublishedResourceLocalRecord>>(raw) ?? new List<PublishedResourceLocalRecord>();
        }
        catch (JsonException)
        {
            return Array.Empty<PublishedResourceLocalRecord>();
        }
    }

    private static void BackfillPortableIndexes(IReadOnlyList<PublishedResourceLocalRecord> records, string publishResourceRootDirectory)
    {
        foreach (PublishedResourceLocalRecord record in records)
            WritePortableIndexes(record, publishResourceRootDirectory);
    }

    private static void WritePortableIndexes(PublishedResourceLocalRecord record, string publishResourceRootDirectory)
    {
        // When SeedRoot and the publish root are the same folder, the second write replaces the
        // entry the first inserted, so the file still holds one copy.
        WriteIndex(record, MelmenoPublishIndexPath(record.SeedRoot));
        WriteIndex(record, MelmenoPublishIndexPath(publishResourceRootDirectory));
    }

    private static void WriteIndex(PublishedResourceLocalRecord record, string? path)
    {
        if (path is null)
            return;

        List<PublishedResourceLocalRecord> list = ReadList(path).ToList();
        list.RemoveAll(x => x.Id == record.Id || string.Equals(x.InfoHash, record.InfoHash, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, record);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions));
    }

    private static string? MelmenoPublishIndexPath(string? root)
        => string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, ".melmeno", "publish", "local-index.json");
}
