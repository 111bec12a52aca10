namespace Elvilin.Core.Diagnostics;

public static class LogSanitizer
{
    /// <summary>
    /// scheme://host[:port], with the path when <paramref name="includePath"/> is set; user info,
    /// query and fragment (where tokens, tickets and passwords travel) are never written.
    /// </summary>
    public static string DescribeUrl(string? url, bool includePath)
    {
        if (string.IsNullOrWhiteSpace(url)) return "(empty)";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return "(invalid url)";
        var text = $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}";
        return includePath ? text + uri.AbsolutePath : text;
    }
}
