/*
 * Turns a magnet URI into a ParsedMagnet: Parse splits the text after "magnet:?" on '&', decodes
 * each key=value pair, and hands the first btih value to NormalizeHash, which returns 40
 * lower-case hex characters, either as given or decoded from 32 base32 characters.
 */
namespace Elvilin.Core.Download;

public sealed record ParsedMagnet(string InfoHash, string? DisplayName, IReadOnlyList<string> Trackers);

public static class MagnetParser
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Reads xt=urn:btih (40 hex or 32 base32 characters; the hash comes back as 40 lower-case hex),
    /// dn and tr. Throws FormatException for anything else.
    /// </summary>
    public static ParsedMagnet Parse(string magnetUri)
    {
        var text = magnetUri?.Trim() ?? "";
        if (!text.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("不是磁力链接。");
        string? hash = null, name = null;
        var trackers = new List<string>();
        foreach (var part in text[8..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Parts with no '=' or with an empty key are skipped rather than rejected.
            if (eq <= 0) continue;
            var key = part[..eq].ToLowerInvariant();
            // '+' becomes a space before percent-decoding, so an encoded %2B still comes out as a
            // literal '+'.
            var value = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            // Only the first btih xt is kept, and xt values of other urn types are ignored; a
            // repeated dn keeps the last one.
            if (key == "xt" && hash is null && value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase))
                hash = NormalizeHash(value[9..]);
            else if (key == "dn") name = value;
            else if (key == "tr") trackers.Add(value);
        }
        return new ParsedMagnet(hash ?? throw new FormatException("磁力链接缺少 btih 信息哈希。"), name, trackers);
    }

    private static string NormalizeHash(string value)
    {
        // A 40-character value that is not all hex falls through to the length check and fails
        // there.
        if (value.Length == 40 && value.All(Uri.IsHexDigit)) return value.ToLowerInvariant();
        if (value.Length != 32) throw new FormatException("btih 信息哈希长度不对。");
        var bytes = new byte[20];
        int buffer = 0, bits = 0, index = 0;
        foreach (var c in value.ToUpperInvariant())
        {
            var digit = Base32Alphabet.IndexOf(c);
            if (digit < 0) throw new FormatException("btih 信息哈希不是 base32。");
            buffer = (buffer << 5) | digit;
            bits += 5;
            // 32 characters of 5 bits make 160 bits, exactly 20 bytes. For example, '7' (31) then
            // 'A' (0) gives buffer 992 with 10 bits, so byte 992>>2 = 248 is written and 2 bits
            // stay in the buffer.
            if (bits >= 8)
            {
                bits -= 8;
                bytes[index++] = (byte)(buffer >> bits);
                buffer &= (1 << bits) - 1;
            }
        }
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
