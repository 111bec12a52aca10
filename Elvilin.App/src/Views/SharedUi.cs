/*
 * Builds shared WinUI pieces: a support button with a stroked vector icon above a text label, a
 * round gradient coin badge sized from one number, and a chat control pointed at a support peer.
 * The peer comes from configuration. SupportPeer first reads the TalkSupport TalkList setting,
 * then falls back to the destVip and destName query values of the dingdangUrl setting, and
 * otherwise returns empty strings. SupportChatControl replaces those empty strings with fixed
 * defaults. The chat and peer code resolve services from App.Services, so the container must exist
 * before they run.
 */
using Elvilin.App.Config;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Elvilin.App.Views;

internal static class SharedUi
{
    /// <summary>
    /// The caller's handler is attached directly to Click, which is the button's only behavior.
    /// </summary>
    public static Button SupportButton(RoutedEventHandler click)
    {
        var button = new Button
        {
            Padding = new Thickness(8, 5, 8, 5),
            MinWidth = 42,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var panel = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(SupportHeadsetIcon());
        panel.Children.Add(new TextBlock
        {
            Text = "客服",
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        button.Content = panel;
        button.Click += click;
        return button;
    }

    private static FrameworkElement SupportHeadsetIcon()
    {
        // Uses the app's TextFillColorPrimaryBrush resource so the icon follows the theme text
        // color. If the key is missing or holds something other than a Brush, black is used.
        var stroke = Application.Current.Resources.TryGetValue("TextFillColorPrimaryBrush", out var brush) && brush is Brush b
            ? b
            : new SolidColorBrush(Microsoft.UI.Colors.Black);
        Microsoft.UI.Xaml.Shapes.Path Line(string data)
        {
            // The data string is inserted into the XAML attribute as-is, so a string containing a
            // quote would break the parse.
            var path = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load($"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{data}\" />");
            path.Stroke = stroke;
            path.StrokeThickness = 2;
            path.StrokeStartLineCap = PenLineCap.Round;
            path.StrokeEndLineCap = PenLineCap.Round;
            path.StrokeLineJoin = PenLineJoin.Round;
            return path;
        }

        // The paths use a 24x24 coordinate space. The Viewbox below scales it to 18x18, a factor
        // of 0.75, so a stroke of 2 renders at about 1.5.
        var canvas = new Microsoft.UI.Xaml.Controls.Canvas
        {
            Width = 24,
            Height = 24
        };
        canvas.Children.Add(Line("M4,13 C4,7.5 7.6,4 12,4 C16.4,4 20,7.5 20,13"));
        canvas.Children.Add(Line("M4,13 L4,16 C4,17.1 4.9,18 6,18 L8,18 L8,11 L6,11 C4.9,11 4,11.9 4,13 Z"));
        canvas.Children.Add(Line("M20,13 L20,16 C20,17.1 19.1,18 18,18 L16,18 L16,11 L18,11 C19.1,11 20,11.9 20,13 Z"));
        canvas.Children.Add(Line("M16,18 C15.3,19.3 13.9,20 12,20 L10,20"));
        return new Viewbox
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = canvas
        };
    }

    public static ChatShellControl SupportChatControl()
    {
        var target = SupportPeer();
        // A blank id becomes the fixed fallback, and a blank name then takes the resolved id.
        var id = string.IsNullOrWhiteSpace(target.id) ? "kefu03" : target.id;
        var name = string.IsNullOrWhiteSpace(target.name) ? id : target.name;
        return new ChatShellControl(App.Services.GetRequiredService<IChatClient>(), id, name, "support");
    }

    public static Border MagcoinIcon(double size = 26)
    {
        // With size 26, the corner radius is 13, which makes a circle; the border is max(1, 1.43)
        // = 1.43 and the font is 16.12. With size 10, the border stays at 1 because 0.55 falls
        // below the minimum.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 245, 161, 26), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(255, 209, 107, 8), Offset = 1 }
                }
            },
            BorderBrush = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)),
            BorderThickness = new Thickness(Math.Max(1, size * 0.055)),
            Child = new TextBlock
            {
                Text = "M",
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontWeight = Microsoft.UI.Text.FontWeights.Black,
                FontSize = size * 0.62,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    private static (string? id, string? name) SupportPeer()
    {
        var config = App.Services.GetRequiredService<MacConfig>();
        var raw = config.Get("TalkSupport", "TalkList", "");
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Entries are separated by '|' and each has the form "id,name"; only the first
            // non-empty entry is used. For example, "a1, Anna | b2" gives id "a1" and name "Anna".
            // An entry without a comma uses its id as the name.
            var first = raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(first))
            {
                var parts = first.Split(',', StringSplitOptions.TrimEntries);
                var id = parts.Length > 0 ? parts[0] : "";
                var name = parts.Length > 1 ? parts[1] : id;
                // An entry with a blank id, such as ",Anna", falls through to the URL source
                // instead of trying later entries.
                if (!string.IsNullOrWhiteSpace(id))
                    return (id, name);
            }
        }

        // Only an absolute URL is accepted, so a relative or empty value skips this source.
        if (Uri.TryCreate(config.GetUrl("dingdangUrl", ""), UriKind.Absolute, out var dingdangUri))
        {
            var q = ParseQuery(dingdangUri.Query);
            var id = q.GetValueOrDefault("destVip", "");
            // Keys match case-insensitively, and a missing destName defaults to the id.
            var name = q.GetValueOrDefault("destName", id);
            if (!string.IsNullOrWhiteSpace(id))
                return (id, name);
        }

        return ("", "");
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The leading '?' is removed and empty pieces from "&&" are dropped. Splitting on the
        // first '=' keeps any later '=' inside the value. A key without '=' maps to an empty
        // value, and a repeated key keeps its last value. Uri.UnescapeDataString does not turn '+'
        // into a space.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            result[key] = value;
        }
        return result;
    }
}
