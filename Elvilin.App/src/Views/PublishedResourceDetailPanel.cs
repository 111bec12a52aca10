/*
 * Shows one resource the user has published, with server fields and local-record fields in two
 * labeled grids, a status line and a row of action buttons picked by the resource's status. Once
 * loaded, it fetches the publisher earnings and the category label, then tries quietly to make the
 * local download manager seed the torrent. Edit, disable and restore go through the service
 * client, and every successful response passes through ApplyResource. That method swaps _resource,
 * writes the local store, raises ResourceChanged and rebuilds the whole view. _status and _actions
 * survive each rebuild, while the row TextBlocks kept in fields are replaced every time.
 */
using Elvilin.App.Composition;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using Elvilin.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Windows.ApplicationModel.DataTransfer;

namespace Elvilin.App.Views;

public sealed class PublishedResourceDetailPanel : UserControl
{
    /// <summary>
    /// Every row and every action reads from this value, and ApplyResource replaces it after each
    /// successful server change.
    /// </summary>
    private PublishedResource _resource;
    /// <summary>
    /// This is the entry from PublishedResourceStore found by Id or InfoHash, and it is null when
    /// none exists. It supplies the .torrent path and seed root used for the magnet link, the 404
    /// rebuild upload and reseeding.
    /// </summary>
    private PublishedResourceLocalRecord? _local;
    /// <summary>
    /// _status and _actions are each created once and attached again to every rebuilt tree, which
    /// is why ApplyResource empties the old tree before building.
    /// </summary>
    private readonly TextBlock _status = MutedText("");
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly MagServiceClient _client;
    /// <summary>
    /// These three fields point at value TextBlocks from the most recent BuildContent, so the async
    /// loaders can fill them in later. They stay null until the first build.
    /// </summary>
    private TextBlock? _earnedValue;
    private TextBlock? _categoryValue;
    private TextBlock? _localSeedingValue;

    public PublishedResourceDetailPanel(PublishedResource resource)
    {
        _resource = resource;
        _local = FindLocal(resource);
        _client = App.Services.GetRequiredService<MagServiceClient>();
        Content = BuildContent();
        // The three steps run one after another, and the seeding attempt passes showStatus false,
        // so it never writes to the status line.
        Loaded += async (_, _) =>
        {
            await LoadPublisherEarningsAsync();
            await LoadCategoryLabelAsync();
            await EnsurePublisherSeedingAsync(showStatus: false);
        };
    }

    /// <summary>
    /// This event fires with the new resource after each successful update, disable or restore,
    /// before the view is rebuilt.
    /// </summary>
    public event EventHandler<PublishedResource>? ResourceChanged;

    private UIElement BuildContent()
    {
        var root = new StackPanel { Spacing = 14, Padding = new Thickness(0, 0, 0, 12) };
        root.Children.Add(Section("基本信息", "#2F80ED", BuildInfoGrid()));
        root.Children.Add(Section("本机状态", "#27AE60", BuildLocalGrid()));
        root.Children.Add(_status);
        root.Children.Add(_actions);
        // RenderActions clears _actions before filling it, so building the view again does not
        // duplicate buttons.
        RenderActions();
        return new ScrollViewer { Content = root };
    }

    private Grid BuildInfoGrid()
    {
        var grid = TwoColumnGrid();
        AddRow(grid, 0, "名称", MyPublishedResourcesPanel.DisplayTitle(_resource));
        AddRow(grid, 1, "资源 ID", $"#{_resource.Id}");
        AddRow(grid, 2, "状态", MyPublishedResourcesPanel.LocalizeStatus(_resource.Status));
        AddRow(grid, 3, "大小", MyPublishedResourcesPanel.FormatBytes(_resource.TotalBytes));
        AddRow(grid, 4, "文件数", _resource.FileCount.ToString());
        AddRow(grid, 5, "价格", MyPublishedResourcesPanel.PriceText(_resource));
        AddRow(grid, 6, "InfoHash", _resource.InfoHash, monospace: true);
        // The raw category code appears first; LoadCategoryLabelAsync later swaps it for the
        // server's label.
        _categoryValue = AddRow(grid, 7, "分类", string.IsNullOrWhiteSpace(_resource.Category) ? "-" : _resource.Category);
        AddRow(grid, 8, "发布时间", _resource.PublishedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "-");
        // This stays as the placeholder until LoadPublisherEarningsAsync writes the sum.
        _earnedValue = AddRow(grid, 9, "发布收益", "-");
        AddRow(grid, 10, "简介", string.IsNullOrWhiteSpace(_resource.Description) ? "-" : _resource.Description);
        return grid;
    }

    private async Task LoadCategoryLabelAsync()
    {
        if (_categoryValue is null) return;
        var categories = await _client.GetResourceCategoriesAsync();
        // The code is compared without regard to case, so a category "Video" matches an entry with
        // code "video". With no match, the raw code is shown, or the uncategorized text when the
        // code is blank.
        var match = categories.FirstOrDefault(item => string.Equals(item.Code, _resource.Category, StringComparison.OrdinalIgnoreCase));
        _categoryValue.Text = match?.Label ?? (string.IsNullOrWhiteSpace(_resource.Category) ? "未分类" : _resource.Category);
    }

    private Grid BuildLocalGrid()
    {
        var grid = TwoColumnGrid();
        AddRow(grid, 0, "本机记录", _local is null ? "未找到" : "已记录");
        // IsNullOrWhiteSpace returns true for a null _local, so in the else branch _local and its
        // path are both non-null.
        AddRow(grid, 1, ".torrent", string.IsNullOrWhiteSpace(_local?.TorrentPath) ? "-" : _local.TorrentPath, monospace: true);
        AddRow(grid, 2, "原始路径", string.IsNullOrWhiteSpace(_local?.SeedRoot) ? "-" : _local.SeedRoot, monospace: true);
        _localSeedingValue = AddRow(grid, 3, "做种状态", LocalSeedingText());
        return grid;
    }

    private async Task LoadPublisherEarningsAsync()
    {
        // The transaction query filters by InfoHash, so without one there is nothing to sum.
        if (_earnedValue is null || string.IsNullOrWhiteSpace(_resource.InfoHash)) return;
        double total = 0;
        // Pages hold 100 items and at most 10 are read, so no more than 1000 transactions are
        // counted.
        for (var page = 1; page <= 10; page++)
        {
            WalletTransactionsPage result;
            // Any failure or a null page ends the loop, and the partial total gathered so far is
            // kept.
            try { result = await _client.WalletTransactionsAsync(page, 100, "publisher_earn", _resource.InfoHash); }
            catch { break; }
            if (result is null) break;
            total += result.Items
                .Where(tx => string.Equals(tx.Direction, "in", StringComparison.OrdinalIgnoreCase))
                .Sum(tx => tx.Amount);
            // The loop stops on a short page or once the pages read cover Total. With Size 100 and
            // Total 250, pages 1 and 2 continue (100 and 200 are below 250), and page 3 stops (300
            // ≥ 250).
            if (result.Items.Count < result.Size || page * result.Size >= result.Total) break;
        }
        // A total of zero or below shows the dash instead of an amount.
        _earnedValue.Text = total > 0 ? $"{MyPublishedResourcesPanel.FormatCoin(total)} 磁力币" : "-";
    }

    private void RenderActions()
    {
        _actions.Children.Clear();
        _actions.Children.Add(Button("复制磁力链", (_, _) => CopyMagnet()));
        // Only the edit action is wrapped in RunUiActionAsync, so any exception it throws is
        // logged and shown on the status line.
        _actions.Children.Add(Button("更新资源", async (_, _) => await RunUiActionAsync("update resource", EditAsync), accent: true));
        // A published resource gets the disable button, and disabled, removed or hidden ones get
        // restore. Any other status gets neither.
        if (string.Equals(_resource.Status, "published", StringComparison.OrdinalIgnoreCase))
        {
            _actions.Children.Add(Button("下架资源", async (_, _) => await DisableAsync()));
        }
        else if (string.Equals(_resource.Status, "disabled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_resource.Status, "removed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_resource.Status, "hidden", StringComparison.OrdinalIgnoreCase))
        {
            _actions.Children.Add(Button("重新上架", async (_, _) => await RestoreAsync(), accent: true));
        }
    }

    private void CopyMagnet()
    {
        var magnet = MyPublishedResourcesPanel.Magnet(_resource, _local);
        // When no magnet link can be built, nothing is copied and no message is shown.
        if (string.IsNullOrWhiteSpace(magnet)) return;
        var data = new DataPackage();
        data.SetText(magnet);
        Clipboard.SetContent(data);
        ShowSuccess("已复制磁力链。");
    }

    private async Task DisableAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "下架发布资源",
            Content = "下架后，资源不再出现在平台目录，也不能被新用户购买。本地文件不会删除。",
            PrimaryButtonText = "下架",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // The close button is the default, so pressing Enter cancels instead of disabling.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        await MutateAsync(() => _client.DisablePublishedResourceAsync(_resource.Id));
    }

    /// <summary>
    /// A restore is followed by a reseeding attempt, while a disable is not.
    /// </summary>
    private Task RestoreAsync() => MutateAsync(() => _client.RestorePublishedResourceAsync(_resource.Id), ensureSeeding: true);

    private async Task EditAsync()
    {
        var title = new TextBox { Header = "名称", Text = MyPublishedResourcesPanel.DisplayTitle(_resource), MaxLength = 200 };
        var description = new TextBox { Header = "简介", Text = _resource.Description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96, MaxLength = 4000 };
        var category = new ComboBox { Header = "分类", HorizontalAlignment = HorizontalAlignment.Stretch };
        var categories = await _client.GetResourceCategoriesAsync();
        foreach (var item in categories)
        {
            category.Items.Add(new ComboBoxItem { Content = item.Label, Tag = item.Code });
        }
        // The resource's current category is preselected. If the server list lacks it, an extra
        // item holding the raw code is added so saving does not lose it. With neither, the first
        // item is chosen, or nothing when the list is empty.
        var current = category.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), _resource.Category, StringComparison.OrdinalIgnoreCase));
        if (current is null && !string.IsNullOrWhiteSpace(_resource.Category))
        {
            current = new ComboBoxItem { Content = _resource.Category, Tag = _resource.Category };
            category.Items.Add(current);
        }
        category.SelectedItem = current ?? category.Items.FirstOrDefault();
        var pricing = new ComboBox { Header = "计价方式", HorizontalAlignment = HorizontalAlignment.Stretch };
        pricing.Items.Add(new ComboBoxItem { Content = "免费", Tag = "free" });
        pricing.Items.Add(new ComboBoxItem { Content = "付费", Tag = "paid" });
        // Index 1 means paid because the items were added free first, then paid.
        pricing.SelectedIndex = string.Equals(_resource.PricingMode, "paid", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        var price = new NumberBox { Header = "资源价格（磁力币）", Minimum = 0, Maximum = 1_000_000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, Value = _resource.ResourcePrice, IsEnabled = pricing.SelectedIndex == 1 };
        // Switching to free disables the price box and resets it to 0, so a stale price is never
        // sent.
        pricing.SelectionChanged += (_, _) =>
        {
            price.IsEnabled = pricing.SelectedIndex == 1;
            if (!price.IsEnabled) price.Value = 0;
        };
        var allowPublic = new CheckBox { Content = "允许发布到公共 BT 网络", IsChecked = _resource.AllowPublicBTPublish };
        var fixedInfo = MutedText($"InfoHash、资源文件、大小和文件数不可修改。\n{_resource.InfoHash}  |  {MyPublishedResourcesPanel.FormatBytes(_resource.TotalBytes)}  |  {_resource.FileCount} 个文件");
        fixedInfo.FontFamily = new FontFamily("Consolas");
        var content = new StackPanel { Spacing = 12, MinWidth = 440 };
        content.Children.Add(fixedInfo);
        content.Children.Add(title);
        content.Children.Add(description);
        content.Children.Add(category);
        content.Children.Add(pricing);
        content.Children.Add(price);
        content.Children.Add(allowPublic);
        var dialog = new ContentDialog
        {
            Title = "更新资源",
            Content = new ScrollViewer { Content = content, MaxHeight = 560 },
            PrimaryButtonText = "更新",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var newTitle = title.Text.Trim();
        var paid = pricing.SelectedIndex == 1;
        // A cleared NumberBox reports NaN, which is treated here as 0.
        var amount = double.IsNaN(price.Value) ? 0 : price.Value;
        // Both checks run only after the dialog closes. A failed check shows an error and sends
        // nothing, so any edits made in the dialog are lost.
        if (newTitle.Length == 0)
        {
            ShowError("资源名称不能为空。");
            return;
        }
        if (paid && amount <= 0)
        {
            ShowError("付费资源的价格必须大于 0。");
            return;
        }
        // The unchangeable facts (InfoHash, size, file count, magnet, torrent name) are sent along
        // with the edited fields, taken from the current resource and local record.
        await UpdateAsync(new UpdatePublishedResourceRequest
        {
            InfoHash = _resource.InfoHash,
            Title = newTitle,
            DisplayName = newTitle,
            Description = description.Text.Trim(),
            Category = (category.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "other",
            PricingMode = paid ? "paid" : "free",
            ResourcePrice = paid ? amount : 0,
            AllowPublicBTPublish = allowPublic.IsChecked ?? false,
            OriginalTotalBytes = _resource.TotalBytes,
            OriginalFileCount = _resource.FileCount,
            OriginalMagnetUri = MyPublishedResourcesPanel.Magnet(_resource, _local),
            OriginalTorrentName = _resource.TorrentName
        });
    }

    private async Task UpdateAsync(UpdatePublishedResourceRequest request)
    {
        _status.Foreground = Brush("#6B7280");
        _status.Text = "正在更新资源...";
        AppLog.Info("publish", $"update start id={_resource.Id} mode={request.PricingMode} price={request.ResourcePrice} category={request.Category}");

        var result = await _client.UpdatePublishedResourceAsync(_resource.Id, request);
        // On a 404 the request is sent once more with the local .torrent attached as Base64. The
        // response's Created flag then tells whether the server built a new record.
        if (!result.IsSuccess && result.Error?.StatusCode == 404)
        {
            var torrentPath = _local?.TorrentPath;
            // Without a readable .torrent path, no retry is made and the update ends with an
            // error.
            if (string.IsNullOrWhiteSpace(torrentPath) || !File.Exists(torrentPath))
            {
                ShowError("服务端记录已丢失，且本机找不到原 .torrent，无法重建。");
                return;
            }
            try
            {
                var bytes = await File.ReadAllBytesAsync(torrentPath);
                // `with` makes a copy of the record that carries TorrentData, and the original
                // request is left as it was.
                result = await _client.UpdatePublishedResourceAsync(_resource.Id, request with { TorrentData = Convert.ToBase64String(bytes) });
            }
            catch (Exception ex)
            {
                ShowError("读取原种子失败：" + ex.Message);
                return;
            }
        }

        // A failed retry ends here as well, and so does a success that returns no resource.
        if (!result.IsSuccess || result.Value?.Resource is null)
        {
            ShowError(result.Error?.Message ?? "更新失败");
            return;
        }

        var created = result.Value.Created;
        AppLog.Info("publish", $"update response id={result.Value.Resource.Id} created={created} mode={result.Value.Resource.PricingMode} price={result.Value.Resource.ResourcePrice}");
        ApplyResource(result.Value.Resource);
        await EnsurePublisherSeedingAsync(showStatus: false);
        ShowSuccess(created ? "服务端原记录不存在，已重建并更新。" : "资源已更新。");
    }

    /// <summary>
    /// The operation name goes only into the log, and the shown message is always the
    /// update-failure text plus the exception message.
    /// </summary>
    private async Task RunUiActionAsync(string operation, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            AppLog.Error("publish", $"{operation} failed", ex);
            ShowError("更新资源失败：" + ex.Message);
        }
    }

    /// <summary>
    /// This returns the first download task whose info hash matches, ignoring case, or null when
    /// none matches.
    /// </summary>
    private TorrentTaskRecord? LocalTask()
        => App.Services.GetRequiredService<DownloadManager>().Tasks
            .FirstOrDefault(x => string.Equals(x.InfoHash, _resource.InfoHash, StringComparison.OrdinalIgnoreCase));

    private string LocalSeedingText()
    {
        var task = LocalTask();
        // A seeding task shows its peer count, and any other task shows its raw status string.
        return task is null ? "本机无对应任务" : task.Status == "seeding" ? $"做种中（{task.PeerCount} peer）" : task.Status;
    }

    /// <summary>
    /// There are two paths. An existing task is asked to keep seeding. Without one, a new task is
    /// queued from the local .torrent and seed root, and then seeding is ensured. Exceptions are
    /// shown only when showStatus is true.
    /// </summary>
    private async Task EnsurePublisherSeedingAsync(bool showStatus)
    {
        var dm = App.Services.GetRequiredService<DownloadManager>();
        var task = LocalTask();
        try
        {
            if (task is not null)
            {
                await dm.EnsureSeedingAsync(task.InfoHash);
                RefreshLocalState(showStatus ? "已自动恢复做种。" : "");
                return;
            }
            // The rebuild needs a seed root, a torrent path and an existing .torrent file, and if
            // any is missing the method does nothing.
            if (string.IsNullOrWhiteSpace(_local?.SeedRoot) || string.IsNullOrWhiteSpace(_local.TorrentPath) || !File.Exists(_local.TorrentPath)) return;
            var rebuilt = await dm.QueueTorrentFileAsync(_local.TorrentPath, _local.SeedRoot, "");
            // The info hash of the queued task is used, not the one from _resource.
            await dm.EnsureSeedingAsync(rebuilt.InfoHash);
            RefreshLocalState(showStatus ? "已自动重建做种任务。" : "");
        }
        catch (Exception ex)
        {
            if (showStatus) ShowError(ex.Message);
        }
    }

    private void RefreshLocalState(string message)
    {
        if (_localSeedingValue is not null) _localSeedingValue.Text = LocalSeedingText();
        // An empty message changes only the seeding row and leaves the status line as it is.
        if (!string.IsNullOrWhiteSpace(message)) ShowSuccess(message);
    }

    /// <summary>
    /// MutateAsync is shared by disable and restore: it shows progress, calls the server, and on
    /// success applies the resource and optionally reseeds.
    /// </summary>
    private async Task MutateAsync(Func<Task<Result<PublishedResource>>> action, bool ensureSeeding = false)
    {
        _status.Foreground = Brush("#6B7280");
        _status.Text = "正在更新...";
        var result = await action();
        // Success with a null value is treated as failure.
        if (!result.IsSuccess || result.Value is null)
        {
            ShowError(result.Error?.Message ?? "更新失败");
            return;
        }
        ApplyResource(result.Value);
        if (ensureSeeding) await EnsurePublisherSeedingAsync(showStatus: false);
        ShowSuccess("已更新。");
    }

    private void ApplyResource(PublishedResource resource)
    {
        _resource = resource;
        try
        {
            // The store write comes before FindLocal so the lookup can see the updated entry. A
            // failed write is logged and does not stop the view refresh.
            PublishedResourceStore.Upsert(resource, MyPublishedResourcesPanel.Magnet(resource, _local), _local?.TorrentPath ?? "", _local?.SeedRoot ?? "");
        }
        catch (Exception ex)
        {
            AppLog.Error("publish", $"local resource index update failed id={resource.Id}", ex);
        }
        // If the lookup finds nothing, the earlier local record is kept.
        _local = FindLocal(resource) ?? _local;
        ResourceChanged?.Invoke(this, resource);
        // The whole view is rebuilt from the new _resource. The old tree is emptied first, since
        // the shared status and action controls can have only one parent, and then detached. The
        // rebuilt rows are new TextBlocks, so earnings and the category label are fetched again
        // into them below.
        ((Content as ScrollViewer)?.Content as Panel)?.Children.Clear();
        Content = null;
        Content = BuildContent();
        _ = LoadPublisherEarningsAsync();
        _ = LoadCategoryLabelAsync();
    }

    /// <summary>
    /// The first stored entry matching by Id or by InfoHash (ignoring case) wins.
    /// </summary>
    private static PublishedResourceLocalRecord? FindLocal(PublishedResource resource)
        => PublishedResourceStore.Load().FirstOrDefault(x => x.Id == resource.Id || string.Equals(x.InfoHash, resource.InfoHash, StringComparison.OrdinalIgnoreCase));

    private void ShowSuccess(string message)
    {
        _status.Foreground = Brush("#27AE60");
        _status.Text = message;
    }

    private void ShowError(string message)
    {
        _status.Foreground = Brush("#EB5757");
        _status.Text = message;
    }

    private static Border Section(string title, string color, UIElement content)
    {
        var panel = new StackPanel { Spacing = 12 };
        // Each section is a colored heading above its content, inside a rounded, bordered card.
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brush(color) });
        panel.Children.Add(content);
        return new Border
        {
            Child = panel,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderBrush = Brush("#D0DAEF"),
            BorderThickness = new Thickness(1),
            Background = Application.Current.Resources["LayerFillColorDefaultBrush"] as Brush ?? new SolidColorBrush(Microsoft.UI.Colors.White)
        };
    }

    private static Grid TwoColumnGrid()
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        // The label column is fixed at 110 pixels, and the value column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Auto-height rows are added until the index exists, so adding row 7 to a grid with 7 rows
    /// adds one more. The value TextBlock is returned so callers can update it later.
    /// </summary>
    private static TextBlock AddRow(Grid grid, int row, string label, string value, bool monospace = false)
    {
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        var labelBlock = MutedText(label);
        Grid.SetRow(labelBlock, row);
        Grid.SetColumn(labelBlock, 0);
        grid.Children.Add(labelBlock);

        var valueBlock = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        if (monospace) valueBlock.FontFamily = new FontFamily("Consolas");
        Grid.SetRow(valueBlock, row);
        Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(valueBlock);
        return valueBlock;
    }

    private static Button Button(string text, RoutedEventHandler click, bool accent = false)
    {
        // All buttons share the same corner radius and padding, and accent buttons additionally
        // get a solid fill with white text.
        var button = new Button { Content = text, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7, 14, 7) };
        if (accent)
        {
            button.Background = Brush("#2F80ED");
            button.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            button.BorderBrush = Brush("#1C5DAE");
        }
        button.Click += click;
        return button;
    }

    private static TextBlock MutedText(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 96, 104, 120))
    };

    /// <summary>
    /// The input must hold six hex digits after the leading '#' characters, and alpha is always
    /// 255. For "#2F80ED", r is 0x2F = 47, g is 0x80 = 128 and b is 0xED = 237. Shorter input
    /// throws on the slicing.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var normalized = hex.TrimStart('#');
        var r = Convert.ToByte(normalized[..2], 16);
        var g = Convert.ToByte(normalized.Substring(2, 2), 16);
        var b = Convert.ToByte(normalized.Substring(4, 2), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }
}
