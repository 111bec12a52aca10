namespace Elvilin.Core;

/// <summary>API 错误信息。</summary>
public sealed record MagApiError(int StatusCode, string Message);
