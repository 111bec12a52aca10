/*
 * A settings panel that fills its controls from the stored settings when it loads, and writes them
 * back whenever any control changes. The _loading flag is raised while LoadSettings runs, so the
 * change events caused by filling the controls do not trigger saves. Each save stores a new
 * snapshot first. It then passes the upload mode to the shared DownloadManager and imports tasks
 * when the download directory's full path has changed. The account buttons show the login dialog
 * or run sign-out through AccountLifecycleService, redraw the account text from the shared AppData
 * and raise AccountChanged.
 */
using Elvilin.App.Composition;
using Elvilin.Core;
using Elvilin.Core.Download;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Elvilin.App.Views;

public sealed partial class DownloadSettingsPanel : UserControl
{
    /// <summary>
    /// Pairs the label with a byte rate; ToString returns the label, so the combo box shows it.
    /// </summary>
    private sealed record SpeedItem(string Text, int BytesPerSecond)
    {
        public override string ToString() => Text;
    }

    private static class SpeedItems
    {
        /// <summary>
        /// The zero entry is the no-limit choice; for example, 512 * 1024 stores 524288 bytes per
        /// second.
        /// </summary>
        public static IReadOnlyList<SpeedItem> Download { get; } =
        [
            new("不限速", 0),
            new("512 KB/s", 512 * 1024),
            new("1 MB/s", 1024 * 1024),
            new("2 MB/s", 2 * 1024 * 1024),
            new("5 MB/s", 5 * 1024 * 1024),
            new("10 MB/s", 10 * 1024 * 1024),
        ];

        public static IReadOnlyList<SpeedItem> Upload { get; } =
        [
            new("不限速", 0),
            new("50 KB/s", 50 * 1024),
            new("100 KB/s", 100 * 1024),
            new("256 KB/s", 256 * 1024),
            new("512 KB/s", 512 * 1024),
            new("1 MB/s", 1024 * 1024),
        ];

        /// <summary>
        /// Matches the stored rate exactly; an unlisted value such as 300000 falls back to the
        /// first, zero entry, so it is shown and later saved as 0.
        /// </summary>
        public static SpeedItem Find(IReadOnlyList<SpeedItem> items, int value)
            => items.FirstOrDefault(i => i.BytesPerSecond == value) ?? items[0];
    }

    private sealed record UploadModeItem(string Text, string Value)
    {
        public override string ToString() => Text;
    }

    private static class UploadModeItems
    {
        public static IReadOnlyList<UploadModeItem> All { get; } =
        [
            new("付费上传", "paid"),
            new("免费上传", "free"),
            new("关闭上传", "disabled"),
        ];

        /// <summary>
        /// A null or unknown mode string falls back to the first entry, "paid".
        /// </summary>
        public static UploadModeItem Find(string value)
            => All.FirstOrDefault(i => i.Value == value) ?? All[0];
    }

    private readonly AppData _appData;
    /// <summary>
    /// True only while LoadSettings assigns the controls; SaveIfReady does not save then.
    /// </summary>
    private bool _loading;

    public DownloadSettingsPanel()
    {
        InitializeComponent();
        // Resolved once; the same instance supplies the account fields and receives the upload
        // mode on every save.
        _appData = App.Services.GetRequiredService<AppData>();
        // Settings are reloaded from disk each time Loaded fires, which overwrites whatever the
        // controls showed before.
        Loaded += (_, _) =>
        {
            LoadSettings();
        };
    }

    /// <summary>
    /// Raised only after a successful login or sign-out, so listeners can refresh views that depend
    /// on the account.
    /// </summary>
    public event EventHandler? AccountChanged;

    private void LoadSettings()
    {
        // Must be set before ItemsSource and the values are assigned, because those assignments
        // raise the toggle, selection and value events that lead to SaveIfReady.
        _loading = true;
        DownloadLimitBox.ItemsSource = SpeedItems.Download;
        UploadLimitBox.ItemsSource = SpeedItems.Upload;
        UploadModeBox.ItemsSource = UploadModeItems.All;
        var settings = AppSettings.Load();
        DownloadPathText.Text = settings.DownloadDirectory;
        MaxConnectionsBox.Value = settings.MaxConnections;
        ListeningPortBox.Value = settings.ListeningPort;
        EnableDhtSwitch.IsOn = settings.EnableDht;
        AutoLanScanSwitch.IsOn = settings.AutoLanPeerScan;
        DownloadLimitBox.SelectedItem = SpeedItems.Find(SpeedItems.Download, settings.DownloadSpeedLimitBytesPerSec);
        UploadLimitBox.SelectedItem = SpeedItems.Find(SpeedItems.Upload, settings.UploadSpeedLimitBytesPerSec);
        UploadModeBox.SelectedItem = UploadModeItems.Find(settings.UploadMode);
        RenderUploadModeHelp(settings.UploadMode);
        RenderAccount();
        StatusText.Text = "设置会立即保存；新添加或重新启动的任务会使用新的下载目录和上传模式。";
        _loading = false;
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads
        };
        picker.FileTypeFilter.Add("*");
        // The picker is tied to the main window's handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var folder = await picker.PickSingleFolderAsync();
        // Null means the user cancelled, and nothing is saved.
        if (folder is null) return;
        DownloadPathText.Text = folder.Path;
        SaveCurrent();
    }

    private void ResetFolder_Click(object sender, RoutedEventArgs e)
    {
        // Saves immediately; the import in SaveCurrent runs only if the default path differs from
        // the stored one.
        DownloadPathText.Text = AppSettings.Defaults().DownloadDirectory;
        SaveCurrent();
    }

    private void CopyDeviceId_Click(object sender, RoutedEventArgs e)
    {
        var package = new DataPackage();
        package.SetText(_appData.DeviceId);
        Clipboard.SetContent(package);
        StatusText.Text = "已复制设备 ID。";
    }

    private async void AccountLogin_Click(object sender, RoutedEventArgs e)
    {
        // Only a true result redraws the account and notifies listeners.
        if (await AccountDialogService.ShowAsync(XamlRoot))
        {
            RenderAccount();
            AccountChanged?.Invoke(this, EventArgs.Empty);
            StatusText.Text = $"已登录：{_appData.VipName}";
        }
    }

    private async void LocalLogout_Click(object sender, RoutedEventArgs e)
    {
        // With no configured account, the confirmation dialog is skipped.
        if (!_appData.IsConfigured)
        {
            StatusText.Text = "当前未登录。";
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "本地退出登录",
            Content = "将先结算/释放当前账号的下载资源，然后清空本机账号缓存。下载任务和已下载文件会保留。",
            PrimaryButtonText = "退出",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than the primary button, including closing the dialog, cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            StatusText.Text = "正在退出登录...";
            // If sign-out throws, the catch shows its message, and the account display and
            // AccountChanged are left untouched.
            await App.Services.GetRequiredService<AccountLifecycleService>().SignOutAsync();
            RenderAccount();
            AccountChanged?.Invoke(this, EventArgs.Empty);
            StatusText.Text = "已退出登录。会员页会在下次打开时显示登录入口。";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"退出登录失败：{ex.Message}";
        }
    }

    /// <summary>
    /// The three handlers match the toggle, selection and number event signatures, and all lead to
    /// SaveIfReady.
    /// </summary>
    private void ToggleSettingChanged(object sender, RoutedEventArgs e) => SaveIfReady();

    private void SelectionSettingChanged(object sender, SelectionChangedEventArgs e) => SaveIfReady();

    private void NumberSettingChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => SaveIfReady();

    private void SaveIfReady()
    {
        if (!_loading) SaveCurrent();
    }

    /// <summary>
    /// Builds a full snapshot from the controls, reading the stored settings first to keep the
    /// publish root, which this panel does not edit, and to compare against the old download
    /// directory.
    /// </summary>
    private async void SaveCurrent()
    {
        var previous = AppSettings.Load();
        // With no selection the mode becomes "paid", the same as the first UploadModeItems entry.
        var uploadMode = (UploadModeBox.SelectedItem as UploadModeItem)?.Value ?? "paid";
        var settings = new AppSettingsSnapshot(
            DownloadPathText.Text,
            previous.PublishResourceRootDirectory,
            uploadMode,
            // A cleared number box reads NaN; the stored value is kept then.
            double.IsNaN(MaxConnectionsBox.Value) ? previous.MaxConnections : (int)Math.Round(MaxConnectionsBox.Value),
            double.IsNaN(ListeningPortBox.Value) ? previous.ListeningPort : (int)Math.Round(ListeningPortBox.Value),
            (DownloadLimitBox.SelectedItem as SpeedItem)?.BytesPerSecond ?? 0,
            (UploadLimitBox.SelectedItem as SpeedItem)?.BytesPerSecond ?? 0,
            EnableDhtSwitch.IsOn,
            AutoLanScanSwitch.IsOn);
        AppSettings.Save(settings);
        // AppData gets the new mode even if applying it to the download manager fails below.
        _appData.UploadMode = settings.UploadMode;

        int imported = 0;
        string? applyError = null;
        // A runtime failure leaves the settings saved, and the status says they weren't applied.
        try
        {
            var downloads = App.Services.GetRequiredService<DownloadManager>();
            // Initialization is awaited on every save, before the mode is set and any import runs.
            await downloads.InitializeAsync(progress: null);
            await downloads.SetUploadModeAsync(settings.UploadMode);
            // Full paths are compared case-insensitively, so "C:\Dl" and "c:\dl" count as
            // unchanged and nothing is imported. An empty path text makes GetFullPath throw here,
            // and that ends in applyError.
            if (!string.Equals(Path.GetFullPath(previous.DownloadDirectory), Path.GetFullPath(settings.DownloadDirectory), StringComparison.OrdinalIgnoreCase))
            {
                imported = await downloads.ImportFromDownloadDirectoryAsync(settings.DownloadDirectory);
            }
        }
        catch (Exception ex)
        {
            applyError = ex.Message;
        }

        RenderUploadModeHelp(settings.UploadMode);
        // An apply error takes priority, then an import count above zero, then a plain saved
        // message. The mode label comes from the selected item, or the raw mode string when
        // nothing is selected.
        StatusText.Text = applyError is not null
            ? $"已保存，但未能应用到下载任务：{applyError}"
            : imported > 0
                ? $"已保存并导入 {imported} 个下载任务。当前上传模式：{(UploadModeBox.SelectedItem as UploadModeItem)?.Text ?? settings.UploadMode}"
                : $"已保存。当前上传模式：{(UploadModeBox.SelectedItem as UploadModeItem)?.Text ?? settings.UploadMode}";
    }

    private void RenderUploadModeHelp(string mode)
    {
        // An unrecognised mode clears the help text.
        UploadModeHelpText.Text = mode switch
        {
            "paid" => "付费上传：为加速用户提供不限速上传，并按服务端规则获得磁力币收益。",
            "free" => "免费上传：为所有用户提供免费上传，限速由服务端配置。",
            "disabled" => "关闭上传：暂停做种和收益能力，只保留本机下载。",
            _ => ""
        };
    }

    private void RenderAccount()
    {
        AccountNameText.Text = _appData.IsConfigured ? _appData.VipName : "未登录";
        // The device ID is shown whether or not an account is configured.
        DeviceIdText.Text = _appData.DeviceId;
        if (!_appData.IsConfigured)
        {
            AccountRightsText.Text = "未登录时不会向服务端注册用户资源；请到会员页登录。";
            return;
        }

        // Blank right fields become null and are filtered out; with only book and movie set, the
        // result is "图书：X  |  影视：Y".
        var rights = new[]
        {
            string.IsNullOrWhiteSpace(_appData.BookRight) ? null : "图书：" + _appData.BookRight,
            string.IsNullOrWhiteSpace(_appData.MovieRight) ? null : "影视：" + _appData.MovieRight,
            string.IsNullOrWhiteSpace(_appData.FuncRight) ? null : "功能：" + _appData.FuncRight,
            string.IsNullOrWhiteSpace(_appData.BindDevice) ? null : "设备：" + _appData.BindDevice,
            string.IsNullOrWhiteSpace(_appData.DevelopRight) ? null : "开发：" + _appData.DevelopRight,
        }.Where(x => x != null);
        // When every right field is blank the join is empty, so a fixed message is shown instead.
        AccountRightsText.Text = string.Join("  |  ", rights) is { Length: > 0 } text ? text : "已登录，暂无权限字段。";
    }
}
