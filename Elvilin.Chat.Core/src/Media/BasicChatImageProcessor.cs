/*
 * Prepares a picked image for chat by copying it, under a fresh random name, into the cache
 * directory, picking a MIME type from its extension, and returning the copy's bytes, name, type
 * and path unchanged.
 */
using Elvilin.Chat.Core.Messaging;

namespace Elvilin.Chat.Core.Media;

/// <summary>
/// Implementation of <see cref="IChatImageProcessor"/> that just
/// copies the picked bytes into the cache directory without any actual compression.
/// </summary>
public sealed class BasicChatImageProcessor : IChatImageProcessor
{
    /// <summary>
    /// 只复制图片，不做真实压缩处理。
    /// </summary>
    public async Task<ChatPreparedImage> PrepareImageAsync(
        string imagePath,
        string cacheDirectory,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            throw new FileNotFoundException("image not found", imagePath);
        }

        Directory.CreateDirectory(cacheDirectory);

        var ext = Path.GetExtension(imagePath).ToLowerInvariant();
        // Any extension other than .png or .webp, including .gif or none at all, is labelled
        // image/jpeg.
        var mime = ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };

        // A source without an extension gets .jpg, giving 32 hex digits plus .jpg.
        var fileName = Guid.NewGuid().ToString("N") + (string.IsNullOrWhiteSpace(ext) ? ".jpg" : ext);
        var localPath = Path.Combine(cacheDirectory, fileName);

        File.Copy(imagePath, localPath, overwrite: true);

        // Bytes come from the cached copy, not the source file.
        var bytes = await File.ReadAllBytesAsync(localPath, ct).ConfigureAwait(false);

        return new ChatPreparedImage(
            bytes,
            null,
            fileName,
            mime,
            localPath,
            ""
        );
    }
}
