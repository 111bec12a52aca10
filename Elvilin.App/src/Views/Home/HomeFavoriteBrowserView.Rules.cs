using System.Security.Cryptography;
using System.Text;

namespace Elvilin.App.Views.Home;

/// <summary>The home browser's rules that need no WinUI.</summary>
public sealed partial class HomeFavoriteBrowserView
{
    /// <summary>
    /// A download the page navigated to, as the melmeno://download link the main window handles
    /// (a magnet as ?magnet=, anything else as ?url=); the link itself when it already is one.
    /// </summary>
    internal static Uri ToDownloadLink(string rawUri)
    {
        if (rawUri.StartsWith("melmeno:", StringComparison.OrdinalIgnoreCase)) return new Uri(rawUri);
        var key = rawUri.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) ? "magnet" : "url";
        return new Uri($"melmeno://download?{key}={Uri.EscapeDataString(rawUri)}");
    }
}

/// <summary>Where each WebView2 environment of the home browser lives and which proxy it uses.</summary>
public sealed partial class HomeWebViewEnvironmentProvider
{
    /// <summary>
    /// One user-data folder per proxy address (so a direct and a proxied browser never share a
    /// profile), and the browser arguments that send it through the SOCKS5 address, loopback
    /// addresses included (Chromium sends them direct by default).
    /// </summary>
    internal static (string UserDataFolder, string Arguments) Describe(string baseDirectory, string? proxyAddress)
    {
        if (string.IsNullOrWhiteSpace(proxyAddress)) return (Path.Combine(baseDirectory, "home-direct"), "");
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(proxyAddress.Trim().ToLowerInvariant())))[..12].ToLowerInvariant();
        return (Path.Combine(baseDirectory, "home-proxy-" + key), $"--proxy-server=socks5://{proxyAddress.Trim()} --proxy-bypass-list=<-loopback>");
    }
}
