/*
 * Turns an image file into send-ready bytes, keeping copies under the given directory.
 */
using Elvilin.Chat.Core.Messaging;

namespace Elvilin.Chat.Core.Media;

public interface IChatImageProcessor
{
    Task<ChatPreparedImage> PrepareImageAsync(string imagePath, string cacheDirectory, CancellationToken ct = default);
}
