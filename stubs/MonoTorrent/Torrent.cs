// STAND-IN for the MonoTorrent library (not served by NuGet here): only the members that
// Elvilin.BT.MagTorrentEngine calls. .torrent parsing and the piece hash check of data on disk are
// real; magnet links are parsed by Elvilin.Core's MagnetParser, not here. There is no peer network,
// so a torrent moves no bytes.
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent;

public sealed class InfoHash(byte[] hash) : IEquatable<InfoHash>
{
    private readonly byte[] _hash = hash;

    public static InfoHash FromHex(string hex) => new(Convert.FromHexString(hex));

    public string ToHex() => Convert.ToHexString(_hash).ToLowerInvariant();

    public bool Equals(InfoHash? other) => other is not null && _hash.AsSpan().SequenceEqual(other._hash);

    public override bool Equals(object? obj) => Equals(obj as InfoHash);

    public override int GetHashCode() => BitConverter.ToInt32(_hash, 0);
}

public sealed record TorrentFile(string Path, long Length, long StartOffset);

public sealed class MagnetLink(InfoHash infoHash)
{
    public InfoHash InfoHash { get; } = infoHash;
}

public sealed class Torrent
{
    private Torrent(InfoHash infoHash, string name, int pieceLength, byte[] pieces, IList<TorrentFile> files)
    {
        InfoHash = infoHash;
        Name = name;
        PieceLength = pieceLength;
        Pieces = pieces;
        Files = files;
        Size = files.Sum(f => f.Length);
    }

    public InfoHash InfoHash { get; }
    public string Name { get; }
    public int PieceLength { get; }
    public long Size { get; }
    public IList<TorrentFile> Files { get; }
    public int PieceCount => Pieces.Length / 20;
    public bool IsMultiFile { get; private init; }
    internal byte[] Pieces { get; }

    public static async Task<Torrent> LoadAsync(string path) => Load(await File.ReadAllBytesAsync(path).ConfigureAwait(false));

    public static Torrent Load(ReadOnlySpan<byte> data)
    {
        var reader = new BReader(data.ToArray());
        var root = reader.ReadValue() as Dictionary<string, object> ?? throw new FormatException("a .torrent is a dictionary");
        var info = root.GetValueOrDefault("info") as Dictionary<string, object> ?? throw new FormatException("no info dictionary");
        var hash = new InfoHash(SHA1.HashData(reader.InfoBytes));
        var name = Text(info, "name");
        // Only the 20-byte SHA-1 piece hashes of the "pieces" key are read, so a torrent that
        // carries only v2 hashes throws FormatException here, unlike the library, which also loads
        // v2 torrents.
        var pieces = info.GetValueOrDefault("pieces") as byte[] ?? throw new FormatException("no pieces");
        var pieceLength = (int)(info.GetValueOrDefault("piece length") as long? ?? throw new FormatException("no piece length"));
        var files = new List<TorrentFile>();
        long offset = 0;
        if (info.GetValueOrDefault("files") is List<object> list)
        {
            foreach (Dictionary<string, object> file in list)
            {
                var parts = ((List<object>)file["path"]).Select(p => Encoding.UTF8.GetString((byte[])p));
                var length = (long)file["length"];
                files.Add(new TorrentFile(Path.Combine(parts.ToArray()), length, offset));
                offset += length;
            }
        }
        else
        {
            files.Add(new TorrentFile(name, (long)info["length"], 0));
        }
        return new Torrent(hash, name, pieceLength, pieces, files) { IsMultiFile = info.ContainsKey("files") };
    }

    private static string Text(Dictionary<string, object> d, string key)
        => d.GetValueOrDefault(key) is byte[] b ? Encoding.UTF8.GetString(b) : throw new FormatException("no " + key);

    /// <summary>Bencode reader that also keeps the raw bytes of the info dictionary.</summary>
    private sealed class BReader(byte[] data)
    {
        private int _pos;
        public byte[] InfoBytes { get; private set; } = [];

        public object ReadValue()
        {
            switch ((char)data[_pos])
            {
                case 'i':
                    var end = Array.IndexOf(data, (byte)'e', _pos);
                    var number = long.Parse(Encoding.ASCII.GetString(data, _pos + 1, end - _pos - 1));
                    _pos = end + 1;
                    return number;
                case 'l':
                    _pos++;
                    var list = new List<object>();
                    while (data[_pos] != 'e') list.Add(ReadValue());
                    _pos++;
                    return list;
                case 'd':
                    _pos++;
                    var dict = new Dictionary<string, object>();
                    while (data[_pos] != 'e')
                    {
                        var key = Encoding.UTF8.GetString((byte[])ReadValue());
                        var start = _pos;
                        dict[key] = ReadValue();
                        if (key == "info") InfoBytes = data[start.._pos];
                    }
                    _pos++;
                    return dict;
                default:
                    var colon = Array.IndexOf(data, (byte)':', _pos);
                    var length = int.Parse(Encoding.ASCII.GetString(data, _pos, colon - _pos));
                    _pos = colon + 1 + length;
                    return data[(colon + 1)..(colon + 1 + length)];
            }
        }
    }
}
