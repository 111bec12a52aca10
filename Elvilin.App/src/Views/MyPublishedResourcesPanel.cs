/*
 * Shows the account's published resources as a vertical list of clickable rows under a status
 * line. ReloadAsync fetches the server list through MagServiceClient, merges it with the records
 * stored on this machine, rewrites the status text and rebuilds every row. It runs when the
 * control loads and again whenever the host calls it. Clicking a row raises ResourceSelected with
 * that row's resource and leaves what happens next to the host.
 */
using Elvilin.App.Composition;
using Elvilin.Core.Api;
using Elvilin.Core.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Elvilin.App.Views;

/// <summary>The account's published resources (the server's list joined with this machine's records).</summary>
public sealed partial class MyPublishedResourcesPanel : UserControl
{
    private readonly StackPanel _list = new() { Spacing = 8 };
    private readonly TextBlock _status = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

    public MyPublishedResourcesPanel()
    {
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(_status);
        root.Children.Add(_list);
        Content = new ScrollViewer { Content = root };
        // Loaded can fire again each time the control re-enters the visual tree, and each time the
        // list is rebuilt from scratch.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>Raised when a resource is clicked, to open its detail.</summary>
    public event EventHandler<PublishedResource>? ResourceSelected;

    public async Task ReloadAsync()
    {
        _status.Text = "正在读取已发布资源…";
        var result = await App.Services.GetRequiredService<MagServiceClient>().GetMyPublishedResourcesAsync();
        // When the call fails, null goes in place of the server list, so the rows come from the
        // local store alone and the status line reports the error instead of a count.
        var resources = Join(result.IsSuccess ? result.Value?.Resources : null, PublishedResourceStore.Load());
        _status.Text = result.IsSuccess
            ? resources.Count == 0 ? "还没有发布资源。" : $"共 {resources.Count} 个资源"
            : $"服务器列表读取失败（{result.Error?.Message}），显示本机记录。";
        // Clearing first makes a reload replace the rows instead of appending to them.
        _list.Children.Clear();
        foreach (var resource in resources)
        {
            var row = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8) };
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = DisplayTitle(resource), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            text.Children.Add(new TextBlock
            {
                Text = $"{LocalizeStatus(resource.Status)} · {PriceText(resource)} · {FormatBytes(resource.TotalBytes)}",
                Opacity = 0.7
            });
            row.Content = text;
            // The lambda captures this iteration's resource, so each row reports its own entry.
            row.Click += (_, _) => ResourceSelected?.Invoke(this, resource);
            _list.Children.Add(row);
        }
    }
}
