/*
 * Builds a one-time view of a download task: title, state, save path, optional notes and InfoHash,
 * the engine's runtime counts, the first 200 files with an on-disk mark, and a row of action
 * buttons. File data comes from LocalFiles and PlayableVideo. Runtime counts come from the
 * MainViewModel and are refreshed only after a recheck or redownload, not on a timer. Every button
 * goes through Action, which turns an exception into MainViewModel status text, and the delete
 * actions call the close callback once they finish.
 */
using Elvilin.App.ViewModels;
using Elvilin.Core.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Elvilin.App.Views;

/// <summary>
/// One task's detail: its files on disk, the engine's runtime figures, and recheck, redownload,
/// delete (with or without files), open folder, play and accelerate.
/// </summary>
public sealed partial class TaskDetailPanel : UserControl
{
    private readonly TorrentTaskRecord _task;
    private readonly MainViewModel _vm;
    private readonly Action _close;
    private readonly Func<TorrentTaskRecord, Task> _accelerate;
    private readonly TextBlock _runtime = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

    public TaskDetailPanel(TorrentTaskRecord task, MainViewModel vm, Action close, Func<TorrentTaskRecord, Task> accelerate)
    {
        _task = task;
        _vm = vm;
        _close = close;
        _accelerate = accelerate;
        // Everything is built once here; apart from the runtime line, the view does not follow
        // later changes to the task.
        Content = new ScrollViewer { Content = Build() };
    }

    private StackPanel Build()
    {
        var root = new StackPanel { Spacing = 10, Padding = new Thickness(0, 0, 0, 12) };
        root.Children.Add(new TextBlock { Text = _task.DisplayName, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // P1 gives one decimal place, so a progress of 0.4567 shows as about 45.7 percent.
        root.Children.Add(Line($"状态：{_task.StateText} · 进度 {_task.Progress:P1} · {MyPublishedResourcesPanel.FormatBytes(_task.TotalSize)}"));
        root.Children.Add(Line($"保存位置：{_task.LocalSavePath}"));
        if (!string.IsNullOrWhiteSpace(_task.Notes)) root.Children.Add(Line("备注：" + _task.Notes));
        if (_task.DownloadTypeValue == DownloadType.Torrent) root.Children.Add(Line("InfoHash：" + _task.InfoHash));
        root.Children.Add(_runtime);
        ShowRuntime();

        var files = LocalFiles(_task);
        // The count covers all files while only the first 200 are listed below; a task with 500
        // files shows its full x/500 count but 200 lines.
        root.Children.Add(Line($"文件（{files.Count(f => f.Exists)}/{files.Count} 在本机）："));
        foreach (var (path, length, exists) in files.Take(200))
            root.Children.Add(Line($"{(exists ? "✓" : "✗")} {Path.GetFileName(path)}  {MyPublishedResourcesPanel.FormatBytes(length)}"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(Action("打开文件夹", async () => await Launcher.LaunchFolderPathAsync(_task.LocalSavePath)));
        // Play appears only when a file with a listed video extension is on disk, and the largest
        // such file is the one played.
        if (PlayableVideo(_task) is { } video) actions.Children.Add(Action("播放", () => { new VideoPlayerWindow(video).Activate(); return Task.CompletedTask; }));
        // Acceleration is handed to the host's callback, which receives this task.
        if (_task.ShowAccelerateButton) actions.Children.Add(Action("加速", () => _accelerate(_task)));
        // Recheck and redownload keep this panel open and refresh the runtime line afterwards; the
        // file list is not rebuilt.
        actions.Children.Add(Action("重新校验", async () => { await _vm.RecheckTaskAsync(_task); ShowRuntime(); }));
        actions.Children.Add(Action("重新下载", async () => { await _vm.RedownloadCommand.ExecuteAsync(_task); ShowRuntime(); }));
        // Deleting the task alone closes at once; deleting with files goes through a confirmation
        // dialog first.
        actions.Children.Add(Action("删除任务", async () => { await _vm.RemoveTaskAsync(_task, false); _close(); }));
        actions.Children.Add(Action("删除任务和文件", async () => await ConfirmDeleteFilesAsync()));
        root.Children.Add(actions);
        return root;
    }

    private void ShowRuntime()
    {
        var details = _vm.GetRuntimeDetails(_task.InfoHash);
        // A null from GetRuntimeDetails means the engine has no running task for this InfoHash.
        _runtime.Text = details is null
            ? "任务未运行。"
            : $"分块 {details.VerifiedPieces}/{details.PieceCount} 已校验 · 校验失败 {details.HashFails} · 平台节点 {details.PlatformPeers} · 公共节点 {details.PublicBtPeers} · 已连接 {details.ConnectedPeers}";
    }

    private async Task ConfirmDeleteFilesAsync()
    {
        // A WinUI 3 ContentDialog needs XamlRoot set before it can be shown; making Close the
        // default button means Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "删除任务和文件？",
            Content = "任务的本地文件会被删除，且无法恢复。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than the primary button, such as Cancel or Escape, leaves the task
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await _vm.RemoveTaskAsync(_task, true);
        _close();
    }

    private static TextBlock Line(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    /// <summary>
    /// Failures go to the view model's Status, prefixed with the button's label, and the panel
    /// itself shows nothing.
    /// </summary>
    private Button Action(string text, Func<Task> action)
    {
        var button = new Button { Content = text };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { _vm.Status = $"{text}失败：{ex.Message}"; }
        };
        return button;
    }
}
