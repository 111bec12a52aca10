/*
 * Collects a publish form and turns it into a published, seeded resource. PickAsync fills the
 * source path and a default title, and LoadCategoriesAsync fills the category list when the
 * control loads. PublishAsync runs the steps in order: validate, create the torrent off the UI
 * thread, send the publish request, store the server's resource locally with the torrent path and
 * seed root, queue the torrent in the download manager and make sure it seeds, then call the
 * success callback. The two callbacks from the host are the panel's only way to close itself or
 * report success.
 */
using Elvilin.App.Composition;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Network;
using Elvilin.Core.Publish;
using Elvilin.Core.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace Elvilin.App.Views;

/// <summary>
/// Publishing a resource: a file or folder, its title, category, price and description. It makes
/// the .torrent, publishes it, records it locally and seeds it from where it lies.
/// </summary>
public sealed partial class PublishResourcePanel : UserControl
{
    /// <summary>
    /// _onClose backs the cancel button; _onPublished is called at the end of each successful
    /// publish.
    /// </summary>
    private readonly Action _onClose;
    private readonly Action _onPublished;
    private readonly TextBox _source = new() { Header = "文件或文件夹", IsReadOnly = true };
    private readonly TextBox _title = new() { Header = "标题", PlaceholderText = "留空则用文件名" };
    /// <summary>
    /// DisplayMemberPath shows each CategoryItem's Label, while the selected item's Code is what
    /// goes into the request.
    /// </summary>
    private readonly ComboBox _category = new() { Header = "分类", MinWidth = 200, DisplayMemberPath = "Label" };
    private readonly ToggleSwitch _paid = new() { Header = "付费资源", OffContent = "免费", OnContent = "付费" };
    /// <summary>
    /// Minimum 0 bounds the spin input, but Validate still rejects 0, NaN (an empty box) and
    /// infinity when the resource is paid.
    /// </summary>
    private readonly NumberBox _price = new() { Header = "价格（磁力币）", Minimum = 0, Value = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    private readonly TextBox _description = new() { Header = "简介", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
    private readonly CheckBox _allowPublicBt = new() { Content = "允许公共 BT 网络传播" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _publish = new() { Content = "发布" };

    public PublishResourcePanel(Action onClose, Action onPublished)
    {
        _onClose = onClose;
        _onPublished = onPublished;
        var pickFile = new Button { Content = "选择文件" };
        pickFile.Click += async (_, _) => await PickAsync(folder: false);
        var pickFolder = new Button { Content = "选择文件夹" };
        pickFolder.Click += async (_, _) => await PickAsync(folder: true);
        var cancel = new Button { Content = "取消" };
        cancel.Click += (_, _) => _onClose();
        _publish.Click += async (_, _) => await PublishAsync();
        // The price box can only be edited while the paid switch is on; turning the switch off
        // keeps the value, but BuildRequest sends 0 for a free resource.
        _paid.Toggled += (_, _) => _price.IsEnabled = _paid.IsOn;
        _price.IsEnabled = false;

        var picks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { pickFile, pickFolder } };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _publish, cancel } };
        var form = new StackPanel { Spacing = 10, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var element in new UIElement[] { _source, picks, _title, _category, _paid, _price, _description, _allowPublicBt, buttons, _status })
            form.Children.Add(element);
        Content = new ScrollViewer { Content = form };
        // Categories load each time the panel is loaded, and the first one is selected when the
        // list is not empty.
        Loaded += async (_, _) => await LoadCategoriesAsync();
    }

    /// <summary>
    /// Code is sent to the server, and Label is what the ComboBox displays.
    /// </summary>
    private sealed record CategoryItem(string Code, string Label);

    private async Task LoadCategoriesAsync()
    {
        var categories = await App.Services.GetRequiredService<MagServiceClient>().GetResourceCategoriesAsync();
        _category.ItemsSource = categories.Select(c => new CategoryItem(c.Code, c.Label)).ToList();
        // With an empty list nothing is selected, and the request later carries an empty category
        // code.
        if (categories.Count > 0) _category.SelectedIndex = 0;
    }

    private async Task PickAsync(bool folder)
    {
        // In a WinUI 3 desktop app a picker needs the owner window's handle before it can be
        // shown.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        string? path;
        if (folder)
        {
            var picker = new FolderPicker();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            // The folder picker also needs at least one filter entry; "*" matches everything.
            picker.FileTypeFilter.Add("*");
            path = (await picker.PickSingleFolderAsync())?.Path;
        }
        else
        {
            var picker = new FileOpenPicker();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            picker.FileTypeFilter.Add("*");
            path = (await picker.PickSingleFileAsync())?.Path;
        }
        // A cancelled picker returns null, which leaves the form as it was.
        if (path is null) return;
        _source.Text = path;
        // A title the user has typed is kept; only an empty title takes the picked name, so
        // picking C:\Data\Movies gives the title Movies.
        if (string.IsNullOrWhiteSpace(_title.Text)) _title.Text = Path.GetFileName(path);
    }

    private async Task PublishAsync()
    {
        // A validation failure stops before any work: the message goes to the status line and the
        // button stays enabled.
        var issue = Validate(_source.Text, _paid.IsOn, _price.Value);
        if (issue is not null)
        {
            _status.Text = issue;
            return;
        }
        // Disabling the button keeps a second click from starting a parallel publish; finally
        // re-enables it on every path, early returns included.
        _publish.IsEnabled = false;
        try
        {
            _status.Text = "正在生成种子…";
            var settings = AppSettings.Load();
            // Torrent creation reads and hashes the content, so it runs on the thread pool; it is
            // given the torrent directory derived from the publish root setting.
            var created = await Task.Run(() => ElvilinTorrentCreator.CreateAsync(_source.Text, TaskSidecarStore.TorrentDirectory(settings.PublishResourceRootDirectory)));
            _status.Text = "正在发布…";
            // A missing category selection becomes an empty code, and since IsChecked can be null,
            // only true counts as allowing public BT.
            var request = BuildRequest(created, _title.Text, (_category.SelectedItem as CategoryItem)?.Code ?? "", _paid.IsOn, _price.Value, _description.Text, _allowPublicBt.IsChecked == true);
            var result = await App.Services.GetRequiredService<MagServiceClient>().PublishResourceAsync(request);
            // A success response without a resource in its body is treated as a failure, so
            // nothing is stored or seeded.
            if (!result.IsSuccess || result.Value?.Resource is not { } resource)
            {
                _status.Text = "发布失败：" + (result.Error?.Message ?? "服务器没有返回资源");
                return;
            }
            // The local record is written before seeding starts, so it remains even if queuing or
            // seeding throws below.
            PublishedResourceStore.Upsert(resource, created.MagnetUri, created.TorrentPath, created.SeedRoot);
            _status.Text = "已发布，正在校验并做种…";
            var dm = App.Services.GetRequiredService<DownloadManager>();
            // Queues the new torrent with SeedRoot as its location, pointing the task at the
            // published content where it already lies.
            var task = await dm.QueueTorrentFileAsync(created.TorrentPath, created.SeedRoot, "");
            await dm.EnsureSeedingAsync(task.InfoHash);
            AppLog.Info("publish", $"published id={resource.Id} hash={resource.InfoHash}");
            _status.Text = "发布成功，已开始做种。";
            // Reached only after seeding is ensured; MyResourcesPage passes a callback that closes
            // the overlay and reloads the list.
            _onPublished();
        }
        catch (Exception ex)
        {
            // Exceptions from any step, torrent creation included, are logged and shown; a server
            // entry or local record made before the failing step stays in place.
            AppLog.Error("publish", "publish failed", ex);
            _status.Text = "发布失败：" + ex.Message;
        }
        finally
        {
            _publish.IsEnabled = true;
        }
    }
}
