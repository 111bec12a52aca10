/*
 * Carries a browser proxy failure as an exception with its status code, stage and API path, plus a
 * failure kind worked out once at construction; a separate record describes a process exit.
 */
namespace Elvilin.Core.BrowserProxy;

public sealed record BrowserProxyProcessExit(
    int ExitCode,
    BrowserProxyFailureKind Kind,
    string Message);

public sealed class BrowserProxyException : Exception
{
    public BrowserProxyException(
        int statusCode,
        string message,
        Exception? inner = null,
        BrowserProxyStage stage = BrowserProxyStage.Unknown,
        string apiPath = "")
        : base(message, inner)
    {
        StatusCode = statusCode;
        Stage = stage;
        ApiPath = apiPath;
        // Kind is computed once here from the status code, inner exception and message, so it
        // stays fixed for the exception's lifetime.
        Kind = BrowserProxyFailureClassifier.Classify(statusCode, inner, message);
    }

    public int StatusCode { get; }
    public BrowserProxyStage Stage { get; }
    public string ApiPath { get; }
    public BrowserProxyFailureKind Kind { get; }
}
