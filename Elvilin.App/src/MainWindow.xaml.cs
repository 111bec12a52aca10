/*
 * Hosts the application shell: a navigation view whose tabs map to pages that are built on first
 * use and then cached, plus a collapsible log panel, a notification-area icon, and the close and
 * update flows. The constructor reads config, fills the tabs, replaces the native window procedure
 * to receive tray callbacks, and starts a background remote-config refresh. That refresh's results
 * are applied on the UI thread before the update check runs. Closing the window normally only
 * hides it. A real exit goes through the tray menu, which saves the task summary, shuts down
 * services and then closes with the confirmation flag set.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elvilin.App.Config;
using Elvilin.App.Update;
using Elvilin.App.ViewModels;
using Elvilin.App.Views;
using Elvilin.App.Views.Home;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.WinUI.Controls;
using Elvilin.Core;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using WinRT.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.System;

namespace Elvilin.App;

public sealed partial class MainWindow : Window
{
    private readonly MacConfig _config;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Records whether the first config sync has finished and which home snapshot is current.
    /// ApplyConfigRefresh completes it and BuildHomeContent reads it.
    /// </summary>
    private readonly HomeCreationCoordinator _homeCreation = new();
    /// <summary>
    /// Completed by ApplyConfigRefresh after the first sync. Asynchronous continuations keep
    /// awaiters from running inline inside TrySetResult on the UI thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initialConfigReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the most recent log lines for the panel. It is trimmed to MaxUiLogLines on every
    /// append, so the oldest line drops out first.
    /// </summary>
    private readonly Queue<string> _uiLogLines = new();
    /// <summary>
    /// Holds built pages keyed by tab name, ignoring case, so switching tabs reuses the same
    /// control and its state. Disposable entries are disposed when the home page is rebuilt and
    /// when the window finally closes.
    /// </summary>
    private readonly Dictionary<string, UIElement> _pageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Once true, the next Closing event lets the window close instead of hiding it to the tray.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Guards ExitFromTrayAsync so a second exit dialog is not started while one is showing.
    /// </summary>
    private bool _closeDialogOpen;
    /// <summary>
    /// Set by ShowUpdateBlockedPage. While set, tab reloads are skipped and any navigation re-shows
    /// the blocking page. Nothing in this class clears it.
    /// </summary>
    private bool _updateBlocked;
    private UpdateDecision? _blockingUpdate;
    /// <summary>
    /// Records the user's choice to hide the log for this session. The showLog config value still
    /// decides whether the log may appear at all.
    /// </summary>
    private bool _logClosedForSession;
    private bool _logResizeActive;
    private bool _cachedPagesDisposed;
    private double _logResizeStartY;
    private double _logResizeStartHeight;
    /// <summary>
    /// Limits both the number of lines read back from the log file at startup and the size of the
    /// in-memory line queue.
    /// </summary>
    private const int MaxUiLogLines = 300;
    private const double MinLogPanelHeight = 96;
    private const double MaxLogPanelHeight = 520;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNORMAL = 1;
    private const int SW_RESTORE = 9;
    /// <summary>
    /// Private callback message in the WM_APP range (0x8000 + 101 = 0x8065). The shell posts it to
    /// this window for tray icon mouse events.
    /// </summary>
    private const int WM_APP_TRAY = 0x8000 + 101;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_CONTEXTMENU = 0x007B;
    private const int NIM_ADD = 0x00000000;
    private const int NIM_MODIFY = 0x00000001;
    private const int NIM_DELETE = 0x00000002;
    private const int NIF_MESSAGE = 0x00000001;
    private const int NIF_ICON = 0x00000002;
    private const int NIF_TIP = 0x00000004;
    private const int IMAGE_ICON = 1;
    private const int LR_LOADFROMFILE = 0x00000010;
    private const int TPM_RETURNCMD = 0x0100;
    private const int TPM_RIGHTBUTTON = 0x0002;
    private const uint MF_SEPARATOR = 0x00000800;
    private const uint TrayIconId = 1;
    private const uint TrayMenuShow = 1001;
    private const uint TrayMenuExit = 1002;
    private nint _hwnd;
    private DispatcherTimer? _trayBlinkTimer;
    private readonly DispatcherTimer _chinaDayTimer;
    private nint _trayNormalIcon;
    /// <summary>
    /// Tracks the blink phase: true while the real icon is shown, false while the icon is blank.
    /// </summary>
    private bool _trayBlinkShowingNormal;
    private bool _trayIconAdded;
    /// <summary>
    /// Set once the user confirms exit from the tray. It lets a Closing event during shutdown
    /// through instead of hiding the window.
    /// </summary>
    private bool _exitingFromTray;
    /// <summary>
    /// Holds the delegate handed to native code as the window procedure. Keeping it in a field
    /// stops the garbage collector from freeing it while Windows can still call it.
    /// </summary>
    private WndProcDelegate? _newWndProc;
    /// <summary>
    /// Stores the original window procedure. TrayWndProc forwards unhandled messages to it, and
    /// cleanup puts it back.
    /// </summary>
    private nint _oldWndProc;

    public Task InitialConfigReady => _initialConfigReady.Task;

    public MainWindow()
    {
        // InitializeComponent must run first because every later step touches named XAML controls.
        InitializeComponent();
        _config = App.Services.GetRequiredService<MacConfig>();
        _shell = App.Services.GetRequiredService<ShellViewModel>();
        RefreshWindowTitle();
        // Loads the log tail before subscribing to new lines, so the panel starts with history and
        // then appends live output.
        InitializeLogPanel();
        AppLog.LineWritten += AppLog_LineWritten;
        AppLog.Info("config", $"main={_config.BundledPath} rootPath={_config.Get("Root", "rootPath")} rootFile={_config.Get("Root", "rootFile")} showLog={_config.Get("Root", "showLog", "0")}");
        AppLog.Info("config", $"winCached={_config.RemotePath} exists={File.Exists(_config.RemotePath)} appCached={_config.CachedAppConfigPath} exists={File.Exists(_config.CachedAppConfigPath)}");
        Nav.MenuItemsSource = _shell.Tabs;
        // The first tab is selected by default. Top actions are set here directly rather than
        // waiting for the selection handler.
        Nav.SelectedItem = _shell.Tabs.FirstOrDefault();
        if (Nav.SelectedItem is TabItemVm selectedTab)
        {
            UpdateTopActions(selectedTab.Name);
        }
        // The native handle is needed before InitializeTrayIcon, which registers the icon and
        // replaces the window procedure for this handle.
        _hwnd = WindowNative.GetWindowHandle(this);
        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd));
        appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "melmeno.ico"));
        appWindow.Closing += MainWindow_Closing;
        InitializeTrayIcon();
        var chatClient = App.Services.GetRequiredService<IChatClient>();
        chatClient.MessageReceived += ChatClient_MessageReceived;
        // CheckChinaDay runs every 30 seconds and again each time the window is activated.
        _chinaDayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _chinaDayTimer.Tick += (_, _) => CheckChinaDay();
        _chinaDayTimer.Start();
        Activated += (_, _) => CheckChinaDay();
        // Fire-and-forget: the refresh runs in the background, and its results reach the UI
        // through the dispatcher queue.
        _ = RefreshRemoteConfigAndUpdatesAsync();
    }

    private static void CheckChinaDay()
    {
        App.Services.GetRequiredService<WalletDisplayProjection>().CheckChinaDay();
        App.Services.GetRequiredService<BrowserDailyUsageCounter>().CheckChinaDay();
    }

    /// <summary>
    /// Refreshes remote config, then queues two UI-thread steps in order: apply the refreshed
    /// config, then show the update prompt. A failed refresh is logged and treated as unchanged,
    /// and the home snapshot is still taken so the first sync always completes.
    /// </summary>
    private async Task RefreshRemoteConfigAndUpdatesAsync()
    {
        var changed = false;
        try
        {
            changed = await App.Services.GetRequiredService<RemoteConfigService>().RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("config", "remote config refresh failed: " + ex.Message);
        }
        var homeSnapshot = _config.GetHomeDisplaySnapshot();

        // Both items are queued at the same priority, so applying the config runs before the
        // update check that depends on it.
        DispatcherQueue.TryEnqueue(() => ApplyConfigRefresh(changed, homeSnapshot));
        DispatcherQueue.TryEnqueue(async () => await ShowUpdatePromptAsync(false));
    }

    /// <summary>
    /// Runs on the UI thread after each remote refresh. It syncs the server URL into AppData,
    /// signals InitialConfigReady, schedules page prewarming and rebuilds the home page when the
    /// coordinator asks for it. Title, log visibility and tabs are refreshed only when the config
    /// actually changed.
    /// </summary>
    private void ApplyConfigRefresh(bool changed, HomeDisplaySnapshot homeSnapshot)
    {
        var data = App.Services.GetRequiredService<AppData>();
        var endpointChanged = RuntimeConfigSynchronizer.ApplyMagserverUrl(_config, data);
        var homeAction = _homeCreation.CompleteRefresh(homeSnapshot);
        AppLog.Info("config", $"initialSyncCompleted=true changed={changed} endpointChanged={endpointChanged} endpoint={RuntimeConfigSynchronizer.DescribeMagserverUrl(data.MagserverUrl)} homeAction={homeAction} homeMode={homeSnapshot.Mode} favorites={homeSnapshot.Favorites.Count}");
        // TrySetResult does nothing on later calls, so repeated refreshes do not fault.
        _initialConfigReady.TrySetResult(true);
        // Prewarming is queued at low priority so it runs after more urgent UI work.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, PrewarmPages);
        if (homeAction is HomeRefreshAction.Create or HomeRefreshAction.Recreate)
        {
            // The old home page is disposed before its cache entry is overwritten, so the replaced
            // control's resources are released.
            if (_pageCache.TryGetValue("home", out var oldHome) && oldHome is IDisposable disposableHome)
            {
                disposableHome.Dispose();
            }
            var homeContent = BuildHomeContent(homeSnapshot);
            _pageCache["home"] = homeContent;
            // The new home page is swapped into view only if the home tab is selected. Otherwise
            // it waits in the cache until the tab is chosen.
            if ((Nav.SelectedItem as TabItemVm)?.Name.Equals("home", StringComparison.OrdinalIgnoreCase) == true)
            {
                ContentHost.Children.Clear();
                ContentHost.Children.Add(homeContent);
            }
        }
        if (!changed)
        {
            return;
        }
        RefreshWindowTitle();
        ApplyLogPanelVisibility();
        ReloadNavigationTabs();
    }

    private void RefreshWindowTitle()
    {
        // The title comes from app info with a built-in default. A blank configured value leaves
        // the current title unchanged.
        var title = _config.GetAppInfo("Title", "磁力飞梭");
        if (!string.IsNullOrWhiteSpace(title))
        {
            Title = title;
        }
    }

    /// <summary>
    /// Rebuilds the tab list from the shell view model and keeps the same tab selected when it
    /// still exists by name; otherwise it falls back to the first tab. When the update block is
    /// active it returns immediately, so the blocking page is not replaced.
    /// </summary>
    public void ReloadNavigationTabs()
    {
        if (_updateBlocked)
        {
            return;
        }
        var selectedName = (Nav.SelectedItem as TabItemVm)?.Name;
        _shell.RefreshTabs();
        if (!_shell.CanShowChatTab)
        {
            // Drops the cached chat page when the chat tab is no longer allowed, so it is rebuilt
            // if the tab returns.
            _pageCache.Remove("chat");
        }
        // The source is set to null first so the NavigationView rebinds to the refreshed tab
        // collection.
        Nav.MenuItemsSource = null;
        Nav.MenuItemsSource = _shell.Tabs;
        var target = !string.IsNullOrWhiteSpace(selectedName)
            ? _shell.Tabs.FirstOrDefault(t => t.Name.Equals(selectedName, StringComparison.OrdinalIgnoreCase))
            : null;
        Nav.SelectedItem = target ?? _shell.Tabs.FirstOrDefault();
        // With no tabs left there is nothing to select, so the content and the tab-specific
        // buttons are cleared.
        if (Nav.SelectedItem is not TabItemVm)
        {
            ContentHost.Children.Clear();
            UpdateTopActions("");
        }
    }
    /// <summary>
    /// Asks UpdateService for a decision. Type 3 replaces the UI with the blocking page. Type 2 or
    /// above is required, so the dialog has no close button. After a required update link is
    /// opened, the prompt is shown again, so it keeps reappearing for as long as Check still
    /// returns a required decision.
    /// </summary>
    public async Task ShowUpdatePromptAsync(bool manual)
    {
        // The manual flag is passed through to Check. The recursive re-check below always passes
        // false.
        var decision = App.Services.GetRequiredService<UpdateService>().Check(manual);
        if (!decision.ShouldPrompt)
        {
            return;
        }
        if (decision.IsLatest)
        {
            await new ContentDialog { XamlRoot = ContentHost.XamlRoot, Title = "更新检查", Content = "当前已是最新版本。", CloseButtonText = "好", DefaultButton = ContentDialogButton.Close }.ShowAsync();
            return;
        }
        if (decision.Type == 3)
        {
            ShowUpdateBlockedPage(decision);
            return;
        }
        var required = decision.Type >= 2;
        var dialog = new ContentDialog
        {
            XamlRoot = ContentHost.XamlRoot,
            Title = string.IsNullOrWhiteSpace(decision.Title) ? "更新提示" : decision.Title,
            Content = decision.Text,
            PrimaryButtonText = "立即更新",
            CloseButtonText = required ? "" : "稍后",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await OpenUpdateUrlAsync(decision.Url);
            if (required)
            {
                await ShowUpdatePromptAsync(false);
            }
        }
    }

    /// <summary>
    /// Stores the decision, empties the navigation menu and shows the blocking content.
    /// Nav_SelectionChanged uses the stored decision to rebuild this page if a selection event
    /// arrives later.
    /// </summary>
    private void ShowUpdateBlockedPage(UpdateDecision decision)
    {
        _updateBlocked = true;
        _blockingUpdate = decision;
        Nav.MenuItemsSource = Array.Empty<TabItemVm>();
        Nav.SelectedItem = null;
        ContentHost.Children.Clear();
        ContentHost.Children.Add(BuildUpdateBlockedContent(decision));
        TopSupportButton.Visibility = Visibility.Collapsed;
        TopAddDownloadButton.Visibility = Visibility.Collapsed;
        TopPublishResourceButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a centred panel with a fallback title and text when the decision leaves them blank.
    /// The update button is added only when the decision carries a URL.
    /// </summary>
    private static UIElement BuildUpdateBlockedContent(UpdateDecision decision)
    {
        var title = string.IsNullOrWhiteSpace(decision.Title) ? "需要更新" : decision.Title;
        var text = string.IsNullOrWhiteSpace(decision.Text) ? "当前版本已停止服务，请更新后继续使用。" : decision.Text;
        var panel = new StackPanel 
        { 
            MaxWidth = 520, 
            HorizontalAlignment = HorizontalAlignment.Center, 
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18 
        };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 15,
            Opacity = 0.82,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords
        });
        if (!string.IsNullOrWhiteSpace(decision.Url))
        {
            var update = new Button
            {
                Content = "立即更新",
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 132
            };
            update.Click += async (_, _) => await OpenUpdateUrlAsync(decision.Url);
            panel.Children.Add(update);
        }
        var root = new Grid
        {
            Padding = new Thickness(32)
        };
        root.Children.Add(panel);
        return root;
    }

    /// <summary>
    /// Null, relative or malformed URLs are ignored without feedback. Only absolute URIs are handed
    /// to the system launcher.
    /// </summary>
    private static async Task OpenUpdateUrlAsync(string? url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            await Launcher.LaunchUriAsync(uri);
        }
    }

    /// <summary>
    /// Builds the download and resources pages ahead of time so the first switch to them is served
    /// from the cache. A build failure is only logged, and the page is built again when its tab is
    /// selected.
    /// </summary>
    private void PrewarmPages()
    {
        foreach (var name in new[] { "download", "myResources" })
        {
            if (!_pageCache.ContainsKey(name))
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    _pageCache[name] = BuildContent(name);
                    AppLog.Info("startup", $"prewarm '{name}' {sw.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    AppLog.Error("startup", $"prewarm '{name}' failed", ex);
                }
            }
        }
    }
    /// <summary>
    /// Decides what a window close means. After a confirmed exit it disposes pages and removes the
    /// tray icon. Otherwise the close is cancelled and the window hides to the tray. If the tray
    /// exit is still shutting services down, the close is allowed and marked confirmed.
    /// </summary>
    private void MainWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeConfirmed)
        {
            DisposeCachedPages();
            CleanupTrayIcon();
            return;
        }

        if (!_exitingFromTray)
        {
            args.Cancel = true;
            HideWindowToTray();
            return;
        }

        _closeConfirmed = true;
        CleanupTrayIcon();
        AppLog.LineWritten -= AppLog_LineWritten;
    }

    /// <summary>
    /// The flag makes disposal run at most once, even if Closing fires more than once.
    /// </summary>
    private void DisposeCachedPages()
    {
        if (_cachedPagesDisposed)
        {
            return;
        }

        _cachedPagesDisposed = true;
        foreach (var page in _pageCache.Values.OfType<IDisposable>())
        {
            page.Dispose();
        }
        _pageCache.Clear();
    }

    /// <summary>
    /// Loads a 16×16 icon from the assets folder, or uses no icon if the file is missing. It then
    /// swaps in TrayWndProc as the window procedure (index -4) and adds the tray icon. Any failure
    /// is only logged, so the window works without a tray icon.
    /// </summary>
    private void InitializeTrayIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "melmeno.ico");
            _trayNormalIcon = File.Exists(iconPath) ? LoadImage(nint.Zero, iconPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE) : nint.Zero;
            _newWndProc = TrayWndProc;
            _oldWndProc = SetWindowLongPtr(_hwnd, -4, Marshal.GetFunctionPointerForDelegate(_newWndProc));
            UpsertTrayIcon(NIM_ADD, _trayNormalIcon);
            _trayIconAdded = true;
            // The blink timer is created here but started only by StartTrayBlink.
            _trayBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _trayBlinkTimer.Tick += (_, _) => ToggleTrayBlinkIcon();
        }
        catch (Exception ex)
        {
            AppLog.Warn("tray", "initialize tray icon failed: " + ex.Message);
        }
    }

    private void HideWindowToTray()
    {
        ShowWindow(_hwnd, SW_HIDE);
        AppLog.Info("tray", "main window hidden to tray");
    }

    /// <summary>
    /// Stops blinking, then shows and restores the window in case it was hidden or minimised, and
    /// brings it to the foreground.
    /// </summary>
    private void ShowWindowFromTray()
    {
        StopTrayBlink();
        ShowWindow(_hwnd, SW_SHOWNORMAL);
        ShowWindow(_hwnd, SW_RESTORE);
        SetForegroundWindow(_hwnd);
        Activate();
        AppLog.Info("tray", "main window restored from tray");
    }

    /// <summary>
    /// Shows the exit dialog while the task summary is being written. The exit button is held back
    /// until the write finishes. After confirmation it stops the browser proxy and then the
    /// download manager, logging each failure without stopping. Finally it marks the close as
    /// confirmed, cleans up the tray and queues Close.
    /// </summary>
    private async Task ExitFromTrayAsync()
    {
        if (_exitingFromTray || _closeConfirmed || _closeDialogOpen)
        {
            return;
        }

        StopTrayBlink();
        ShowWindowFromTray();
        _closeDialogOpen = true;
        // The save starts before the dialog opens, so it runs while the user reads the prompt.
        var flushTask = FlushPortableTaskSummaryAsync();
        var dialog = new ContentDialog
        {
            XamlRoot = ContentHost.XamlRoot,
            Title = "退出磁力飞梭？",
            Content = "正在保存任务索引到 .melmeno/tasks.txt。确认退出后，正在下载和做种的任务会停止；下次打开会按当前上传设置自动恢复。",
            PrimaryButtonText = "退出",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.PrimaryButtonClick += (_, clickArgs) =>
        {
            // If the save is done, the dialog closes with the primary result. Otherwise the click
            // is cancelled and the message is replaced with a wait notice.
            if (flushTask.IsCompleted)
            {
                return;
            }

            clickArgs.Cancel = true;
            dialog.Content = "任务索引还在保存中，请稍等片刻后再点“退出”。";
        };
        ContentDialogResult result;
        try
        {
            // ShowAsync throws while another dialog is open; the flag is cleared either way.
            result = await dialog.ShowAsync();
        }
        finally
        {
            _closeDialogOpen = false;
        }
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Set before the shutdown awaits, so a Closing event during them is allowed through
        // instead of being hidden to the tray.
        _exitingFromTray = true;
        if (!await flushTask)
        {
            AppLog.Warn("app", "closing from tray after portable task summary write failed");
        }
        try
        {
            await App.Services.GetRequiredService<BrowserProxySessionCoordinator>().StopAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "browser proxy shutdown failed: " + ex.Message);
        }
        try
        {
            await App.Services.GetRequiredService<DownloadManager>().ShutdownAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "download shutdown failed: " + ex.Message);
        }
        _closeConfirmed = true;
        CleanupTrayIcon();
        AppLog.LineWritten -= AppLog_LineWritten;
        // Close is queued on the dispatcher rather than called inline. When Closing fires,
        // _closeConfirmed is already true, so pages are disposed and the window closes.
        DispatcherQueue.TryEnqueue(Close);
    }

    /// <summary>
    /// Returns false instead of throwing, so the exit path can log the failure and still continue.
    /// </summary>
    private static async Task<bool> FlushPortableTaskSummaryAsync()
    {
        try
        {
            await App.Services.GetRequiredService<DownloadManager>().WritePortableTaskSummaryAsync();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("app", "write portable task summary failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Starts blinking only for messages whose sender equals the conversation id. The work is moved
    /// to the UI thread, where the DispatcherTimer and tray calls run.
    /// </summary>
    private void ChatClient_MessageReceived(object? sender, ChatMessage message)
    {
        if (message.From == message.ConversationId)
        {
            DispatcherQueue.TryEnqueue(StartTrayBlink);
        }
    }

    /// <summary>
    /// Resets the phase to the real icon and restarts the timer, so the 500 ms interval counts from
    /// this message. Nothing happens if the tray icon was never added.
    /// </summary>
    private void StartTrayBlink()
    {
        if (!_trayIconAdded || _trayBlinkTimer is null)
        {
            return;
        }

        _trayBlinkShowingNormal = true;
        UpsertTrayIcon(NIM_MODIFY, _trayNormalIcon);
        _trayBlinkTimer.Stop();
        _trayBlinkTimer.Start();
    }

    private void ToggleTrayBlinkIcon()
    {
        if (!_trayIconAdded)
        {
            return;
        }

        _trayBlinkShowingNormal = !_trayBlinkShowingNormal;
        // Alternates between the real icon and no icon, which makes the tray entry flash.
        UpsertTrayIcon(NIM_MODIFY, _trayBlinkShowingNormal ? _trayNormalIcon : nint.Zero);
    }

    /// <summary>
    /// Restores the real icon so the tray is not left blank mid-blink.
    /// </summary>
    private void StopTrayBlink()
    {
        _trayBlinkTimer?.Stop();
        if (_trayIconAdded)
        {
            UpsertTrayIcon(NIM_MODIFY, _trayNormalIcon);
        }
    }

    /// <summary>
    /// Stops timers, unsubscribes from chat and deletes the tray icon. The original window
    /// procedure is restored before the delegate reference is dropped, so native code never calls a
    /// freed delegate. Each step checks its own state, so a second call does no further tray,
    /// procedure or icon work.
    /// </summary>
    private void CleanupTrayIcon()
    {
        _chinaDayTimer.Stop();
        try
        {
            // Any failure resolving the client or unsubscribing is ignored, so the remaining
            // cleanup still runs.
            App.Services.GetRequiredService<IChatClient>().MessageReceived -= ChatClient_MessageReceived;
        }
        catch
        {
        }
        _trayBlinkTimer?.Stop();
        _trayBlinkTimer = null;
        if (_trayIconAdded)
        {
            UpsertTrayIcon(NIM_DELETE, nint.Zero);
            _trayIconAdded = false;
        }
        if (_oldWndProc != nint.Zero)
        {
            SetWindowLongPtr(_hwnd, -4, _oldWndProc);
            _oldWndProc = nint.Zero;
            _newWndProc = null;
        }
        if (_trayNormalIcon != nint.Zero)
        {
            // The handle came from LoadImage, so it is released with DestroyIcon.
            DestroyIcon(_trayNormalIcon);
            _trayNormalIcon = nint.Zero;
        }
    }

    /// <summary>
    /// The shell reports tray mouse events as the callback message, with the mouse message in
    /// lParam. A left-button release restores the window, and a right-button release or
    /// context-menu event opens the menu. Every other message, including other tray events, goes to
    /// the original procedure.
    /// </summary>
    private nint TrayWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_APP_TRAY)
        {
            var eventValue = lParam.ToInt32();
            if (eventValue == WM_LBUTTONUP)
            {
                ShowWindowFromTray();
                return nint.Zero;
            }
            if (eventValue == WM_CONTEXTMENU || eventValue == WM_RBUTTONUP)
            {
                ShowTrayMenu();
                return nint.Zero;
            }
        }
        return CallWindowProc(_oldWndProc, hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Builds a two-item menu with a separator and shows it at the cursor. TPM_RETURNCMD makes
    /// TrackPopupMenu return the chosen id, or 0 when dismissed, instead of posting a command
    /// message. The menu is destroyed whatever the outcome.
    /// </summary>
    private void ShowTrayMenu()
    {
        var menu = CreatePopupMenu();
        if (menu == nint.Zero)
        {
            return;
        }
        try
        {
            AppendMenu(menu, 0, TrayMenuShow, "显示窗口");
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, 0, TrayMenuExit, "退出程序");
            GetCursorPos(out var point);
            // The window is made foreground before tracking, so clicking elsewhere dismisses the
            // menu.
            SetForegroundWindow(_hwnd);
            var command = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, point.X, point.Y, 0, _hwnd, nint.Zero);
            if (command == TrayMenuShow)
            {
                ShowWindowFromTray();
            }
            else if (command == TrayMenuExit)
            {
                _ = ExitFromTrayAsync();
            }
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Sends one Shell_NotifyIcon request (add, modify or delete) with the fixed icon id, the
    /// callback message, the given icon and the tooltip. The size field is set from the marshalled
    /// struct size, which tells the shell which layout is passed.
    /// </summary>
    private void UpsertTrayIcon(int message, nint icon)
    {
        var data = new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = TrayIconId,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_APP_TRAY,
            hIcon = icon,
            szTip = "磁力飞梭"
        };
        Shell_NotifyIcon(message, ref data);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NotifyIconData lpData);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);
    [DllImport("user32.dll")]
    private static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint hMenu, uint uFlags, uint uIDNewItem, string? lpNewItem);
    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint hMenu);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint lpPoint);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, string name, int type, int cx, int cy, int fuLoad);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Fills the panel from the end of the log file without scrolling on each line, then scrolls
    /// once to the bottom if the panel is visible.
    /// </summary>
    private void InitializeLogPanel()
    {
        foreach (var line in AppLog.ReadTail(MaxUiLogLines))
        {
            AppendLogLine(line, scrollToEnd: false);
        }
        ApplyLogPanelVisibility();
        if (LogPanel.Visibility == Visibility.Visible)
        {
            LogScrollViewer.ChangeView(null, LogScrollViewer.ScrollableHeight, null);
        }
    }

    /// <summary>
    /// The panel shows only when the config enables it and the user has not closed it this session.
    /// The reopen button shows only when the config enables it and the user has closed it.
    /// </summary>
    private void ApplyLogPanelVisibility()
    {
        var showLog = IsShowLogEnabled();
        var visible = showLog && !_logClosedForSession;
        LogPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ShowLogButton.Visibility = showLog && _logClosedForSession ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Accepts 1, true, yes or on, ignoring case and surrounding spaces; anything else, including
    /// the default 0, disables the log.
    /// </summary>
    private bool IsShowLogEnabled()
    {
        var value = _config.Get("Root", "showLog", "0").Trim();
        return value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lines can be written from any thread, so appending is queued onto the UI thread.
    /// </summary>
    private void AppLog_LineWritten(object? sender, string line)
    {
        DispatcherQueue.TryEnqueue(() => AppendLogLine(line, scrollToEnd: true));
    }

    /// <summary>
    /// Example: with 300 lines held, appending one makes 301, and the oldest is dequeued to get
    /// back to 300 before rendering.
    /// </summary>
    private void AppendLogLine(string line, bool scrollToEnd = true)
    {
        _uiLogLines.Enqueue(line);
        while (_uiLogLines.Count > MaxUiLogLines)
        {
            _uiLogLines.Dequeue();
        }
        RenderLogLines(scrollToEnd);
    }

    /// <summary>
    /// Re-renders the whole text on every change. A non-blank filter keeps lines containing it,
    /// ignoring case. The title then shows matches over total, for example 12 of 300 lines as
    /// (12/300).
    /// </summary>
    private void RenderLogLines(bool scrollToEnd)
    {
        var filter = LogFilterBox.Text.Trim();
        var lines = string.IsNullOrWhiteSpace(filter)
            ? _uiLogLines.ToArray()
            : _uiLogLines.Where(line => line.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
        LogText.Text = string.Join(Environment.NewLine, lines);
        LogTitle.Text = string.IsNullOrWhiteSpace(filter) ? $"运行日志 ({_uiLogLines.Count})" : $"运行日志 ({lines.Length}/{_uiLogLines.Count})";
        if (scrollToEnd && LogPanel.Visibility == Visibility.Visible)
        {
            LogScrollViewer.ChangeView(null, LogScrollViewer.ScrollableHeight, null);
        }
    }

    private void CloseLog_Click(object sender, RoutedEventArgs e)
    {
        _logClosedForSession = true;
        ApplyLogPanelVisibility();
    }

    private void ShowLog_Click(object sender, RoutedEventArgs e)
    {
        _logClosedForSession = false;
        ApplyLogPanelVisibility();
        RenderLogLines(scrollToEnd: true);
    }

    private async void OpenLogFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(AppLog.FilePath);
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "open log file failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears only the in-window copy; the log file is untouched. The cleared notice is itself
    /// logged, so it becomes the first new line.
    /// </summary>
    private void ClearLogDisplay_Click(object sender, RoutedEventArgs e)
    {
        _uiLogLines.Clear();
        RenderLogLines(scrollToEnd: false);
        AppLog.Info("app", "log display cleared");
    }

    private void LogFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RenderLogLines(scrollToEnd: true);
    }

    /// <summary>
    /// Records the starting pointer Y and height, and captures the pointer so moves keep arriving
    /// outside the grip. An auto (NaN) or zero height falls back to the rendered height, but never
    /// below the minimum.
    /// </summary>
    private void LogResizeGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _logResizeActive = true;
        _logResizeStartY = e.GetCurrentPoint(RootGrid).Position.Y;
        _logResizeStartHeight = double.IsNaN(LogPanel.Height) || LogPanel.Height <= 0 ? Math.Max(MinLogPanelHeight, LogPanel.ActualHeight) : LogPanel.Height;
        LogResizeGrip.CapturePointer(e.Pointer);
    }

    /// <summary>
    /// Dragging up grows the panel: with a start Y of 600 and a current Y of 560, deltaY is 40 and
    /// the height grows by 40. The upper limit is 520 or the root height minus 160, whichever is
    /// smaller, but never under 96; a 500 px root allows 340.
    /// </summary>
    private void LogResizeGrip_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_logResizeActive)
        {
            return;
        }

        var y = e.GetCurrentPoint(RootGrid).Position.Y;
        var deltaY = _logResizeStartY - y;
        var maxHeight = Math.Min(MaxLogPanelHeight, Math.Max(MinLogPanelHeight, RootGrid.ActualHeight - 160));
        LogPanel.Height = Math.Clamp(_logResizeStartHeight + deltaY, MinLogPanelHeight, maxHeight);
        if (LogPanel.Visibility == Visibility.Visible)
        {
            LogScrollViewer.ChangeView(null, LogScrollViewer.ScrollableHeight, null);
        }
    }

    private void LogResizeGrip_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_logResizeActive)
        {
            return;
        }

        _logResizeActive = false;
        LogResizeGrip.ReleasePointerCapture(e.Pointer);
    }


    /// <summary>
    /// While an update block is active, any selection re-shows the blocking page. Otherwise the
    /// page for the selected tab is taken from the cache or built and cached, then placed in the
    /// content host. The switch time is logged with whether the page was cached.
    /// </summary>
    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_updateBlocked)
        {
            if (_blockingUpdate is not null)
            {
                ShowUpdateBlockedPage(_blockingUpdate);
            }
            return;
        }
        if (args.SelectedItem is not TabItemVm tab)
        {
            return;
        }
        var sw = Stopwatch.StartNew();
        var isCached = _pageCache.TryGetValue(tab.Name, out var page);
        if (!isCached)
        {
            page = BuildContent(tab.Name);
            _pageCache[tab.Name] = page!;
        }
        ContentHost.Children.Clear();
        ContentHost.Children.Add(page!);
        UpdateTopActions(tab.Name);
        AppLog.Info("startup", $"tab switch '{tab.Name}' cached={isCached} {sw.ElapsedMilliseconds}ms");
    }

    private void UpdateTopActions(string tabName)
    {
        TopSupportButton.Visibility = Visibility.Visible;
        TopAddDownloadButton.Visibility = tabName.Equals("download", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        TopPublishResourceButton.Visibility = tabName.Equals("myResources", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any tab click closes inline overlays on every cached download page, including ones not
    /// shown.
    /// </summary>
    private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        CloseOpenDownloadDetail();
    }

    /// <summary>
    /// Delegates to the support view of the download or resources page when either is displayed.
    /// Otherwise it shows the support chat in a dialog.
    /// </summary>
    private async void TopSupport_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHost.Children.OfType<DownloadPage>().FirstOrDefault() is DownloadPage downloadPage)
        {
            downloadPage.OpenSupport();
            return;
        }
        if (ContentHost.Children.OfType<MyResourcesPage>().FirstOrDefault() is MyResourcesPage resourcesPage)
        {
            resourcesPage.OpenSupport();
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = ContentHost.XamlRoot,
            Title = "联系客服",
            Content = SharedUi.SupportChatControl(),
            CloseButtonText = "关闭"
        };
        await dialog.ShowAsync();
    }

    private void TopAddDownload_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHost.Children.OfType<DownloadPage>().FirstOrDefault() is DownloadPage page)
        {
            page.ShowAddDownloadDialog();
        }
    }

    /// <summary>
    /// Handles download links with the app's custom scheme and the host download. It reads the
    /// magnet parameter, or the url parameter when magnet is absent. It restores the window,
    /// selects the download tab and passes the link to the download page, building and caching that
    /// page if needed.
    /// </summary>
    public async Task HandleExternalUriAsync(Uri uri)
    {
        if (!uri.Scheme.Equals("melmeno", StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("download", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A magnet key with no value returns an empty string rather than null, so url is not
        // consulted and the request ends at the blank check.
        var link = QueryValue(uri, "magnet") ?? QueryValue(uri, "url");
        if (string.IsNullOrWhiteSpace(link))
        {
            return;
        }
        ShowWindowFromTray();
        var tab = _shell.Tabs.FirstOrDefault(tab => tab.Name.Equals("download", StringComparison.OrdinalIgnoreCase));
        if (tab is not null)
        {
            Nav.SelectedItem = tab;
        }
        // The page is built here if the selection did not cache it, for example when the tab list
        // has no download entry.
        if (!_pageCache.TryGetValue("download", out var page))
        {
            page = BuildContent("download");
            _pageCache["download"] = page;
        }
        if (page is DownloadPage downloadPage)
        {
            await downloadPage.AddExternalDownloadAsync(link);
        }
    }

    /// <summary>
    /// Splits the query on &amp;, then each part on the first =, and compares the unescaped key
    /// ignoring case. Plus signs in the value become spaces before unescaping, so a%20b+c yields "a
    /// b c". A key with no = returns an empty string, and a missing key returns null.
    /// </summary>
    private static string? QueryValue(Uri uri, string key)
    {
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (Uri.UnescapeDataString(pair[0]).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            }
        }
        return null;
    }

    private void TopPublishResource_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHost.Children.OfType<MyResourcesPage>().FirstOrDefault() is MyResourcesPage page)
        {
            page.OpenPublishResource();
        }
    }

    private void CloseOpenDownloadDetail()
    {
        foreach (var page in _pageCache.Values.OfType<DownloadPage>())
        {
            page.CloseInlineOverlays();
        }
    }

    /// <summary>
    /// Maps a tab name to its page. Names without a dedicated page become web tabs whose URL is
    /// read from the app-info key formed as the name plus Url; a tab named news, for example, reads
    /// newsUrl.
    /// </summary>
    private UIElement BuildContent(string name)
    {
        return name switch
        {
            "download" => new DownloadPage(),
            "myResources" => new MyResourcesPage(),
            "chat" => new ChatShellControl(App.Services.GetRequiredService<IChatClient>(), "", "", ""),
            "about" => new AboutPage(),
            "home" => BuildHomeContent(),
            "search" => BuildConfiguredWebTab(name, "searchUrl"),
            _ => BuildConfiguredWebTab(name, name + "Url")
        };
    }

    /// <summary>
    /// Before the first config sync completes, this returns a spinner placeholder.
    /// ApplyConfigRefresh later replaces the cached placeholder with the real home page.
    /// </summary>
    private UIElement BuildHomeContent()
    {
        if (!_homeCreation.InitialSyncCompleted || _homeCreation.CurrentSnapshot is null)
        {
            return BuildConfigSyncStatus();
        }
        return BuildHomeContent(_homeCreation.CurrentSnapshot);
    }

    /// <summary>
    /// Favorites mode builds the favorites browser view with its config and services. Any other
    /// mode opens the legacy home URL, decorated by BuildVipUrl, in a web tab that keeps its state
    /// when re-attached.
    /// </summary>
    private UIElement BuildHomeContent(HomeDisplaySnapshot snapshot)
    {
        var data = App.Services.GetRequiredService<AppData>();
        if (snapshot.Mode == HomePageMode.Favorites)
        {
            return new HomeFavoriteBrowserView(
                _config.GetHomeFavoriteBrowserConfiguration(),
                _config,
                data,
                App.Services.GetRequiredService<HomeWebViewEnvironmentProvider>(),
                App.Services.GetRequiredService<BrowserProxySessionCoordinator>(),
                App.Services.GetRequiredService<WalletDisplayProjection>(),
                App.Services.GetRequiredService<BrowserDailyUsageCounter>());
        }
        var homeUrl = _config.BuildVipUrl(snapshot.LegacyHomeUrl, data, "home", "", "magcoin", "home");
        AppLog.Info("url", $"tab=home mode={snapshot.Mode} configured={!string.IsNullOrWhiteSpace(snapshot.LegacyHomeUrl)}");
        return new WebTabPage(homeUrl, BlankExternal, preserveStateOnReattach: true);
    }

    private static UIElement BuildConfigSyncStatus()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12
        };
        panel.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = "正在同步首页配置...",
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Reads the tab URL from app info, defaulting to empty, and passes it through BuildVipUrl.
    /// Only a tab named home keeps its state on re-attach.
    /// </summary>
    private WebTabPage BuildConfiguredWebTab(string name, string urlKey)
    {
        var configuredUrl = _config.GetAppInfo(urlKey, "");
        var data = App.Services.GetRequiredService<AppData>();
        var url = _config.BuildVipUrl(configuredUrl, data, name, "", "magcoin", name);
        AppLog.Info("url", $"tab={name} appInfoKey={urlKey} raw={configuredUrl} url={url}");
        return new WebTabPage(url, BlankExternal, preserveStateOnReattach: name.Equals("home", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts 1, true or yes after trimming and lowercasing. Unlike the showLog check, on is not
    /// accepted.
    /// </summary>
    private bool BlankExternal => _config.GetAppInfo("blankExternal", "").Trim().ToLowerInvariant() is "1" or "true" or "yes";
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors the native notify-icon structure field by field. Sequential layout, Unicode strings
    /// and fixed buffer sizes (128 for the tooltip) must match for the shell to read it. Only the
    /// leading fields are set; the rest stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
    /// <summary>
    /// Signature of a native window procedure, used for both the replacement procedure and
    /// forwarding calls.
    /// </summary>
    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);
}
