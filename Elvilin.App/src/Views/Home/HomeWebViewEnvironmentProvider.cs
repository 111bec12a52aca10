using Microsoft.Web.WebView2.Core;

namespace Elvilin.App.Views.Home;

/// <summary>
/// The home browser's WebView2 environments, one per proxy address (none for direct), each with
/// its own user-data folder under %LocalAppData%\Elvilin\WebView2, shared by every view that asks
/// for the same one.
/// </summary>
public sealed partial class HomeWebViewEnvironmentProvider
{
    private static readonly string BaseDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvilin", "WebView2");
    private readonly Dictionary<string, Task<CoreWebView2Environment>> _environments = new(StringComparer.OrdinalIgnoreCase);

    public Task<CoreWebView2Environment> GetAsync(string? proxyAddress)
    {
        lock (_environments)
        {
            var key = proxyAddress?.Trim() ?? "";
            if (_environments.TryGetValue(key, out var existing) && !existing.IsFaulted) return existing;
            var (folder, arguments) = Describe(BaseDirectory, proxyAddress);
            var created = CoreWebView2Environment.CreateWithOptionsAsync(null, folder, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = arguments }).AsTask();
            _environments[key] = created;
            return created;
        }
    }
}
