using System;
using System.Threading.Tasks;
using Elvilin.App.Composition;
using Elvilin.App;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;
using Elvilin.Core.Heartbeat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace Elvilin.App;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    private Window? _window;
    public static IServiceProvider Services { get; private set; } = default!;
    public static Window MainWindow { get; private set; } = default!;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
        UnhandledException += (_, args) => AppLog.Error("app", "unhandled UI exception", args.Exception);
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        AppLog.Info("app", $"launch log={AppLog.FilePath}");
        Services = ServiceConfiguration.Build();
        AppNotificationService.Register();
        _window = new MainWindow();
        MainWindow = _window;
        Elvilin.Chat.WinUI.Controls.AppWindowHost.Window = _window;
        _window.Activate();
        Program.ActivationUriReceived += Program_ActivationUriReceived;
        // Not awaited so the window shows immediately; heartbeat and download restore wait for the
        // first config sync. A link passed on launch plus any that arrived before the handler
        // above was attached are handled once the restore has finished, so none are lost.
        _ = StartRuntimeServicesAsync((MainWindow)_window, [Program.InitialCommandLineUri, .. Program.TakePendingActivationUris()]);
    }

    private async Task StartRuntimeServicesAsync(MainWindow mainWindow, string?[] launchUris)
    {
        // Heartbeat and restore depend on synced configuration; if this task never completes,
        // neither ever starts.
        await mainWindow.InitialConfigReady;
        // Fire-and-forget caller: a heartbeat that fails to start is logged, and the restore still runs.
        try { Services.GetRequiredService<HeartbeatScheduler>().Start(); }
        catch (Exception ex) { AppLog.Error("app", "heartbeat start failed", ex); }
        await RestoreDownloadsAsync();
        AppLog.Info("app", "runtime services started after initial config sync");
        foreach (var uri in launchUris) QueueActivation(ParseUri(uri));
    }


    /// <summary>
    /// forward protocol activation to the main window
    /// </summary>
    private void Program_ActivationUriReceived(object? sender, string e)
    {
        QueueActivation(ParseUri(e));
    }

    private void QueueActivation(Uri? uri)
    {
        // Invalid or relative links parse to null and are dropped; links arriving before the
        // window exists are dropped too.
        if (uri is null || _window is not MainWindow window) return;
        // Marshals onto the window's UI thread, since activation events may come from another
        // thread.
        window.DispatcherQueue.TryEnqueue(async () => await window.HandleExternalUriAsync(uri));
    }

    private static Uri? ParseUri(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;

    private static async Task RestoreDownloadsAsync()
    {
        // Fire-and-forget caller, so failures are logged here rather than becoming unobserved task
        // exceptions.
        try
        {
            await Services.GetRequiredService<DownloadManager>().InitializeAsync();
            AppLog.Info("app", "download manager restored");
        }
        catch (Exception ex)
        {
            AppLog.Error("app", "download manager restore failed", ex);
        }
    }
}
