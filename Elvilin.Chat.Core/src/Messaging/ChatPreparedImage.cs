namespace Elvilin.Chat.Core.Messaging;

/// <summary>An image made ready to send: its bytes (and thumbnail's, if any) and its cached copy.</summary>
public sealed record ChatPreparedImage(byte[] Bytes, byte[]? ThumbBytes, string FileName, string MimeType, string LocalPath, string LocalThumbPath);
