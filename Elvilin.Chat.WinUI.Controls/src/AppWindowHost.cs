using Microsoft.UI.Xaml;

namespace Elvilin.Chat.WinUI.Controls;

/// <summary>Global host reference to the main window.</summary>
public static class AppWindowHost
{
    /// <summary>
    /// Null until assigned; readers must handle a missing window.
    /// </summary>
    public static Window Window { get; set; }
}
