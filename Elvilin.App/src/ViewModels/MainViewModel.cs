/*
 * The view model mirrors the download manager's task collection into a filtered, order-preserving
 * list. It hooks each task's PropertyChanged so that a task joins or leaves that list when its
 * status changes. The add, pause, resume, remove, recheck, redownload and acceleration actions are
 * blocked until the manager's preparation state reports completion. Events from the manager and
 * the wallet projection are marshalled through the dispatcher queue captured at construction, and
 * run inline when no queue accepts them. InitializeAsync starts the engine on a background thread,
 * then syncs the wallet fields and the filtered list and starts the 1 Hz pump. Enabling
 * acceleration also posts a JSON notice to a chat group without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvilin.App.Composition;
using Elvilin.Chat.Core;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Core;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Elvilin.App.ViewModels;

/// <summary>
/// Main screen VM: holds the displayed task list, the magnet input box, the
/// add/pause/resume/remove actions, the account balance, and a 1 Hz progress
/// pump that shows speed/peer counts across active tasks.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly DownloadManager _downloadManager;
    private readonly AppData _appData;
    private readonly IChatClient _chatClient;
    private readonly IChatHostContext _chatHost;
    /// <summary>
    /// Comes from the thread that constructs the view model. When that thread has no queue it is
    /// null, and the handlers below run their updates on whatever thread raised the event.
    /// </summary>
    private readonly DispatcherQueue? _dispatcherQueue;
    private readonly WalletDisplayProjection _walletProjection;

    [ObservableProperty]
    private string _status = "初始化中…";

    [ObservableProperty]
    private string _magnetInput = "";

    /// <summary>
    /// This is the manager's own collection instance, assigned once, so the CollectionChanged and
    /// item hooks attached in the constructor stay valid for the view model's lifetime.
    /// </summary>
    public ReadOnlyObservableCollection<TorrentTaskRecord> Tasks { get; }

    [ObservableProperty]
    private double _displayedWalletBalance;

    [ObservableProperty]
    private double _todaySpent;

    [ObservableProperty]
    private double _todayEarned;

    [ObservableProperty]
    private Visibility _accountBalanceVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Starts true so that download actions are refused until ApplyPreparationState reports that
    /// preparation is finished.
    /// </summary>
    [ObservableProperty]
    private bool _isDownloadPreparationInProgress = true;

    /// <summary>
    /// This is a derived property with no backing field, so ApplyPreparationState raises its change
    /// notification by hand after updating the flag.
    /// </summary>
    public bool IsDownloadPreparationComplete => !IsDownloadPreparationInProgress;

    [ObservableProperty]
    private int _downloadPreparationTotal;

    [ObservableProperty]
    private int _downloadPreparationCompleted;

    [ObservableProperty]
    private double _downloadPreparationProgress;

    [ObservableProperty]
    private string _downloadPreparationText = "正在准备下载任务，请稍候再操作";

    [ObservableProperty]
    private string _liveStats = "—";

    [ObservableProperty]
    private string _taskSummary = "0 个资源";

    [ObservableProperty]
    private int _selectedFilterIndex;

    [ObservableProperty]
    private string _filterAllLabel = "全部";

    [ObservableProperty]
    private string _filterActiveLabel = "进行中";

    [ObservableProperty]
    private string _filterCompletedLabel = "已完成";

    /// <summary>
    /// Holds the tasks from Tasks that pass both the category and status filters, in their relative
    /// order in Tasks. It is patched incrementally for status changes and single replaces, and
    /// rebuilt for every other change.
    /// </summary>
    public ObservableCollection<TorrentTaskRecord> FilteredTasks { get; } = new();

    /// <summary>
    /// The entry with an empty value means "no category filter"; RefreshCategoryOptions always puts
    /// it first.
    /// </summary>
    public ObservableCollection<CategoryOption> CategoryOptions { get; } = new()
    {
        new CategoryOption("", "全部分类"),
    };

    /// <summary>
    /// An empty string turns category filtering off. Otherwise both this value and each task's
    /// category are normalized before they are compared.
    /// </summary>
    [ObservableProperty]
    private string _categoryFilter = "";

    partial void OnSelectedFilterIndexChanged(int value)
    {
        RebuildFilteredTasks();
    }

    partial void OnCategoryFilterChanged(string value)
    {
        RebuildFilteredTasks();
    }

    private readonly DispatcherTimer _progressPump;

    public MainViewModel(
        DownloadManager downloadManager,
        AppData appData,
        IChatClient chatClient,
        IChatHostContext chatHost,
        WalletDisplayProjection walletProjection)
    {
        _downloadManager = downloadManager;
        _appData = appData;
        _chatClient = chatClient;
        _chatHost = chatHost;
        _walletProjection = walletProjection;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        Tasks = _downloadManager.Tasks;
        ((INotifyCollectionChanged)Tasks).CollectionChanged += OnTasksChanged;
        // Hooks the tasks that already exist, because CollectionChanged only reports later
        // additions.
        SubscribeTaskItems(Tasks);

        // DispatcherTimer ticks on the UI thread, so the tick handler can set bound properties
        // directly. The timer is only started at the end of a successful InitializeAsync.
        _progressPump = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _progressPump.Tick += OnProgressPumpTick;

        _downloadManager.TaskCompleted += OnTaskCompleted;
        _downloadManager.PreparationStateChanged += OnPreparationStateChanged;
        _walletProjection.Changed += WalletProjection_Changed;
        // Seeds the preparation fields from the current state, because the event only reports
        // later changes.
        ApplyPreparationState(_downloadManager.PreparationState);
    }

    private void WalletProjection_Changed(WalletDisplaySnapshot snapshot)
    {
        // If TryEnqueue returns false, for example when the queue is shutting down, the sync runs
        // inline instead. The snapshot argument is ignored, and the values are re-read from the
        // download manager.
        if (_dispatcherQueue?.TryEnqueue(SyncWalletSnapshot) == true)
            return;
        SyncWalletSnapshot();
    }

    private void OnTaskCompleted(TorrentTaskRecord task)
    {
        AppNotificationService.ShowDownloadCompleted(task);
        Status = $"下载完成：{task.DisplayName}";
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Status = "正在启动下载引擎…";
            // This runs before Task.Run so that the manager receives the caller's context. Inside
            // the thread-pool delegate, SynchronizationContext.Current would be a different value.
            _downloadManager.AttachUiContext(System.Threading.SynchronizationContext.Current);
            // Progress<T> captures the current synchronization context when it is constructed, so
            // steps reported from the background initialization update Status on this context.
            var progress = new Progress<string>(step => Status = step);
            // Task.Run keeps the synchronous portion of engine startup off the UI thread.
            await Task.Run(() => _downloadManager.InitializeAsync(progress: progress));
            // Reads the state directly after initialization, so the fields and the "ready" check
            // do not depend on when queued PreparationStateChanged deliveries run.
            ApplyPreparationState(_downloadManager.PreparationState);
            if (IsDownloadPreparationComplete)
                Status = $"就绪 · 已加载 {Tasks.Count} 个任务";
            SyncWalletSnapshot();
            RebuildFilteredTasks();
            // If any earlier step throws, the catch block skips this line, so the pump never
            // starts and LiveStats stays at its placeholder text.
            _progressPump.Start();
            AppLog.Info("startup", $"vm initialize total {sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            Status = $"初始化失败：{ex.GetType().Name} - {ex.Message}";
            AppLog.Error("startup", $"vm initialize failed after {sw.ElapsedMilliseconds}ms", ex);
        }
    }

    private void OnPreparationStateChanged(DownloadPreparationState state)
    {
        // The state is captured in the closure, so the queued update applies exactly the state
        // that was raised.
        if (_dispatcherQueue?.TryEnqueue(() => ApplyPreparationState(state)) == true)
            return;
        ApplyPreparationState(state);
    }

    private void ApplyPreparationState(DownloadPreparationState state)
    {
        IsDownloadPreparationInProgress = state.IsPreparing;
        DownloadPreparationTotal = state.Total;
        DownloadPreparationCompleted = state.Completed;
        // Gives a fraction from 0 to 1; for example, 3 of 12 completed gives 0.25. When Total is 0
        // the value is forced to 0 rather than dividing 0 by 0, which would give NaN.
        DownloadPreparationProgress = state.Total == 0 ? 0 : (double)state.Completed / state.Total;
        DownloadPreparationText = state.IsPreparing
            ? state.Total == 0
                ? "正在准备下载引擎，请稍候再操作"
                : $"正在准备下载任务（{state.Completed}/{state.Total}），请稍候再操作"
            : "下载任务已准备就绪";
        OnPropertyChanged(nameof(IsDownloadPreparationComplete));

        // Status is only overwritten while preparation is running. Once preparation completes,
        // Status is left for InitializeAsync or the actions to set.
        if (state.IsPreparing)
            Status = DownloadPreparationText;
    }

    public void ShowDownloadPreparationNotice()
    {
        Status = DownloadPreparationText;
    }

    /// <summary>
    /// When actions are blocked, this returns false and also shows the preparation text, so callers
    /// only need to return.
    /// </summary>
    private bool CanRunDownloadAction()
    {
        if (IsDownloadPreparationComplete)
            return true;
        ShowDownloadPreparationNotice();
        return false;
    }

    private void OnProgressPumpTick(object? sender, object e)
    {
        try
        {
            // Any exception is caught here and shown in LiveStats, so the timer keeps ticking.
            // When the refresh throws, the wallet fields are not synced on that tick.
            var agg = _downloadManager.RefreshLiveProgress();
            SyncWalletSnapshot();
            LiveStats = agg.ActiveTasks == 0
                ? "无运行中的任务"
                : $"↓ {Humanize(agg.DownloadRateBytesPerSec)} " +
                  $"↑ {Humanize(agg.UploadRateBytesPerSec)} · " +
                  $"{agg.ConnectedPeers} peers · {agg.ActiveTasks} 个任务运行中";
        }
        catch (Exception ex)
        {
            LiveStats = $"进度泵异常：{ex.Message}";
        }
    }

    /// <summary>
    /// Uses 1024-based thresholds. For example, 2048 gives "2 KB/s", 3145728 gives "3.0 MB/s" and
    /// 500 gives "500 B/s".
    /// </summary>
    private static string Humanize(double bytesPerSec)
    {
        if (bytesPerSec >= 1024 * 1024)
            return $"{bytesPerSec / 1024 / 1024:F1} MB/s";
        if (bytesPerSec >= 1024)
            return $"{bytesPerSec / 1024:F0} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }

    private void OnTasksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Keeps the item hooks in step with collection membership. A Move changes no membership,
        // so it needs no hook changes.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                SubscribeTaskItems(e.NewItems);
                break;
            case NotifyCollectionChangedAction.Remove:
                UnsubscribeTaskItems(e.OldItems);
                break;
            case NotifyCollectionChangedAction.Replace:
                UnsubscribeTaskItems(e.OldItems);
                SubscribeTaskItems(e.NewItems);
                break;
            case NotifyCollectionChangedAction.Reset:
                // A Reset carries no OldItems, so tasks that left the collection cannot be
                // unhooked here. Re-subscribing the remaining tasks is harmless because
                // SubscribeTaskItems removes the handler before adding it.
                SubscribeTaskItems(Tasks);
                break;
        }

        // A one-for-one replace is patched in place, so FilteredTasks keeps its other entries.
        // Every other action, including Move and Reset, rebuilds the list.
        if (e.Action == NotifyCollectionChangedAction.Replace
            && e.OldItems?.Count == 1
            && e.NewItems?.Count == 1
            && e.OldItems[0] is TorrentTaskRecord oldTask
            && e.NewItems[0] is TorrentTaskRecord newTask)
        {
            ApplyFilteredTaskReplace(oldTask, newTask);
            RefreshTaskSummary();
            return;
        }

        RebuildFilteredTasks();
    }

    private void SubscribeTaskItems(System.Collections.IList? items)
    {
        if (items == null)
            return;
        foreach (var item in items)
        {
            if (item is TorrentTaskRecord task)
            {
                // Removing before adding leaves at most one hook per item, even when the
                // constructor or a Reset subscribes the same task again.
                task.PropertyChanged -= OnTaskItemPropertyChanged;
                task.PropertyChanged += OnTaskItemPropertyChanged;
            }
        }
    }

    private void UnsubscribeTaskItems(System.Collections.IList? items)
    {
        if (items == null)
            return;
        foreach (var item in items)
        {
            if (item is TorrentTaskRecord task)
                task.PropertyChanged -= OnTaskItemPropertyChanged;
        }
    }

    private void OnTaskItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Status changes are tracked incrementally. A change to an item's Category only takes
        // effect at the next rebuild.
        if (e.PropertyName != nameof(TorrentTaskRecord.Status))
            return;
        if (sender is not TorrentTaskRecord task)
            return;

        bool shouldShow = MatchesFilter(task);
        // Looks up the entry by InfoHash, ignoring case, rather than by object reference.
        int filteredIndex = IndexOfFilteredTask(task.InfoHash);
        if (shouldShow && filteredIndex < 0)
            InsertFilteredInOrder(task);
        else if (!shouldShow && filteredIndex >= 0)
            FilteredTasks.RemoveAt(filteredIndex);

        RefreshTaskSummary();
    }

    private void InsertFilteredInOrder(TorrentTaskRecord task)
    {
        // The target index is the number of filter-matching tasks that come before this one in
        // Tasks. For example, with Tasks [A,B,C,D] where A and C match, D is inserted at index 2.
        int desired = 0;
        foreach (var candidate in Tasks)
        {
            if (ReferenceEquals(candidate, task))
                break;
            if (MatchesFilter(candidate))
                desired++;
        }
        // The clamp keeps Insert in range when FilteredTasks holds fewer entries than the count
        // computed from Tasks.
        if (desired > FilteredTasks.Count)
            desired = FilteredTasks.Count;
        FilteredTasks.Insert(desired, task);
    }

    private void RebuildFilteredTasks()
    {
        // Clear raises a Reset, and each Add raises its own notification.
        FilteredTasks.Clear();
        foreach (var task in Tasks.Where(MatchesFilter))
            FilteredTasks.Add(task);
        RefreshTaskSummary();
    }

    public void RefreshTaskList()
    {
        RebuildFilteredTasks();
        SyncWalletSnapshot();
    }

    private void ApplyFilteredTaskReplace(TorrentTaskRecord oldTask, TorrentTaskRecord newTask)
    {
        // There are four cases. If both the old and new tasks match, the new one takes the old
        // one's slot. If only the old one matches, it is removed. If only the new one matches, the
        // list is rebuilt so it lands in order. If neither matches, nothing changes.
        bool oldMatched = MatchesFilter(oldTask);
        bool newMatches = MatchesFilter(newTask);
        if (oldMatched && newMatches)
        {
            int index = IndexOfFilteredTask(oldTask.InfoHash);
            if (index >= 0)
                FilteredTasks[index] = newTask;
            return;
        }
        if (oldMatched)
        {
            int index = IndexOfFilteredTask(oldTask.InfoHash);
            if (index >= 0)
                FilteredTasks.RemoveAt(index);
            return;
        }
        if (newMatches)
            RebuildFilteredTasks();
    }

    private int IndexOfFilteredTask(string infoHash)
    {
        for (int i = 0; i < FilteredTasks.Count; i++)
        {
            if (string.Equals(FilteredTasks[i].InfoHash, infoHash, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private void RefreshTaskSummary()
    {
        // The category options are recomputed on every summary refresh, so the dropdown follows
        // tasks as they are added, removed or replaced.
        RefreshCategoryOptions();
        int total = Tasks.Count;
        // Any status other than exactly "completed" counts as active, so active plus completed
        // always equals total.
        int active = Tasks.Count(t => t.Status != "completed");
        int completed = Tasks.Count(t => t.Status == "completed");
        FilterAllLabel = $"全部 {total}";
        FilterActiveLabel = $"进行中 {active}";
        FilterCompletedLabel = $"已完成 {completed}";
        // Index 1 means active and index 2 means completed; any other index means all. This is the
        // same mapping MatchesFilter uses.
        TaskSummary = SelectedFilterIndex switch
        {
            1 => $"{active} 个进行中 · 共 {total} 个资源",
            2 => $"{completed} 个已完成 · 共 {total} 个资源",
            _ => $"{total} 个资源 · {active} 个进行中 · {completed} 个已完成",
        };
    }

    private bool MatchesFilter(TorrentTaskRecord task)
    {
        if (CategoryFilter.Length > 0
            && ResearchCategory.Normalize(task.Category)
                != ResearchCategory.Normalize(CategoryFilter))
        {
            return false;
        }

        return SelectedFilterIndex switch
        {
            1 => task.Status != "completed",
            2 => task.Status == "completed",
            _ => true,
        };
    }

    private void RefreshCategoryOptions()
    {
        // Sorts by position in ResearchCategory.All. A category missing from All gets index -1 and
        // sorts first.
        var categories = Tasks
            .Select(t => ResearchCategory.Normalize(t.Category))
            .Distinct()
            .OrderBy(c => Array.IndexOf(ResearchCategory.All, c))
            .ToList();

        var next = new List<CategoryOption> { new("", "全部分类") };
        // Category entries are added only when there is a real choice. If every task normalizes to
        // "uncategorized", or there are no tasks, only the "all categories" entry remains.
        if (categories.Count > 1 || (categories.Count == 1 && categories[0] != "uncategorized"))
        {
            next.AddRange(categories.Select(c =>
                new CategoryOption(c, ResearchCategory.DisplayName(c))));
        }

        // Options are compared by value only. When the values are unchanged, the collection is
        // left alone, so the bound selection is not disturbed.
        if (CategoryOptions.Select(o => o.Value).SequenceEqual(next.Select(o => o.Value)))
            return;

        CategoryOptions.Clear();
        foreach (var option in next)
            CategoryOptions.Add(option);

        // Clearing the filter triggers OnCategoryFilterChanged, which rebuilds the list and calls
        // this method again. On that second pass the options are unchanged, so it returns early.
        if (CategoryFilter.Length > 0 && !next.Any(o => o.Value == CategoryFilter))
            CategoryFilter = "";
    }

    private void SyncWalletSnapshot()
    {
        // The values are read from the download manager rather than from a snapshot object.
        DisplayedWalletBalance = _downloadManager.DisplayedWalletBalance;
        TodaySpent = _downloadManager.TodaySpent;
        TodayEarned = _downloadManager.TodayEarned;
        AccountBalanceVisibility = _appData.IsConfigured
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    [RelayCommand]
    private async Task AddMagnetAsync()
    {
        if (!CanRunDownloadAction())
            return;
        // A null input is treated as empty, and surrounding whitespace is removed.
        var input = MagnetInput?.Trim() ?? "";
        if (input.Length == 0)
        {
            Status = "请先粘贴一个磁力链（magnet:?xt=urn:btih:...）";
            return;
        }

        IsBusy = true;
        try
        {
            var savePath = AppPaths.DefaultDownloadDir();
            TorrentTaskRecord task;
            // An input ending in ".torrent" is queued as a torrent file, even if it is an http
            // URL. Other http or https inputs become HTTP downloads. Everything else goes to
            // QueueMagnetAsync with no format check here.
            if (input.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
                task = await _downloadManager.QueueTorrentFileAsync(input, savePath);
            else if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                task = await _downloadManager.QueueHttpAsync(input, savePath);
            else
                task = await _downloadManager.QueueMagnetAsync(input, savePath);
            // The input is cleared only on success, so a failed entry stays in the box to be
            // corrected.
            MagnetInput = "";
            Status = $"已添加：{task.DisplayName}（保存到 {savePath}）";
        }
        catch (Exception ex)
        {
            Status = $"添加失败：{ex.GetType().Name} - {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PauseAsync(TorrentTaskRecord? task)
    {
        if (task == null)
            return;
        if (!CanRunDownloadAction())
            return;
        try
        {
            await _downloadManager.PauseAsync(task.InfoHash);
            Status = $"已暂停：{task.DisplayName}";
        }
        catch (Exception ex)
        {
            Status = $"暂停失败：{ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ResumeAsync(TorrentTaskRecord? task)
    {
        if (task == null)
            return;
        if (!CanRunDownloadAction())
            return;
        try
        {
            await _downloadManager.ResumeAsync(task.InfoHash);
            Status = $"已继续：{task.DisplayName}";
        }
        catch (Exception ex)
        {
            Status = $"继续失败：{ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(TorrentTaskRecord? task)
    {
        if (task == null)
            return;
        try
        {
            await RemoveTaskAsync(task, deleteFiles: false);
        }
        catch (Exception ex)
        {
            Status = $"删除失败：{ex.Message}";
        }
    }

    /// <summary>
    /// The command path always passes deleteFiles false; this public method lets other callers
    /// delete the files as well.
    /// </summary>
    public async Task RemoveTaskAsync(TorrentTaskRecord task, bool deleteFiles)
    {
        if (!CanRunDownloadAction())
            return;
        try
        {
            await _downloadManager.RemoveAsync(task.InfoHash, deleteFiles);
            Status = deleteFiles
                ? $"已删除任务及文件：{task.DisplayName}"
                : $"已删除：{task.DisplayName}";
        }
        catch (Exception ex)
        {
            AppLog.Error("download", $"remove task failed hash={task.InfoHash}", ex);
            Status = $"删除失败：{ex.Message}";
        }
    }

    public async Task RecheckTaskAsync(TorrentTaskRecord task)
    {
        if (!CanRunDownloadAction())
            return;
        try
        {
            Status = $"正在重新校验：{task.DisplayName}";
            await _downloadManager.RecheckAsync(task.InfoHash);
            Status = $"校验完成：{task.DisplayName}";
        }
        catch (Exception ex)
        {
            Status = $"校验失败：{ex.Message}";
        }
    }

    public TorrentRuntimeDetails? GetRuntimeDetails(string infoHash)
    {
        return _downloadManager.GetRuntimeDetails(infoHash);
    }

    [RelayCommand]
    private async Task RedownloadAsync(TorrentTaskRecord? task)
    {
        if (task == null)
            return;
        if (!CanRunDownloadAction())
            return;
        try
        {
            await _downloadManager.RedownloadAsync(task.InfoHash);
            Status = $"已重新开始下载：{task.DisplayName}";
        }
        catch (Exception ex)
        {
            Status = $"重下失败：{ex.Message}";
        }
    }

    /// <summary>
    /// 切换单个任务的加速开关。
    /// </summary>
    [RelayCommand]
    private async Task ToggleAccelerateAsync(TorrentTaskRecord? task)
    {
        if (task == null)
            return;
        if (!CanRunDownloadAction())
            return;
        try
        {
            // The new value is computed from the flag as it stands before the await, and the
            // status message reports it.
            bool next = !task.AccelerateEnabled;
            await SetAccelerateAsync(task, next);
            Status = $"{task.DisplayName}：加速 {(next ? "开" : "关")}";
        }
        catch (Exception ex)
        {
            Status = $"切换加速失败：{ex.Message}";
        }
    }

    /// <summary>Enable acceleration for a task.</summary>
    public async Task EnableAccelerateAsync(TorrentTaskRecord task)
    {
        if (!CanRunDownloadAction())
            return;
        await SetAccelerateAsync(task, enabled: true);
    }

    /// <summary>
    /// The group notice is sent only when enabling, and its task is discarded, so a slow chat send
    /// does not delay this method.
    /// </summary>
    private async Task SetAccelerateAsync(TorrentTaskRecord task, bool enabled)
    {
        if (!CanRunDownloadAction())
            return;
        await _downloadManager.SetAccelerateAsync(task.InfoHash, enabled);
        if (enabled)
            _ = SendMagnetAccelerateGroupMessageAsync(task);
    }

    private async Task SendMagnetAccelerateGroupMessageAsync(TorrentTaskRecord task)
    {
        // Only records whose type value is "torrent" are announced, and only when a current user
        // id is known.
        if (task.DownloadTypeValue != "torrent")
            return;
        if (string.IsNullOrWhiteSpace(_chatHost.CurrentUserId))
            return;

        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["type"] = "下载加速",
                ["name"] = task.DisplayName,
                ["user"] = _chatHost.CurrentUserId,
            };
            // Optional fields are left out of the payload: magnet when it is blank, and totalSize
            // when it is not positive.
            if (!string.IsNullOrWhiteSpace(task.MagnetUri))
                payload["magnet"] = task.MagnetUri;
            if (task.TotalSize > 0)
                payload["totalSize"] = task.TotalSize;

            var json = JsonSerializer.Serialize(payload, GroupMessageJsonOptions);
            await _chatClient.SendGroupTextAsync(
                "grp_magnet",
                json,
                "warn");
        }
        catch
        {
            // Acceleration stays enabled even if the group post fails.
        }
    }

    private static readonly JsonSerializerOptions GroupMessageJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [RelayCommand]
    private async Task RefreshBalanceAsync()
    {
        IsBusy = true;
        try
        {
            // A false result is reported as a failure message rather than an exception. The wallet
            // fields are synced either way.
            bool ok = await _downloadManager.RefreshBalanceAsync();
            SyncWalletSnapshot();
            Status = ok
                ? $"余额已刷新：{DisplayedWalletBalance:F2} 磁力币"
                : "余额刷新失败（多半因为用户身份未配置，当前阶段预期）";
        }
        catch (Exception ex)
        {
            Status = $"刷新异常：{ex.GetType().Name} - {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
