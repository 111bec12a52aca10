/*
 * Shows a toast when a download task finishes and opens the task's save folder when the toast is
 * clicked. Registration with the notification manager happens once, on first use. Failures in
 * registering, showing or handling are swallowed silently.
 */
namespace Elvilin.App.Composition;

using System;
using System.IO;
using Elvilin.Core.Tasks;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.System;

internal static class AppNotificationService
{
    /// <summary>
    /// This flag is set only after Register succeeds, so a failed attempt is retried on the next
    /// call.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        try
        {
            AppNotificationManager.Default.NotificationInvoked += OnNotificationInvoked;
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch
        {
            // 不打包身份运行时可能不可用，静默忽略
        }
    }

    /// <summary>
    /// 发送"下载完成"toast 通知，携带 action=openFolder 与下载目录参数。
    /// </summary>
    public static void ShowDownloadCompleted(TorrentTaskRecord task)
    {
        try
        {
            Register();
            var notification = new AppNotificationBuilder()
                .AddText("下载完成")
                .AddText(string.IsNullOrWhiteSpace(task.DisplayName) ? task.InfoHash : task.DisplayName)
                .AddArgument("action", "openFolder")
                .AddArgument("path", task.LocalSavePath ?? "")
                .BuildNotification();

            AppNotificationManager.Default.Show(notification);
        }
        catch
        {
            // 不打包身份或通知不可用时静默忽略
        }
    }

    private static void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        // 点击 toast 时打开对应的下载目录。
        try
        {
            if (!args.Arguments.TryGetValue("action", out var action)
                || !string.Equals(action, "openFolder", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The folder is opened only when the path argument is present, non-blank and still
            // exists at click time. The launch is started but not awaited.
            if (!args.Arguments.TryGetValue("path", out var path)
                || string.IsNullOrWhiteSpace(path)
                || !Directory.Exists(path))
            {
                return;
            }

            _ = Launcher.LaunchFolderPathAsync(path);
        }
        catch
        {
        }
    }
}
