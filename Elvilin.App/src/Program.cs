using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Elvilin.App;

/// <summary>
/// The custom entry point (DISABLE_XAML_GENERATED_MAIN): one instance per user; a later
/// activation (a melmeno:// link as a protocol activation or a launch argument) is redirected to
/// the first one and raised there as <see cref="ActivationUriReceived"/>.
/// </summary>
public static class Program
{
    private const string InstanceKey = "Elvilin.Main";
    private const string Scheme = "melmeno";
    private static readonly object Gate = new();
    private static readonly List<string> Pending = [];
    private static EventHandler<string>? _activationUriReceived;

    public static string? InitialCommandLineUri { get; private set; }

    /// <summary>Raised on a thread-pool thread for each link a later activation brings.</summary>
    public static event EventHandler<string>? ActivationUriReceived
    {
        add { lock (Gate) _activationUriReceived += value; }
        remove { lock (Gate) _activationUriReceived -= value; }
    }

    /// <summary>Links that arrived before any handler was attached, once.</summary>
    public static IReadOnlyList<string> TakePendingActivationUris()
    {
        lock (Gate)
        {
            string[] taken = [.. Pending];
            Pending.Clear();
            return taken;
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        AppInstance keyInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        AppActivationArguments activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        if (!keyInstance.IsCurrent)
        {
            // Waiting on the STA thread would block the COM call, so the redirect runs elsewhere.
            Task.Run(() => keyInstance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        keyInstance.Activated += OnActivated;
        // Unpackaged, so the scheme is registered for this executable at each start.
        ActivationRegistrationManager.RegisterForProtocolActivation(Scheme, Environment.ProcessPath + ",0", "Elvilin", Environment.ProcessPath);
        InitialCommandLineUri = ExtractUri(activation) ?? FindUri(args);
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }

    private static void OnActivated(object? sender, AppActivationArguments args)
    {
        string? uri = ExtractUri(args);
        if (uri is null) return;
        EventHandler<string>? handler;
        lock (Gate)
        {
            handler = _activationUriReceived;
            if (handler is null)
            {
                Pending.Add(uri);
                return;
            }
        }
        handler(null, uri);
    }

    private static string? ExtractUri(AppActivationArguments args) => args.Data switch
    {
        IProtocolActivatedEventArgs protocol => protocol.Uri?.AbsoluteUri,
        ILaunchActivatedEventArgs launch => FindUri(launch.Arguments?.Split([' ', '"'], StringSplitOptions.RemoveEmptyEntries) ?? []),
        _ => null
    };

    private static string? FindUri(IEnumerable<string> arguments)
        => arguments.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));
}
