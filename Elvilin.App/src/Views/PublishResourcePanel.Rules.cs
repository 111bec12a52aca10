using Elvilin.Core.Api;
using Elvilin.Core.Publish;

namespace Elvilin.App.Views;

/// <summary>What a publish form turns into; no WinUI here.</summary>
public sealed partial class PublishResourcePanel
{
    /// <summary>Why the form can't be published yet, or null.</summary>
    internal static string? Validate(string? sourcePath, bool paid, double price)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))) return "请选择要发布的文件或文件夹。";
        if (paid && (!(price > 0) || !double.IsFinite(price))) return "付费资源的价格必须大于 0。";
        return null;
    }

    /// <summary>The publish request for a created torrent; a blank title takes the torrent's name, a free resource costs 0.</summary>
    internal static UpdatePublishedResourceRequest BuildRequest(CreatedTorrent created, string title, string category, bool paid, double price, string description, bool allowPublicBt)
        => new()
        {
            InfoHash = created.Metadata.InfoHash,
            Title = string.IsNullOrWhiteSpace(title) ? created.Metadata.Name : title.Trim(),
            DisplayName = created.Metadata.Name,
            Description = description.Trim(),
            Category = category,
            PricingMode = paid ? "paid" : "free",
            ResourcePrice = paid ? price : 0,
            AllowPublicBTPublish = allowPublicBt,
            OriginalTotalBytes = created.Metadata.TotalSize,
            OriginalFileCount = created.Metadata.Files.Count,
            OriginalMagnetUri = created.MagnetUri,
            OriginalTorrentName = created.Metadata.Name,
            TorrentData = Convert.ToBase64String(created.TorrentData)
        };
}
