/*
 * Enumerates why home navigation is blocked: not at all, download, unsupported scheme.
 */
namespace Elvilin.App.Views.Home;

public enum HomeNavigationBlockReason
{
    None,
    Download,
    UnsupportedScheme
}
