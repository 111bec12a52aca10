/*
 * Cleans a raw name with regex passes in a fixed order; each pattern is compiled once into a
 * static field and reused.
 */
using System.Text.RegularExpressions;

namespace Elvilin.Core.Tasks;

/// <summary>
/// 从 torrent displayname 中提取清洗后的可读名称（去方括号内容 / 网址 /
/// 压缩空白 / 前后杂字符）。
///
/// 用法：<c>TaskDisplayName.Clean("[DM2024] ubuntu-24.04.1 [www.x.com]")</c>
///     → <c>"ubuntu-24.04.1"</c>
///
/// 纯静态 + 无副作用。
/// </summary>
public static class TaskDisplayName
{
    private static readonly Regex SquareBracketContent = new(@"\[[^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex CjkBracketContent = new(@"【[^】]*】", RegexOptions.Compiled);
    /// <summary>
    /// Scheme links run to the next whitespace; bare www hosts need a two-or-more-letter final
    /// label.
    /// </summary>
    private static readonly Regex Url = new(@"(?i)\b(?:https?|ftp)://\S+|\bwww\.[A-Za-z0-9.-]+\.[A-Za-z]{2,}\S*", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>清洗 displayname；传入 null / 空字符串原样返回；清洗后为空时也原样返回（保证 UI 总能显示点东西）。</summary>
    public static string Clean(string? rawName)
    {
        // Null and blank input come back unchanged, so null escapes despite the non-null return
        // type.
        if (string.IsNullOrWhiteSpace(rawName)) return rawName!;
        var s = rawName;
        s = SquareBracketContent.Replace(s, "");
        s = CjkBracketContent.Replace(s, "");
        s = Url.Replace(s, "");
        s = Whitespace.Replace(s, " ");
        s = s.Trim();
        s = s.Trim('-', '_', '.', ' ');
        // When everything was stripped, as with "[tag]", the original text is returned instead of
        // an empty string.
        return string.IsNullOrWhiteSpace(s) ? rawName : s;
    }
}
