namespace Elvilin.App.Composition;


/// <summary>
/// 本地已发布资源条目。
/// </summary>
internal sealed record PublishedResourceLocalRecord(
    long Id,
    string InfoHash,
    string Title,
    string PricingMode,
    double ResourcePrice,
    string Status,
    string MagnetUri,
    string TorrentPath,
    string SeedRoot,
    long PublishedAt);
