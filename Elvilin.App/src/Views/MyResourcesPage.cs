/*
 * Lays out the My Resources tab as a toolbar row over the published-resources list, with one
 * overlay grid spanning both rows. The overlay holds whichever of the publish form, a resource's
 * detail or the support chat is open. ShowOverlay sets the overlay's title and content and makes
 * it visible, and CloseOverlay drops the content and collapses it. Only one panel shows at a time,
 * and opening another replaces the first. Publishing and detail changes feed back by reloading the
 * list, and the toolbar's status text reports failures to open the publish form.
 */
using Elvilin.App.ViewModels;
using Elvilin.Core.Api;
using Elvilin.Core.Download;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Elvilin.App.Views;

/// <summary>
/// The My Resources tab: the account's published resources, with the publish panel, a resource's
/// detail and the support chat in one overlay over the list.
/// </summary>
public sealed class MyResourcesPage : UserControl
{
    private readonly MyPublishedResourcesPanel _resources = new();
    /// <summary>
    /// Starts collapsed and spans both root rows, so when shown it covers the toolbar and the list.
    /// </summary>
    private readonly Grid _overlay = new() { Visibility = Visibility.Collapsed, RowSpacing = 8, Padding = new Thickness(16) };
    private readonly TextBlock _overlayTitle = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _overlayHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock _status = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    public MyResourcesPage()
    {
        var publish = new Button { Content = "发布资源" };
        publish.Click += (_, _) => OpenPublishResource();
        var refresh = new Button { Content = "刷新" };
        refresh.Click += async (_, _) => await _resources.ReloadAsync();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 12, 16, 8) };
        bar.Children.Add(publish);
        bar.Children.Add(refresh);
        bar.Children.Add(SharedUi.SupportButton((_, _) => OpenSupport()));
        bar.Children.Add(_status);
        _resources.ResourceSelected += (_, resource) => ShowDetail(resource);
        _resources.Margin = new Thickness(16, 0, 16, 16);

        var close = new Button { Content = "关闭", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => CloseOverlay();
        var header = new Grid();
        header.Children.Add(_overlayTitle);
        header.Children.Add(close);
        _overlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _overlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // A page-background brush keeps the list from showing through the overlay; if the theme
        // resource is missing, the background is null and the overlay has none.
        _overlay.Background = Application.Current.Resources.TryGetValue("ApplicationPageBackgroundThemeBrush", out var brush) ? brush as Microsoft.UI.Xaml.Media.Brush : null;
        _overlay.Children.Add(header);
        Grid.SetRow(_overlayHost, 1);
        _overlay.Children.Add(_overlayHost);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(_resources, 1);
        root.Children.Add(_resources);
        // Added last, so it draws above the toolbar and the list that share the same grid.
        Grid.SetRowSpan(_overlay, 2);
        root.Children.Add(_overlay);
        Content = root;
    }

    public void OpenSupport() => ShowOverlay("联系客服", SharedUi.SupportChatControl());

    /// <summary>
    /// As on the download page: the publish panel, or the publish promo page when a fresh balance
    /// says the account may not publish (a failed refresh still opens the panel).
    /// </summary>
    public async void OpenPublishResource()
    {
        // The method is async void, so this catch is the only place its failures are handled;
        // anything thrown by the balance refresh or by building a panel ends up as toolbar status
        // text.
        try
        {
            var dm = App.Services.GetRequiredService<DownloadManager>();
            // Both conditions must hold for the promo page: refreshed=true with
            // CanPublishResource=false shows the promo, while refreshed=false falls through to the
            // form whatever the flag says.
            var refreshed = await dm.RefreshBalanceAsync();
            // Also updates the balance held by the main view model; Execute is called without
            // waiting for any result.
            App.Services.GetRequiredService<MainViewModel>().RefreshBalanceCommand.Execute(null);
            if (refreshed && !dm.CanPublishResource)
            {
                var url = DownloadPage.BuildPublishPromoUrl();
                // An empty promo URL leaves the overlay closed and puts a hint about the
                // publishUrl setting in the toolbar status instead.
                if (string.IsNullOrWhiteSpace(url)) _status.Text = "发布说明页未配置，请检查 main.txt 的 [Url] publishUrl。";
                else ShowOverlay("发布资源", new WebTabPage(url));
                return;
            }
            // The panel gets CloseOverlay for its cancel button and a success callback that closes
            // the overlay and reloads the list; the callback is queued on this page's dispatcher,
            // so that work runs later on the UI thread.
            ShowOverlay("发布资源", new PublishResourcePanel(CloseOverlay, () => DispatcherQueue.TryEnqueue(async () =>
            {
                CloseOverlay();
                await _resources.ReloadAsync();
            })));
        }
        catch (Exception ex)
        {
            _status.Text = $"打开发布资源失败：{ex.GetType().Name} - {ex.Message}";
        }
    }

    private void ShowDetail(PublishedResource resource)
    {
        var panel = new PublishedResourceDetailPanel(resource);
        // Any change reported by the detail panel reloads the list, while the overlay stays open
        // on the same panel.
        panel.ResourceChanged += async (_, _) => await _resources.ReloadAsync();
        ShowOverlay("资源详情", panel);
    }

    private void ShowOverlay(string title, UIElement content)
    {
        _overlayTitle.Text = title;
        _overlayHost.Content = content;
        _overlay.Visibility = Visibility.Visible;
    }

    private void CloseOverlay()
    {
        // Removing the content takes the hosted panel out of the tree, so the next ShowOverlay
        // starts from a freshly built one.
        _overlayHost.Content = null;
        _overlay.Visibility = Visibility.Collapsed;
    }
}
