/*
 * Carries a numeric status code, defaulting to zero, and an optional API error text alongside the
 * message and inner exception.
 */
namespace Elvilin.Core;

/// <summary>API 调用异常。</summary>
public sealed class MagApiException : Exception
{
    public int StatusCode { get; }
    public string? ApiError { get; }

    public MagApiException(string message, int statusCode = 0, string? apiError = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        ApiError = apiError;
    }
}
