/*
 * Runs the download list page: it binds its XAML to the shared MainViewModel and turns button
 * clicks into view-model commands or DownloadManager calls. Adding, removing and pausing tasks go
 * through ContentDialogs. Task details, wallet, publishing and web pages (support, earn, login,
 * recharge) open in inline overlays, and most openers close the other overlays first. The
 * accelerate web overlay also backs the login and recharge steps of acceleration. Those steps wait
 * on `_accelerateRechargeCompletion`, which is resolved whenever that overlay closes. Handlers
 * return early when `_vm` is null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Elvilin.Core;
using Elvilin.Core.Api;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.App.Composition;
using Elvilin.App.Config;
using Elvilin.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using Elvilin.Core.Tasks;

namespace Elvilin.App.Views
{
    public sealed partial class DownloadPage : UserControl
    {
        /// <summary>
        /// Resolved once in the constructor from the service container. Every handler still checks
        /// it for null before use.
        /// </summary>
        private MainViewModel? _vm;
        /// <summary>
        /// Pending result of the login or recharge flow shown in the accelerate web overlay.
        /// CloseInlineAccelerateWeb resolves it with true when the flow finished and false
        /// otherwise, then clears it. A new flow resolves any earlier one with false before
        /// replacing it, so at most one caller waits at a time.
        /// </summary>
        private TaskCompletionSource<bool>? _accelerateRechargeCompletion;

        public DownloadPage()
        {
            // Times InitializeComponent separately from view-model resolution for the startup log.
            // For example, if the XAML takes 40 ms and the total reaches 55 ms, the log reads
            // xaml=40ms vmResolve=15ms.
            var sw = Stopwatch.StartNew();
            InitializeComponent();
            var xamlMs = sw.ElapsedMilliseconds;
            _vm = App.Services.GetRequiredService<MainViewModel>();
            AppLog.Info("startup", $"download page ctor xaml={xamlMs}ms vmResolve={sw.ElapsedMilliseconds - xamlMs}ms");
            Root.DataContext = _vm;
            // The filter index can change outside Filter_Click, so the button highlight is
            // recomputed whenever the view model reports it changed.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.SelectedFilterIndex))
                    RefreshFilterButtons();
            };
            // Defers the combo box sync onto this control's dispatcher queue instead of running it
            // inside the collection change notification.
            _vm.CategoryOptions.CollectionChanged += (_, _) =>
                DispatcherQueue.TryEnqueue(SyncCategoryFilterBox);
            // Starts view-model initialization, then brings the filter buttons and category box in
            // line with the current state.
            _vm.InitializeCommand.Execute(null);
            RefreshFilterButtons();
            SyncCategoryFilterBox();
        }

        /// <summary>
        /// Hides the category box unless there are at least two options. It selects the option
        /// whose Value equals CategoryFilter, falling back to index 0 when none match. For example,
        /// with options [all, movies, music] and filter "music", the index is 2. SelectedIndex is
        /// only written when it differs, so an unchanged selection does not raise
        /// CategoryFilter_Changed again.
        /// </summary>
        private void SyncCategoryFilterBox()
        {
            if (_vm == null) return;
            CategoryFilterBox.Visibility = _vm.CategoryOptions.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            var selected = 0;
            for (int i = 0; i < _vm.CategoryOptions.Count; i++)
            {
                if (_vm.CategoryOptions[i].Value == _vm.CategoryFilter)
                {
                    selected = i;
                    break;
                }
            }
            if (CategoryFilterBox.SelectedIndex != selected)
                CategoryFilterBox.SelectedIndex = selected;
        }

        private void CategoryFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null) return;
            // Ignores selection events where no CategoryOption is selected, such as when the
            // selection is cleared.
            if (CategoryFilterBox.SelectedItem is not CategoryOption c) return;
            _vm.CategoryFilter = c.Value;
        }

        private void SelectDownloadSection(bool showMyResources)
        {
        }

        /// <summary>
        /// Reuses the accelerate web overlay to host the support chat. Closing it first with false
        /// also ends any pending login or recharge wait as not completed. Any failure while
        /// building the chat lands in the status text.
        /// </summary>
        public void OpenSupport()
        {
            if (_vm == null) return;
            try
            {
                CloseInlineDetail();
                CloseInlineWallet();
                CloseInlinePublish();
                CloseInlineAccelerateWeb(false);
                AccelerateWebTitle.Text = "联系客服";
                AccelerateWebHost.Content = SharedUi.SupportChatControl();
                AccelerateWebOverlay.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                _vm.Status = "打开客服聊天失败：" + ex.Message;
            }
        }

        private void Support_Click(object sender, RoutedEventArgs e) => OpenSupport();

        private void EarnAd_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            // The page address comes from the config key earnAdUrl. When it is blank, only a
            // status message is shown and no overlay opens.
            var config = App.Services.GetRequiredService<MacConfig>();
            var url = config.GetUrl("earnAdUrl");
            if (string.IsNullOrWhiteSpace(url))
            {
                _vm.Status = "赚币说明页未配置，请检查 main.txt 的 [Url] earnAdUrl。";
                return;
            }

            CloseInlineDetail();
            CloseInlineWallet();
            CloseInlinePublish();
            CloseInlineAccelerateWeb(false);
            AccelerateWebTitle.Text = "上传赚币";
            AccelerateWebHost.Content = new WebTabPage(url);
            AccelerateWebOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// async void because it is the target of a click handler. Downloads are refused until
        /// preparation is complete. The dialog offers a link box, clipboard paste, a torrent file
        /// picker and a category choice. After the user confirms, a picked torrent file takes
        /// precedence over any text in the link box.
        /// </summary>
        public async void ShowAddDownloadDialog()
        {
            if (_vm == null) return;
            if (!_vm.IsDownloadPreparationComplete)
            {
                _vm.ShowDownloadPreparationNotice();
                return;
            }

            var magnetBox = new TextBox
            {
                Height = 120,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                PlaceholderText = "手工输入或粘贴 magnet、http、https 链接"
            };
            var fileText = new TextBlock
            {
                Text = "未选择种子文件",
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 96, 104, 120)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var pasteButton = new Button
            {
                Content = "粘贴剪贴板链接",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Fills the box with the trimmed clipboard text. The box stays unchanged when the
            // clipboard holds no text or cannot be read.
            pasteButton.Click += async (_, _) =>
            {
                var text = await ClipboardTextAsync();
                if (!string.IsNullOrWhiteSpace(text))
                    magnetBox.Text = text.Trim();
            };

            // Written by the picker handler and read after the dialog closes. It stays null if the
            // user never picks a file or cancels the picker.
            string? torrentPath = null;
            var chooseBtButton = new Button
            {
                Content = "选择 BT 种子文件",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            chooseBtButton.Click += async (_, _) =>
            {
                var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads };
                picker.FileTypeFilter.Add(".torrent");
                // In a desktop WinUI app, the picker must be tied to the main window handle before
                // it can be shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
                var file = await picker.PickSingleFileAsync();
                if (file == null) return;

                torrentPath = file.Path;
                fileText.Text = file.Name;
            };

            // Category options come from ResearchCategory.All, with the first option selected by
            // default.
            var categoryBox = new ComboBox
            {
                MinWidth = 160,
                ItemsSource = ResearchCategory.All.Select(c => new CategoryOption(c, ResearchCategory.DisplayName(c))).ToList(),
                DisplayMemberPath = nameof(CategoryOption.Label),
                SelectedIndex = 0
            };

            var panel = new StackPanel { Spacing = 12, MinWidth = 520 };
            panel.Children.Add(new TextBlock { Text = "磁力链", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(magnetBox);
            panel.Children.Add(pasteButton);
            panel.Children.Add(new TextBlock { Text = "或", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 96, 104, 120)) });
            panel.Children.Add(chooseBtButton);
            panel.Children.Add(fileText);
            panel.Children.Add(new TextBlock { Text = "分类", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(categoryBox);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "添加下载",
                Content = panel,
                PrimaryButtonText = "添加",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary
            };

            // Any result other than Primary, such as cancel or Escape, leaves without queuing
            // anything.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            var destinationDir = AppPaths.DefaultDownloadDir();
            // When no category is selected, the empty string is passed as the category.
            var category = (categoryBox.SelectedItem as CategoryOption)?.Value ?? "";

            try
            {
                QueueTaskResult result;
                if (!string.IsNullOrWhiteSpace(torrentPath))
                {
                    result = await App.Services.GetRequiredService<DownloadManager>()
                        .QueueTorrentFileWithResultAsync(torrentPath, destinationDir, category);
                }
                else
                {
                    var link = magnetBox.Text.Trim();
                    if (link.Length == 0)
                    {
                        _vm.Status = "请粘贴磁力链或 http(s) 直链，或选择一个 BT 种子文件";
                        return;
                    }
                    var dm = App.Services.GetRequiredService<DownloadManager>();
                    // Scheme matching ignores case. An http(s) URL whose path ends in .torrent is
                    // queued as a torrent file, and other http(s) URLs are queued as plain HTTP
                    // downloads. For example, a URL with path /a.torrent followed by ?x=1 still
                    // counts as a torrent.
                    if (link.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
                    {
                        result = await dm.QueueMagnetWithResultAsync(link, destinationDir, category);
                    }
                    else if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        result = IsTorrentUrl(link)
                            ? await dm.QueueTorrentFileWithResultAsync(link, destinationDir, category)
                            : await dm.QueueHttpWithResultAsync(link, destinationDir, category);
                    }
                    else
                    {
                        _vm.Status = "请输入有效链接：magnet:、http:// 或 https://";
                        return;
                    }
                }
                // For a duplicate, no new task is created. The status names the existing record,
                // and a dialog explains it is already listed.
                if (result.AlreadyExists)
                {
                    _vm.Status = $"任务已存在：{result.TaskRecord.DisplayName}";
                    await ShowTaskExistsAsync(result.TaskRecord);
                    return;
                }
                _vm.Status = $"已添加：{result.TaskRecord.DisplayName}（保存到 {destinationDir}）";
            }
            catch (Exception ex)
            {
                // Any queueing exception is reported in the status text with its type name. The
                // dialog has already closed by then.
                _vm.Status = $"添加失败：{ex.GetType().Name} - {ex.Message}";
            }
        }

        private void AddDownload_Click(object sender, RoutedEventArgs e) => ShowAddDownloadDialog();

        /// <summary>
        /// Takes a link from the caller and uses the same scheme dispatch as the dialog, but passes
        /// no category. Unlike the dialog path, it initializes the manager first, and failures show
        /// an error dialog as well as the status text.
        /// </summary>
        public async Task AddExternalDownloadAsync(string link)
        {
            if (_vm == null) return;
            if (!_vm.IsDownloadPreparationComplete)
            {
                _vm.ShowDownloadPreparationNotice();
                return;
            }

            try
            {
                var dm = App.Services.GetRequiredService<DownloadManager>();
                await dm.InitializeAsync();
                var destinationDir = AppPaths.DefaultDownloadDir();
                // Checks magnet first, then http(s) with the torrent-path test. Any other link
                // throws inside the expression, and the catch below turns that into the error
                // dialog.
                var result = link.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)
                    ? await dm.QueueMagnetWithResultAsync(link, destinationDir)
                    : link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                      link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        ? IsTorrentUrl(link)
                            ? await dm.QueueTorrentFileWithResultAsync(link, destinationDir)
                            : await dm.QueueHttpWithResultAsync(link, destinationDir)
                        : throw new ArgumentException("不是有效的 magnet 或 http(s) 下载链接");

                if (result.AlreadyExists)
                {
                    _vm.Status = $"任务已存在：{result.TaskRecord.DisplayName}";
                    await ShowTaskExistsAsync(result.TaskRecord);
                    return;
                }

                _vm.Status = $"已添加：{result.TaskRecord.DisplayName}（保存到 {destinationDir}）";
            }
            catch (Exception ex)
            {
                _vm.Status = $"添加失败：{ex.GetType().Name} - {ex.Message}";
                await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "添加失败",
                    Content = ex.Message,
                    CloseButtonText = "确定"
                }.ShowAsync();
            }
        }

        private async Task ShowTaskExistsAsync(TorrentTaskRecord task)
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "任务已存在",
                Content = $"“{task.DisplayName}”已经在下载任务列表中，无需重复添加。",
                CloseButtonText = "确定"
            }.ShowAsync();
        }

        /// <summary>
        /// Returns null when the clipboard has no text format or when any clipboard access throws.
        /// </summary>
        private static async Task<string?> ClipboardTextAsync()
        {
            try
            {
                var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                    return await content.GetTextAsync();
            }
            catch
            {
                // ignore clipboard errors
            }

            return null;
        }

        /// <summary>
        /// Tests only the parsed URL path, so a query or fragment cannot hide the .torrent
        /// extension. If the string is not an absolute URI, the constructor throws and the raw
        /// string suffix is tested instead.
        /// </summary>
        private static bool IsTorrentUrl(string url)
        {
            try { return new Uri(url).AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase); }
            catch { return url.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The task comes from the clicked button's DataContext, which is the list row. The confirm
        /// dialog defaults to Close, so pressing Enter cancels instead of deleting.
        /// </summary>
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not TorrentTaskRecord t) return;
            if (_vm == null) return;

            var deleteFilesCheck = new CheckBox
            {
                Content = "同时删除已下载文件",
                Margin = new Thickness(0, 12, 0, 0)
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = $"是否从列表中删除“{t.DisplayName}”？",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "默认只删除任务记录；勾选后会删除本任务已知文件。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Opacity = 0.75
            });
            panel.Children.Add(deleteFilesCheck);

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "删除任务",
                Content = panel,
                PrimaryButtonText = "删除任务",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            // IsChecked is a nullable bool. Only an explicit true deletes files; false or null
            // removes just the record.
            await _vm.RemoveTaskAsync(t, deleteFilesCheck.IsChecked == true);
        }

        private async void PauseResume_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not TorrentTaskRecord t) return;
            if (_vm is null) return;
            if (!_vm.IsDownloadPreparationComplete)
            {
                _vm.ShowDownloadPreparationNotice();
                return;
            }
            // Status strings pick the action: paused or error resumes, downloading or
            // fetchingMetadata pauses. Any other status is ignored.
            if (t.Status is "paused" or "error")
                await _vm.ResumeCommand.ExecuteAsync(t);
            else if (t.Status is "downloading" or "fetchingMetadata")
                await _vm.PauseCommand.ExecuteAsync(t);
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            // Each filter button's Tag holds its index as text. A missing or non-numeric tag is
            // ignored.
            if (sender is not Button b || b.Tag is not string tag || !int.TryParse(tag, out var index)) return;
            _vm.SelectedFilterIndex = index;
            RefreshFilterButtons();
        }

        /// <summary>
        /// Indexes 0, 1 and 2 highlight the all, active and completed buttons. Any other index
        /// leaves all three unhighlighted.
        /// </summary>
        private void RefreshFilterButtons()
        {
            if (_vm == null) return;
            SetFilterButtonState(FilterAllButton, _vm.SelectedFilterIndex == 0);
            SetFilterButtonState(FilterActiveButton, _vm.SelectedFilterIndex == 1);
            SetFilterButtonState(FilterCompletedButton, _vm.SelectedFilterIndex == 2);
        }

        /// <summary>
        /// Creates fresh brushes on every call. Selected buttons get a filled background with light
        /// text; unselected ones get a light background with colored text. The border is always one
        /// unit thick.
        /// </summary>
        private static void SetFilterButtonState(Button button, bool selected)
        {
            button.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(selected
                ? Windows.UI.Color.FromArgb(255, 47, 128, 237)
                : Windows.UI.Color.FromArgb(255, 243, 246, 252));
            button.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(selected
                ? Windows.UI.Color.FromArgb(255, 255, 255, 255)
                : Windows.UI.Color.FromArgb(255, 47, 80, 140));
            button.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(selected
                ? Windows.UI.Color.FromArgb(255, 28, 93, 174)
                : Windows.UI.Color.FromArgb(255, 107, 143, 214));
            button.BorderThickness = new Microsoft.UI.Xaml.Thickness(1);
        }

        private static void SetSectionButtonState(Button button, bool selected) => SetFilterButtonState(button, selected);

        /// <summary>
        /// The row's record may be stale, so the current one is looked up in Tasks by InfoHash,
        /// ignoring case, with the row as fallback. The manager then rechecks local files, and a
        /// returned record replaces it. An error status with notes is also copied into the page
        /// status.
        /// </summary>
        private async void Detail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not TorrentTaskRecord task) return;
            if (_vm == null) return;

            var latest = _vm.Tasks.FirstOrDefault(t => string.Equals(t.InfoHash, task.InfoHash, StringComparison.OrdinalIgnoreCase)) ?? task;
            try
            {
                var checkedTask = await App.Services.GetRequiredService<DownloadManager>().CheckLocalFilesAsync(latest.InfoHash);
                latest = checkedTask ?? latest;
                if (latest.Status == "error" && !string.IsNullOrWhiteSpace(latest.Notes))
                    _vm.Status = latest.Notes;
            }
            catch
            {
                // Keep the cached record if the original location cannot be checked now.
            }

            // The panel gets the close callback and AccelerateTaskAsync, so acceleration started
            // from details follows the same login and recharge path as the list button.
            var panel = new TaskDetailPanel(latest, _vm, CloseInlineDetail, AccelerateTaskAsync);
            CloseInlinePublish();
            DetailOverlayTitle.Text = "任务详情";
            DetailHost.Content = panel;
            DetailOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Uses the same overlay as task details, with a different title and panel.
        /// </summary>
        private void ShowPublishedResourceDetail(PublishedResource resource)
        {
            var panel = new PublishedResourceDetailPanel(resource);
            CloseInlinePublish();
            CloseInlineWallet();
            CloseInlineAccelerateWeb(false);
            DetailOverlayTitle.Text = "资源详情";
            DetailHost.Content = panel;
            DetailOverlay.Visibility = Visibility.Visible;
        }

        private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseInlineDetail();

        /// <summary>
        /// Clearing Content drops the hosted panel as well as hiding the overlay.
        /// </summary>
        public void CloseInlineDetail()
        {
            DetailHost.Content = null;
            DetailOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the balance first. The promo page replaces the publish panel only when the
        /// refresh succeeded and the manager reports publishing is not allowed. A failed refresh
        /// falls through to the panel.
        /// </summary>
        private async void PublishResource_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            try
            {
                var dm = App.Services.GetRequiredService<DownloadManager>();
                var refreshed = await dm.RefreshBalanceAsync();
                _vm.RefreshBalanceCommand.Execute(null);

                if (refreshed && !dm.CanPublishResource)
                {
                    ShowPublishPromoPage();
                    return;
                }

                ShowPublishPanel();
            }
            catch (Exception ex)
            {
                _vm.Status = $"打开发布资源失败：{ex.GetType().Name} - {ex.Message}";
            }
        }

        private void ShowPublishPanel()
        {
            if (_vm == null) return;

            try
            {
                // The panel gets a close callback and a second callback that the page posts to its
                // dispatcher queue instead of running inline.
                var panel = new PublishResourcePanel(
                    CloseInlinePublish,
                    () => DispatcherQueue.TryEnqueue(() => SelectDownloadSection(true)));
                CloseInlineDetail();
                CloseInlineWallet();
                CloseInlineAccelerateWeb(false);
                PublishHost.Content = panel;
                PublishOverlay.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                _vm.Status = $"打开发布资源失败：{ex.GetType().Name} - {ex.Message}";
            }
        }

        private void ShowPublishPromoPage()
        {
            if (_vm == null) return;

            // When BuildPublishPromoUrl returns blank, the user gets a status message pointing at
            // the config entry and nothing opens.
            var url = BuildPublishPromoUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                _vm.Status = "发布说明页未配置，请检查 main.txt 的 [Url] publishUrl。";
                return;
            }

            CloseInlineDetail();
            CloseInlineWallet();
            CloseInlineAccelerateWeb(false);
            PublishHost.Content = new WebTabPage(url);
            PublishOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Tries three sources in order: the VIP-aware publishUrl, then the plain publishUrl config
        /// value, then a page under MagserverUrl. A slash is added only when the trimmed base lacks
        /// one, so it is never doubled. VipName is escaped with Uri.EscapeDataString. The result is
        /// empty when no source is available.
        /// </summary>
        internal static string BuildPublishPromoUrl()
        {
            var config = App.Services.GetRequiredService<MacConfig>();
            var appData = App.Services.GetRequiredService<AppData>();
            var vipUrl = config.GetVipUrl("publishUrl", appData, "publish", "", "magcoin", "publish", 0);
            if (!string.IsNullOrWhiteSpace(vipUrl))
                return vipUrl;

            var legacyOverride = config.GetUrl("publishUrl");
            if (!string.IsNullOrWhiteSpace(legacyOverride))
                return legacyOverride;

            var baseUrl = appData.MagserverUrl?.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return "";

            var slash = baseUrl.EndsWith("/", StringComparison.Ordinal) ? "" : "/";
            return baseUrl + slash + "php/publish/publish-info.php?vipName=" + Uri.EscapeDataString(appData.VipName);
        }

        private void ClosePublish_Click(object sender, RoutedEventArgs e) => CloseInlinePublish();

        public void CloseInlinePublish()
        {
            PublishHost.Content = null;
            PublishOverlay.Visibility = Visibility.Collapsed;
        }

        private void Wallet_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            var panel = new WalletDialogPanel();
            // When the wallet panel reports a change, the view model's displayed balance is
            // refreshed.
            panel.WalletChanged += (_, _) => _vm.RefreshBalanceCommand.Execute(null);
            CloseInlineDetail();
            CloseInlinePublish();
            WalletHost.Content = panel;
            WalletOverlay.Visibility = Visibility.Visible;
        }

        private void CloseWallet_Click(object sender, RoutedEventArgs e) => CloseInlineWallet();

        public void CloseInlineWallet()
        {
            WalletHost.Content = null;
            WalletOverlay.Visibility = Visibility.Collapsed;
        }

        private void CloseAccelerateWeb_Click(object sender, RoutedEventArgs e) => CloseInlineAccelerateWeb(false);

        /// <summary>
        /// Resolves any waiting login or recharge flow with the given flag, then clears the field.
        /// TrySetResult makes resolving an already finished source harmless.
        /// </summary>
        private void CloseInlineAccelerateWeb(bool completed)
        {
            AccelerateWebHost.Content = null;
            AccelerateWebOverlay.Visibility = Visibility.Collapsed;
            _accelerateRechargeCompletion?.TrySetResult(completed);
            _accelerateRechargeCompletion = null;
        }

        /// <summary>
        /// Closes all four overlays. The accelerate web overlay is closed as not completed, which
        /// also releases any pending wait.
        /// </summary>
        public void CloseInlineOverlays()
        {
            CloseInlineDetail();
            CloseInlineWallet();
            CloseInlineAccelerateWeb(false);
            CloseInlinePublish();
        }

        private async void Accelerate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.DataContext is not TorrentTaskRecord t) return;
            if (_vm == null) return;
            await AccelerateTaskAsync(t);
        }

        /// <summary>
        /// Flow: check preparation, then require a VIP name, showing the login overlay and stopping
        /// unless login ends with a name set. Next, find the current record, refresh the balance
        /// and toggle acceleration when the balance is positive. Otherwise the recharge overlay
        /// opens. Only if it completes and a second refresh shows a positive balance is
        /// EnableAccelerateAsync called. For example, a balance of 0, a successful recharge and a
        /// refreshed balance of 10 end in EnableAccelerateAsync.
        /// </summary>
        private async Task AccelerateTaskAsync(TorrentTaskRecord task)
        {
            if (_vm == null) return;
            if (!_vm.IsDownloadPreparationComplete)
            {
                _vm.ShowDownloadPreparationNotice();
                return;
            }

            var appData = App.Services.GetRequiredService<AppData>();
            if (string.IsNullOrWhiteSpace(appData.VipName))
            {
                var loggedIn = await ShowLoginForAccelerateAsync();
                if (!loggedIn || string.IsNullOrWhiteSpace(appData.VipName))
                    return;
            }

            var latest = _vm.Tasks.FirstOrDefault(t => string.Equals(t.InfoHash, task.InfoHash, StringComparison.OrdinalIgnoreCase)) ?? task;
            var dm = App.Services.GetRequiredService<DownloadManager>();
            await dm.RefreshBalanceAsync();
            _vm.RefreshBalanceCommand.Execute(null);
            // A positive balance goes through the view model's toggle command. The post-recharge
            // path calls EnableAccelerateAsync directly instead.
            if (dm.DisplayedWalletBalance > 0)
            {
                await _vm.ToggleAccelerateCommand.ExecuteAsync(latest);
                return;
            }

            var loadedBalance = await ShowRechargeForAccelerateAsync();
            if (!loadedBalance)
                return;

            await dm.RefreshBalanceAsync();
            _vm.RefreshBalanceCommand.Execute(null);
            if (dm.DisplayedWalletBalance > 0)
                await _vm.EnableAccelerateAsync(latest);
        }

        /// <summary>
        /// Shows the login page in the accelerate web overlay and waits until that overlay closes.
        /// It returns true only when the page title led to a non-empty VIP name. A missing loginUrl
        /// shows a dialog and returns false.
        /// </summary>
        private async Task<bool> ShowLoginForAccelerateAsync()
        {
            var config = App.Services.GetRequiredService<MacConfig>();
            var appData = App.Services.GetRequiredService<AppData>();
            var url = config.GetVipUrl("loginUrl", appData, "", "", "", "accelerate", 0);
            if (string.IsNullOrWhiteSpace(url))
            {
                await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "登录页面未配置",
                    Content = "请先在 main.txt 的 [Url] 中配置 loginUrl。",
                    CloseButtonText = "好"
                }.ShowAsync();
                return false;
            }

            _accelerateRechargeCompletion?.TrySetResult(false);
            var completion = new TaskCompletionSource<bool>();
            _accelerateRechargeCompletion = completion;
            var panel = new WebTabPage(url, false, null, title =>
            {
                // Title updates from the page are applied on this control's dispatcher queue
                // because they reload tabs and may close the overlay.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    // MemberTitleSync receives the page title and a callback that asks the
                    // download manager to prepare for account logout. When it applies a change,
                    // the main window's navigation tabs are reloaded.
                    var applied = await MemberTitleSync.ApplyTitleAsync(title, appData, config, async () =>
                        await App.Services.GetRequiredService<DownloadManager>().PrepareForAccountLogoutAsync());
                    if (applied && App.MainWindow is MainWindow mw)
                        mw.ReloadNavigationTabs();
                    if (!string.IsNullOrWhiteSpace(appData.VipName))
                        CloseInlineAccelerateWeb(completed: true);
                });
            });
            CloseInlineDetail();
            CloseInlineWallet();
            CloseInlinePublish();
            AccelerateWebTitle.Text = "会员登录";
            AccelerateWebHost.Content = panel;
            AccelerateWebOverlay.Visibility = Visibility.Visible;

            // Completes when the overlay closes by any path: the close button, another opener
            // calling CloseInlineAccelerateWeb(false), or a successful login.
            return await completion.Task;
        }

        /// <summary>
        /// Waits on the recharge page's bridge messages. recharge_success or purchase_success
        /// closes the overlay as completed. recharge_submitted or close closes it as not completed,
        /// and any other type leaves it open. A missing rechargeUrl shows a dialog and returns
        /// false.
        /// </summary>
        private async Task<bool> ShowRechargeForAccelerateAsync()
        {
            var config = App.Services.GetRequiredService<MacConfig>();
            var appData = App.Services.GetRequiredService<AppData>();
            var url = config.GetVipUrl("rechargeUrl", appData, "recharge", "", "magcoin", "accelerate", 0);
            if (string.IsNullOrWhiteSpace(url))
            {
                await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "充值页面未配置",
                    Content = "请先在 main.txt 的 [Url] 中配置 rechargeUrl。",
                    CloseButtonText = "好"
                }.ShowAsync();
                return false;
            }

            _accelerateRechargeCompletion?.TrySetResult(false);
            var completion = new TaskCompletionSource<bool>();
            _accelerateRechargeCompletion = completion;
            var panel = new WebTabPage(url, false, json =>
            {
                var eventType = WalletEventType(json);
                if (eventType is "recharge_success" or "purchase_success")
                {
                    DispatcherQueue.TryEnqueue(() => CloseInlineAccelerateWeb(completed: true));
                    return;
                }

                if (eventType is "recharge_success" or "purchase_success" or "recharge_submitted" or "close")
                    DispatcherQueue.TryEnqueue(() => CloseInlineAccelerateWeb(completed: false));
            });
            CloseInlineDetail();
            CloseInlineWallet();
            CloseInlinePublish();
            AccelerateWebTitle.Text = "加速购买";
            AccelerateWebHost.Content = panel;
            AccelerateWebOverlay.Visibility = Visibility.Visible;

            return await completion.Task;
        }

        /// <summary>
        /// Returns the root "type" string property. It returns empty when the property is missing
        /// or not a string, and when parsing or property access throws, such as on malformed JSON
        /// or a non-object root.
        /// </summary>
        private static string WalletEventType(string json)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    return typeEl.GetString() ?? "";
            }
            catch
            {
                // ignore malformed bridge messages
            }

            return "";
        }
    }
}
