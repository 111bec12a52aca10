/*
 * Builds a BitTorrent metainfo file from a local file or directory and returns the torrent bytes,
 * magnet link and task metadata needed to seed it. CreateAsync validates the source, collects the
 * files in a fixed order, and hashes their concatenated content into pieces. It then bencodes an
 * info dictionary, whose SHA-1 becomes the info hash, wraps that dictionary with trackers, and
 * writes the result to disk. The same ordered file list feeds the piece hashing, the info "files"
 * entry and the returned records, so their indexes line up.
 */
using System.Security.Cryptography;
using System.Text;
using Elvilin.Core.Download;
using Elvilin.Core.Tasks;

namespace Elvilin.Core.Publish;

public sealed record CreatedTorrent(
    TorrentFileMetadata Metadata,
    string TorrentPath,
    string MagnetUri,
    string SeedRoot)
{
    /// <summary>
    /// Starts as an empty array and is set by CreateAsync to the exact bytes written to
    /// TorrentPath.
    /// </summary>
    public byte[] TorrentData { get; init; } = Array.Empty<byte>();
}

public static class ElvilinTorrentCreator
{
    public const int DefaultPieceLength = 1024 * 1024;

    /// <summary>
    /// Throws on a blank path, a non-positive piece length, a missing source or a directory with no
    /// eligible files. Any existing torrent of the same sanitized name in the output directory is
    /// overwritten.
    /// </summary>
    public static async Task<CreatedTorrent> CreateAsync(
        string sourcePath,
        string torrentOutputDirectory,
        IReadOnlyList<string>? trackers = null,
        int pieceLength = DefaultPieceLength,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("source path required", nameof(sourcePath));
        }

        if (pieceLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pieceLength));
        }

        var fullSource = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
        var isDirectory = Directory.Exists(fullSource);
        if (!isDirectory && !File.Exists(fullSource))
        {
            throw new FileNotFoundException("资源文件不存在", fullSource);
        }

        // The seed root is the parent of the source, so a client that joins it with the torrent
        // name finds the original file or folder.
        var seedRoot = Path.GetDirectoryName(fullSource);
        if (string.IsNullOrWhiteSpace(seedRoot))
        {
            throw new InvalidOperationException("无法确定资源目录");
        }

        var torrentName = Path.GetFileName(fullSource);
        var files = CollectFiles(fullSource, isDirectory);
        if (files.Count == 0)
        {
            throw new InvalidOperationException("资源目录中没有可发布的文件");
        }

        var pieces = await BuildPiecesAsync(files, pieceLength, ct).ConfigureAwait(false);
        // A directory always gets the multi-file layout, even when it holds one file; only a plain
        // file source uses the single-file layout.
        var info = isDirectory || files.Count != 1
            ? BuildMultiFileInfo(torrentName, files, pieceLength, pieces)
            : BuildSingleFileInfo(torrentName, files[0].Length, pieceLength, pieces);

        var infoBytes = BEncode.Encode(info);
        // The hash is taken over the same info object that is embedded below, and encoding is
        // deterministic, so it matches what clients compute. "creation date" sits outside info, so
        // recreating the same content yields the same 40-character lowercase hash.
        var infoHash = Convert.ToHexString(SHA1.HashData(infoBytes)).ToLowerInvariant();
        var torrentDictionary = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["created by"] = "ElviLin",
            ["creation date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["info"] = info
        };

        var validTrackers = (trackers ?? Array.Empty<string>())
            .Where(static t => !string.IsNullOrWhiteSpace(t))
            .Select(static t => t.Trim())
            .ToArray();
        if (validTrackers.Length > 0)
        {
            torrentDictionary["announce"] = validTrackers[0];
            // Each tracker becomes its own one-element tier, and the first one is also the plain
            // "announce" value.
            torrentDictionary["announce-list"] = validTrackers.Select(static t => (object)new List<object?> { t }).ToList();
        }

        var torrentBytes = BEncode.Encode(torrentDictionary);
        Directory.CreateDirectory(torrentOutputDirectory);
        var torrentPath = Path.Combine(torrentOutputDirectory, $"{SafeFileName(torrentName)}.torrent");
        await File.WriteAllBytesAsync(torrentPath, torrentBytes, ct).ConfigureAwait(false);

        // Idx follows the sorted order used for hashing and for the info "files" list.
        var records = files.Select((f, i) => new TaskFileRecord
        {
            Idx = i,
            Path = string.Join("/", f.RelativeComponents),
            Length = f.Length
        }).ToArray();
        var total = files.Sum(static f => f.Length);
        var metadata = new TorrentFileMetadata(infoHash, torrentName, total, records, torrentPath, fullSource);
        return new CreatedTorrent(metadata, torrentPath, BuildMagnet(infoHash, torrentName, validTrackers), seedRoot)
        {
            TorrentData = torrentBytes
        };
    }

    private static SortedDictionary<string, object?> BuildSingleFileInfo(string name, long length, int pieceLength, byte[] pieces)
    {
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["length"] = length,
            ["name"] = name,
            ["piece length"] = pieceLength,
            ["pieces"] = pieces
        };
    }

    private static SortedDictionary<string, object?> BuildMultiFileInfo(
        string name,
        IReadOnlyList<SourceFile> files,
        int pieceLength,
        byte[] pieces)
    {
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["files"] = files.Select(f => (object)new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["length"] = f.Length,
                ["path"] = f.RelativeComponents.Select(static c => (object)c).ToList()
            }).ToList(),
            ["name"] = name,
            ["piece length"] = pieceLength,
            ["pieces"] = pieces
        };
    }

    /// <summary>
    /// A plain file yields one entry named after itself. For a directory, files are enumerated
    /// recursively and hidden ones are skipped. Paths are split into components, dropping empty
    /// segments, and entries are sorted by their "/"-joined relative path using ordinal order.
    /// </summary>
    private static IReadOnlyList<SourceFile> CollectFiles(string sourcePath, bool isDirectory)
    {
        if (!isDirectory)
        {
            var info = new FileInfo(sourcePath);
            return new[] { new SourceFile(sourcePath, new[] { info.Name }, info.Length) };
        }

        var root = Path.GetFullPath(sourcePath);
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => !IsHidden(path))
            .Select(path =>
            {
                var relative = Path.GetRelativePath(root, path);
                var components = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                    .Where(static p => !string.IsNullOrWhiteSpace(p))
                    .ToArray();
                var length = new FileInfo(path).Length;
                return new SourceFile(Path.GetFullPath(path), components, length);
            })
            .Where(f => f.RelativeComponents.Count > 0)
            .OrderBy(f => string.Join('/', f.RelativeComponents), StringComparer.Ordinal)
            .ToArray();
    }

    private static bool IsHidden(string path)
    {
        try
        {
            // Files whose attributes cannot be read are treated as hidden and excluded rather than
            // failing the whole build.
            return (File.GetAttributes(path) & FileAttributes.Hidden) != 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Pieces run across file boundaries, as the files are treated as one continuous stream. For
    /// example, with 1 MiB pieces and 2.5 MiB of total data, this produces two full hashes and one
    /// 0.5 MiB hash, 60 bytes in all.
    /// </summary>
    private static async Task<byte[]> BuildPiecesAsync(IReadOnlyList<SourceFile> files, int pieceLength, CancellationToken ct)
    {
        using var pieces = new MemoryStream();
        var buffer = new byte[pieceLength];
        var buffered = 0;
        var readBuffer = new byte[Math.Min(128 * 1024, pieceLength)];

        foreach (var file in files)
        {
            await using var stream = File.OpenRead(file.Path);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Each read is capped at the space left in the piece buffer, so a read never
                // overflows it. With the default size, eight 128 KiB reads fill one piece.
                var read = await stream.ReadAsync(readBuffer.AsMemory(0, Math.Min(readBuffer.Length, pieceLength - buffered)), ct)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                readBuffer.AsSpan(0, read).CopyTo(buffer.AsSpan(buffered));
                buffered += read;
                if (buffered == pieceLength)
                {
                    await pieces.WriteAsync(SHA1.HashData(buffer), ct).ConfigureAwait(false);
                    buffered = 0;
                }
            }
        }

        // The final short piece is hashed over only its real length, not the stale tail of the
        // buffer.
        if (buffered > 0)
        {
            await pieces.WriteAsync(SHA1.HashData(buffer.AsSpan(0, buffered)), ct).ConfigureAwait(false);
        }

        return pieces.ToArray();
    }

    /// <summary>
    /// Produces "magnet:?xt=urn:btih:&lt;hash&gt;&amp;dn=&lt;name&gt;" followed by one "tr="
    /// parameter per tracker, each value percent-escaped.
    /// </summary>
    private static string BuildMagnet(string infoHash, string name, IReadOnlyList<string> trackers)
    {
        var parts = new List<string>
        {
            "xt=urn:btih:" + Uri.EscapeDataString(infoHash),
            "dn=" + Uri.EscapeDataString(name)
        };
        parts.AddRange(trackers.Select(t => "tr=" + Uri.EscapeDataString(t)));
        return "magnet:?" + string.Join('&', parts);
    }

    /// <summary>
    /// Characters invalid in file names on the current platform become '_'. The result is trimmed
    /// and cut to 80 characters, so a 100-character name keeps its first 80. An empty result falls
    /// back to "torrent".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return sanitized.Length == 0 ? "torrent" : sanitized[..Math.Min(sanitized.Length, 80)];
    }

    private sealed record SourceFile(string Path, IReadOnlyList<string> RelativeComponents, long Length);

    private static class BEncode
    {
        public static byte[] Encode(object value)
        {
            using var stream = new MemoryStream();
            Write(stream, value);
            return stream.ToArray();
        }

        /// <summary>
        /// The case order matters: byte[] and SortedDictionary do not match
        /// IEnumerable&lt;object?&gt;, because byte and KeyValuePair are value types. Only lists of
        /// references reach the list case, and dictionaries reach their own case.
        /// </summary>
        private static void Write(Stream stream, object? value)
        {
            switch (value)
            {
                case string s:
                    WriteBytes(stream, Encoding.UTF8.GetBytes(s));
                    break;
                case byte[] bytes:
                    WriteBytes(stream, bytes);
                    break;
                case int i:
                    WriteInteger(stream, i);
                    break;
                case long l:
                    WriteInteger(stream, l);
                    break;
                case IEnumerable<object?> list:
                    stream.WriteByte((byte)'l');
                    foreach (var item in list)
                    {
                        Write(stream, item);
                    }
                    stream.WriteByte((byte)'e');
                    break;
                case SortedDictionary<string, object?> dict:
                    stream.WriteByte((byte)'d');
                    // Keys come out in ordinal order from the SortedDictionary, which keeps the
                    // sorted-key order that bencode dictionaries expect.
                    foreach (var (key, itemValue) in dict)
                    {
                        WriteBytes(stream, Encoding.UTF8.GetBytes(key));
                        Write(stream, itemValue);
                    }
                    stream.WriteByte((byte)'e');
                    break;
                default:
                    throw new InvalidOperationException("Unsupported bencode value: " + value!.GetType().Name);
            }
        }

        private static void WriteInteger(Stream stream, long value)
        {
            stream.WriteByte((byte)'i');
            // Invariant formatting keeps the digits and the minus sign ASCII in every culture, so
            // 42 encodes as "i42e".
            var bytes = Encoding.ASCII.GetBytes(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            stream.Write(bytes);
            stream.WriteByte((byte)'e');
        }

        private static void WriteBytes(Stream stream, byte[] value)
        {
            // The prefix counts bytes, not characters, so a two-character UTF-8 string taking five
            // bytes is written as "5:" followed by those bytes.
            var lengthBytes = Encoding.ASCII.GetBytes(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            stream.Write(lengthBytes);
            stream.WriteByte((byte)':');
            stream.Write(value);
        }
    }
}
