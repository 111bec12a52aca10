using System.Text.Json;

namespace Elvilin.App.Bridge;

/// <summary>
/// Native side of the <c>window.melmeno.notify</c> bridge used by the home page
/// content webview.
///
/// The pages speak a <c>webkit.messageHandlers.melmeno.postMessage({ action, ... })</c>
/// contract, which WebView2 does not provide natively. <see cref="ShimScript"/>
/// re-exposes that contract on top of WebView2's <c>chrome.webview.postMessage</c>,
/// and <see cref="Route"/> dispatches the posted actions:
/// <list type="bullet">
///   <item><c>{ "action":"download","url":"…" }</c> → <see cref="Handlers.OnDownload"/>.</item>
///   <item><c>{ "action":"open","url":"…" }</c> → <see cref="Handlers.OnNavigate"/>.</item>
///   <item><c>{ "action":"search","q":"…","engine":"scholar|arxiv|semantic" }</c> → search URL → <see cref="Handlers.OnNavigate"/>.</item>
///   <item><c>{ "action":"wallet", … }</c> → <see cref="Handlers.OnWallet"/> with the raw JSON.</item>
///   <item><c>{ "action":"purchaseResource", … }</c> → <see cref="Handlers.OnPurchaseResource"/> with the raw JSON.</item>
///   <item><c>{ "action":"copy","text":"…" }</c> → <see cref="Handlers.OnCopy"/>.</item>
/// </list>
/// </summary>
public static class MelmenoBridge
{
    public sealed class Handlers
    {
        /// <summary>URL taken from a download request.</summary>
        public Action<string>? OnDownload { get; init; }

        /// <summary>URL to navigate the content host to.</summary>
        public Action<string>? OnNavigate { get; init; }

        /// <summary>Raw JSON of a wallet request.</summary>
        public Action<string>? OnWallet { get; init; }

        /// <summary>Raw JSON of a resource purchase request.</summary>
        public Action<string>? OnPurchaseResource { get; init; }

        /// <summary>Text to copy to the clipboard.</summary>
        public Action<string>? OnCopy { get; init; }
    }

    /// <summary>
    /// Compatibility shim injected at document start (idempotent). It re-exposes the
    /// message-handler contract the pages speak on top of WebView2.
    /// </summary>
    public const string ShimScript = """
        (function () {
          if (window.__elvilinBridgeInstalled) return;
          window.__elvilinBridgeInstalled = true;
          function send(m) {
            try { window.chrome.webview.postMessage(typeof m === 'string' ? m : JSON.stringify(m)); }
            catch (e) {}
          }
          window.webkit = window.webkit || {};
          window.webkit.messageHandlers = window.webkit.messageHandlers || {};
          window.webkit.messageHandlers.melmeno = { postMessage: function (m) { send(m); } };
          window.melmeno = window.melmeno || {};
          window.melmeno.notify = function (j) { send(j); };
          window.chrome = window.chrome || {};
          window.chrome.webview = window.chrome.webview || {};
          window.chrome.webview.hostObjects = window.chrome.webview.hostObjects || {};
          window.chrome.webview.hostObjects.melmeno = { notify: function (j) { send(j); } };
        })();
        """;

    /// <summary>
    /// Decode one message posted from the content webview and hand it off.
    /// Malformed JSON is ignored.
    /// </summary>
    public static void Route(string? json, Handlers h)
    {
        // Empty messages are ignored before parsing.
        if (string.IsNullOrWhiteSpace(json))
            return;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Arrays, strings and other non-object payloads are dropped without calling any
            // handler.
            if (root.ValueKind != JsonValueKind.Object)
                return;

            string? action = Str(root, "action");
            switch (action)
            {
                case "download":
                {
                    // The value is passed on as-is; no check that it is a magnet link is made
                    // here.
                    string? magnet = Str(root, "url");
                    if (!string.IsNullOrEmpty(magnet))
                        h.OnDownload?.Invoke(magnet);
                    break;
                }

                case "open":
                {
                    string? url = Str(root, "url");
                    if (!string.IsNullOrEmpty(url))
                        h.OnNavigate?.Invoke(url);
                    break;
                }

                // search → map engine → search URL and navigate the content host
                case "search":
                {
                    string? q = Str(root, "q");
                    // A missing or non-string engine falls back to scholar; a missing query
                    // searches for an empty string.
                    string engine = Str(root, "engine") ?? "scholar";
                    // An unknown engine name gives null and no navigation.
                    if (SearchUrl(engine, q ?? "") is { } su)
                        h.OnNavigate?.Invoke(su);
                    break;
                }

                case "wallet":
                    // Passes the original JSON string so the handler can read fields this router
                    // does not parse.
                    h.OnWallet?.Invoke(json);
                    break;

                case "purchaseResource":
                // Three spellings of the action are accepted and treated the same.
                case "purchase_resource":
                case "purchase-resource":
                    h.OnPurchaseResource?.Invoke(json);
                    break;

                case "copy":
                {
                    string? text = Str(root, "text");
                    // Unlike the URL actions, an empty string is still copied; only a missing or
                    // non-string text is dropped.
                    if (text is not null)
                        h.OnCopy?.Invoke(text);
                    break;
                }
            }
        }
        catch (JsonException)
        {
            // Malformed payload from an unexpected page: drop silently.
        }
    }

    /// <summary>
    /// Maps the <c>engine</c> name sent by the page to its search URL; unknown engines give <c>null</c>.
    /// </summary>
    public static string? SearchUrl(string engine, string query)
    {
        // The query is percent-escaped, so characters such as & or # stay inside the q parameter.
        string q = Uri.EscapeDataString(query);
        return engine switch
        {
            "scholar" => "https://scholar.google.com/scholar?q=" + q,
            "arxiv" => "https://arxiv.org/search/?query=" + q + "&searchtype=all",
            "semantic" => "https://www.semanticscholar.org/search?q=" + q,
            _ => null
        };
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON string; numbers or booleans count as
    /// absent.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
