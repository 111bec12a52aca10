/*
 * Defines the fixed set of stored category keys, maps any input onto that set, and gives each key
 * its Chinese label. DisplayName normalizes first, so null, blank or unknown input shows the
 * uncategorized label.
 */
namespace Elvilin.Core.Tasks;

/// <summary>
/// 「科研资料」统一分类。
///
/// 存储英文键值，显示时映射为中文标签。
/// </summary>
public static class ResearchCategory
{
    /// <summary>未选择分类。</summary>
    public const string Uncategorized = "uncategorized";
    public const string Paper = "paper";
    public const string Dataset = "dataset";
    public const string Book = "book";
    public const string Course = "course";
    public const string Notes = "notes";
    public const string Other = "other";

    /// <summary>全部分类值（含 <see cref="Uncategorized"/>）。</summary>
    public static readonly string[] All = new[]
    {
        Uncategorized, Paper, Dataset, Book, Course, Notes, Other,
    };

    /// <summary>分类显示标签（中文）。</summary>
    public static string DisplayName(string category) => Normalize(category) switch
    {
        Paper => "论文",
        Dataset => "数据集",
        Book => "图书",
        Course => "课程",
        Notes => "笔记",
        Other => "其他",
        _ => "未分类",
    };

    /// <summary>规范化：任何不在 <see cref="All"/> 中的值一律回退到 <see cref="Uncategorized"/>（容错历史/异常数据）。</summary>
    public static string Normalize(string? category)
    {
        // Matching is exact and case-sensitive, so "Paper" falls back to uncategorized; null and
        // whitespace are rejected before the lookup.
        if (!string.IsNullOrWhiteSpace(category) && Array.IndexOf(All, category) >= 0)
            return category;
        return Uncategorized;
    }
}
