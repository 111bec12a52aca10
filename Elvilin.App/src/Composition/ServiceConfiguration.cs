/*
 * Builds the application's dependency container, registering every service as a singleton, so each
 * is created once on first resolution and then shared. The account and connection data object is
 * assembled from remote config, saved account state and saved settings. That object feeds the
 * service client, torrent engine and download manager. After the provider is built, portable
 * publish indexes are backfilled on a worker thread without delaying the return.
 */
using Elvilin.App.Config;
using Elvilin.App.Update;
using Elvilin.Core;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Devices;
using Elvilin.Core.Download;
using Elvilin.Core.Heartbeat;
using Elvilin.Core.Network;
using Elvilin.Core.Tasks;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Services;
using Elvilin.BT;
using Microsoft.Extensions.DependencyInjection;
using MonoTorrent.Client;

using Elvilin.App.ViewModels;
using Elvilin.App.Views.Home;

namespace Elvilin.App.Composition;

internal static class ServiceConfiguration
{
    public static IServiceProvider Build()
    {
        ServiceCollection services = new();
        services.AddSingleton<IDeviceIdProvider>(_ => new WindowsDeviceIdProvider());
        services.AddSingleton(_ => new MacConfig());
        services.AddSingleton<RemoteConfigService>();
        services.AddSingleton<HomeWebViewEnvironmentProvider>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton(sp =>
        {
            // Blocks on the async device id lookup because this factory is synchronous; it happens
            // the first time AppData is resolved.
            string deviceId = sp.GetRequiredService<IDeviceIdProvider>().GetDeviceIdAsync().GetAwaiter().GetResult();
            MacConfig config = sp.GetRequiredService<MacConfig>();
            AppSettingsSnapshot appSettings = AppSettings.Load();
            AccountStateSnapshot account = AccountState.Load();
            return new AppData
            {
                MagserverUrl = config.GetUrl("magserverUrl", AppConfig.MagserverUrl),
                VipName = string.IsNullOrWhiteSpace(account.VipName) ? AppConfig.VipName : account.VipName,
                Password = string.IsNullOrWhiteSpace(account.Password) ? AppConfig.Password : account.Password,
                DeviceId = deviceId,
                UploadMode = appSettings.UploadMode,
                BookRight = account.BookRight,
                MovieRight = account.MovieRight,
                FuncRight = account.FuncRight,
                BindDevice = account.BindDevice,
                DevelopRight = account.DevelopRight,
                AccessToken = account.AccessToken,
                RefreshToken = account.RefreshToken,
                AccessTokenExpiresAt = account.AccessTokenExpiresAt,
                RefreshTokenExpiresAt = account.RefreshTokenExpiresAt
            };
        });
        services.AddSingleton(sp =>
        {
            AppData appData = sp.GetRequiredService<AppData>();
            MagServiceClient client = new(appData);
            // Whenever the client reports a session change, the current AppData is written back to
            // saved account state, so tokens persist across runs.
            client.AccountSessionChanged += () => AccountState.Save(AccountState.From(appData));
            return client;
        });
        services.AddSingleton<WalletDisplayProjection>();
        services.AddSingleton<BrowserDailyUsageCounter>();
        services.AddSingleton<IBrowserProxyProcess, BrowserProxyProcessManager>();
        services.AddSingleton<BrowserProxyTicketProvider>();
        services.AddSingleton<BrowserProxySessionCoordinator>();
        // Shares the same client singleton and uses a ten-second interval.
        services.AddSingleton(sp => new HeartbeatScheduler(sp.GetRequiredService<MagServiceClient>(), TimeSpan.FromSeconds(10)));
        services.AddSingleton(_ => new TaskPersistence());
        services.AddSingleton<IMagTorrentEngine>(sp => new MagTorrentEngine(
            sp.GetRequiredService<MagServiceClient>(),
            sp.GetRequiredService<AppData>(),
            factories: null,
            settingsFactory: () =>
            {
                // Settings are reloaded on every call to this factory, so the engine sees values
                // changed after startup rather than a startup snapshot.
                AppSettingsSnapshot appSettings = AppSettings.Load();
                return new MagTorrentEngineOptions(
                    appSettings.MaxConnections,
                    appSettings.ListeningPort,
                    appSettings.DownloadSpeedLimitBytesPerSec,
                    appSettings.UploadSpeedLimitBytesPerSec,
                    appSettings.EnableDht,
                    appSettings.AutoLanPeerScan);
            }));
        // Unlike the engine's options, the download directory is read once, when the manager is
        // first resolved.
        services.AddSingleton(sp => new DownloadManager(
            sp.GetRequiredService<MagServiceClient>(),
            sp.GetRequiredService<HeartbeatScheduler>(),
            sp.GetRequiredService<IMagTorrentEngine>(),
            sp.GetRequiredService<TaskPersistence>(),
            new TaskSidecarStore(),
            AppSettings.Load().DownloadDirectory,
            sp.GetRequiredService<WalletDisplayProjection>()));
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<IChatHostContext, ElvilinChatHostContext>();
        services.AddSingleton<IChatClient>(sp => new ChatClient(sp.GetRequiredService<IChatHostContext>()));
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<AccountLifecycleService>();
        var provider = services.BuildServiceProvider();
        // Build returns without awaiting the backfill, which takes the store's lock on a
        // thread-pool thread.
        Task.Run(PublishedResourceStore.BackfillPortableIndexes);
        return provider;
    }
}
