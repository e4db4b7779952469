/*
 * Registers the application's services with a Microsoft dependency-injection container through
 * chainable extension methods, each of which returns the same collection so a bootstrap can call
 * them one after another. Every registration here is a singleton except SettingsViewModel, which
 * is transient. Some classes must be reachable both by their concrete type and by an interface;
 * for those, the interface is a lambda that resolves the concrete singleton, so both keys yield
 * one instance. A configuration object and an error-window factory arrive as parameters and are
 * captured by registration lambdas, so they are only read when the service is first resolved.
 * Three singletons are also exposed as hosted services, so the host starts the same instances that
 * other services receive.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Managers;
using DraneLix.Managers.Crosshair;
using DraneLix.Managers.VMManagers;
using DraneLix.Services.API;
using DraneLix.Services.Crosshair;
using DraneLix.Services.db;
using DraneLix.Services.Dayz;
using DraneLix.Services.Filter;
using DraneLix.Services.modsPath;
using DraneLix.Services.Mods;
using DraneLix.Services.Mutex;
using DraneLix.Services.Server;
using DraneLix.Services.Social;
using DraneLix.Services.Steamworks;
using DraneLix.Services.stores;
using DraneLix.Services.Tags;
using DraneLix.Services.UI;
using DraneLix.Services.WindowServices;
using DraneLix.utils.UI;
using DraneLix.ViewModels.MainWindow;
using DraneLix.ViewModels.ModManager;
using DraneLix.ViewModels.Settings;
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;

namespace DraneLix.Services.Bootstrap
{
    /// <summary>
    /// Because factory lambdas run lazily, the order in which these methods are called does not
    /// affect how dependencies are wired. When the same service type is registered more than once,
    /// a single-service resolution returns the last registration.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddSystemServices(this IServiceCollection services)
        {
            // The messenger is the toolkit's process-wide default instance rather than one built
            // by the container, so code that uses WeakReferenceMessenger.Default directly shares
            // the same channel.
            services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
            services.AddSingleton<ArgumentsService>();
            services.AddSingleton<MutexService>();
            services.AddSingleton<MutexCommandHandler>();
            services.AddSingleton<ConnectCommand>();
            services.AddSingleton<RestoreWindowCommand>();
            services.AddSingleton<IUiDispatcher, UiDispatcher>();
            services.AddSingleton<StartupSteamVerificator>();
            // The interface is forwarded to the concrete singleton above. A plain
            // AddSingleton<IStartupSteamVerificator, StartupSteamVerificator> would create a
            // second, separate instance.
            services.AddSingleton<IStartupSteamVerificator>(sp => sp.GetRequiredService<StartupSteamVerificator>());
            services.AddSingleton<IGlobalExceptionRegisterer, GlobalExceptionRegisterer>();
            services.AddSingleton<IAppShoutdown, WpfAppShoutdown>();
            services.AddSingleton<IExceptionHandler, ExceptionHandler>();
            services.AddSingleton<IMutexRegisterer, MutexRegisterer>();
            services.AddSingleton<IAdminSetuperService, AdminSetuperService>();
            services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
            
            return services;
        }

        public static IServiceCollection AddRepositories(this IServiceCollection services)
        {
            services.AddSingleton<FavoritesSqliteRepository>();
            services.AddSingleton<ServerHistorySqliteRepository>();
            services.AddSingleton<SettingsRepository>();
            return services;
        }

        public static IServiceCollection AddWindowAndUiServices(this IServiceCollection services, Func<ErrorWindow> errorWindowFactory)
        {
            services.AddSingleton<ILoadingWindowService, LoadingWindowService>();

            // The container cannot build a Func<ErrorWindow> by itself, so the caller-supplied
            // delegate is captured here and handed to the constructor. That keeps the creation of
            // ErrorWindow instances under the caller's control.
            services.AddSingleton<ErrorWindowService>(_ =>
                new ErrorWindowService(errorWindowFactory));
            services.AddSingleton<LanguageSelectWindowService>();
            return services;
        }

        public static IServiceCollection AddMiscServices(this IServiceCollection services)
        {
            services.AddSingleton<SettingsLoader>();

            services.AddSingleton<NicknameService>();
            // The nickname, language and settings services each use the same forwarding pattern.
            // State held in the concrete object is therefore visible through the interface as
            // well.
            services.AddSingleton<INicknameService>(sp => sp.GetRequiredService<NicknameService>());

            services.AddSingleton<LanguageSetuper>();
            services.AddSingleton<ILanguageSetuper>(sp => sp.GetRequiredService<LanguageSetuper>());

            services.AddSingleton<IInfoService, InfoService>();

            services.AddSingleton<SettingsService>();
            services.AddSingleton<ISettingsService>(sp => sp.GetRequiredService<SettingsService>());

            services.AddSingleton<ServerConnectionService>();
            services.AddSingleton<SubscribeModsService>();

            services.AddSingleton<IFavoriteServersService, FavoriteServersService>();

            services.AddSingleton<ServerHistoryService>();
            services.AddSingleton<LuceneServerModIndexService>();
            services.AddSingleton<LuceneServerIndexService>();
            services.AddSingleton<LuceneModsIndexService>();
            services.AddSingleton<ServerFilterService>();
            services.AddSingleton<PingService>();
            
            services.AddSingleton<IFacetsService, FacetsService>();
            services.AddSingleton<IServerFilterMatcher, ServerFilterMatcher>();
            services.AddSingleton<IMapGroupingService, MapGroupingService>();
            
            services.AddSingleton<IUpdateServersContentService, UpdateServersContentService>();
            services.AddSingleton<IServersFetcher, NewServerFetcher>();
            
            services.AddSingleton<IPlayerHistoryService, PlayerHistoryService>();
            
            services.AddSingleton<IFolderPicker, WPFFolderPicker>();
            services.AddSingleton<DayZLogsCleaner>();
            services.AddSingleton<DayZLaunchService>();
            services.AddSingleton<CustomBackgroundService>();

            services.AddSingleton<IModsPathService, ModsPathService>();

            services.AddSingleton<IServersLoaderService, ServersLoaderService>();
            services.AddSingleton<IDescriptionTagService, DescriptionTagService>();
            services.AddSingleton<ITagParser, TagParser>();

            services.AddSingleton<IDayzProcessMonitor, DayzProcessMonitor>();

            services.AddSingleton<IServerHealthChecker, ServerHealthChecker>();
            
            services.AddSingleton<ForceConnectService>();
            services.AddSingleton<AutoConnectService>();
            
            services.AddSingleton<IModsLoadService, ModsLoadService>();
            services.AddSingleton<IModInstallService, ModInstallService>();
            services.AddSingleton<IModRemoveService, ModRemoveService>();
            services.AddSingleton<IModsFilterService, ModsFilterService>();
            
            services.AddSingleton<DiscordLanguageRefresher>();
            // The widget service is built by hand with only a logger, whose category comes from
            // the interface type rather than the implementation.
            services.AddSingleton<IDiscordWidgetService, DiscordWidgetService>(sp => new DiscordWidgetService(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IDiscordWidgetService>>()));

            // Crosshair overlay feature
            services.AddSingleton<CrosshairSettingsService>();
            services.AddSingleton<ICrosshairOverlayService, CrosshairOverlayService>();

            return services;
        }
        
        public static IServiceCollection AddManagers(this IServiceCollection services)
        {
            services.AddSingleton<IServerLoadingManager, ServerLoadingManager>();
            services.AddSingleton<IStartupManager, StartupManager>();
            services.AddSingleton<IShutdownManager, ShutdownManager>();
            services.AddSingleton<IModsManager, ModsManager>();
            services.AddSingleton<IPromotedServersManager, PromotedServersManager>();
            services.AddSingleton<INewsManager, NewsManager>();
            
            services.AddSingleton<IMainWindowLanguageManager, MainWindowLanguageManager>();
            services.AddSingleton<IMainWindowStatusBarManager, MainWindowStatusBarManager>();
            services.AddSingleton<IServersGridManager, ServersGridManager>();
            services.AddSingleton<IDiscordManager, DiscordManager>();
            services.AddSingleton<ILastServerRestoreManager, LastServerRestoreManager>();
            services.AddSingleton<IAutoConnectManager, AutoConnectManager>();

            // Crosshair overlay manager
            services.AddSingleton<ICrosshairHotkeyManager, CrosshairHotkeyManager>();

            return services;
        }

        public static IServiceCollection AddStores(this IServiceCollection services)
        {
            services.AddSingleton<ServerStore>();
            services.AddSingleton<ModStore>();

            services.AddSingleton<ModsFilterStore>();
            services.AddSingleton<FilterStore>();

            services.AddSingleton<SettingsStore>();
            services.AddSingleton<ServerHistoryStore>();
            services.AddSingleton<FavoriteServersStore>();

            return services;
        }

        public static IServiceCollection AddViewModels(this IServiceCollection services)
        {
            // MainWindow VM 
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<ServerDetailsViewModel>();
            services.AddSingleton<ServersGridViewModel>();
            services.AddSingleton<FiltersViewModel>();
            services.AddSingleton<ServerBrowserViewModel>();
            
            // Lang VM
            services.AddSingleton<LanguageSelectViewModel>();
            
            services.AddSingleton<ModManagerViewModel>();
            services.AddSingleton<ModsGridViewModel>();
            services.AddSingleton<ViewModels.ModsFiltersViewModel>();
            services.AddSingleton<ModsToolbarViewModel>();
            services.AddSingleton<ProgressPanelViewModel>();

            // Subscribe Mods VM
            services.AddSingleton<ViewModels.SubsribeMods.ModSubscriptionViewModel>();

            // Crosshair overlay VM
            services.AddSingleton<ViewModels.Crosshair.CrosshairViewModel>();

            // Settings VM (transient because content is in a window)
            services.AddTransient<SettingsViewModel>();
            
            return services;
        }

        public static IServiceCollection AddMainWindows(this IServiceCollection services)
        {
            services.AddSingleton<MainWindow>();
            return services;
        }

        public static IServiceCollection AddSteamAndApiServices(this IServiceCollection services, Config config)
        {
            // This HttpClient is created just for this service. It does not carry the base
            // address, 30-second timeout or User-Agent header of the shared client registered
            // further down.
            services.AddSingleton<ISteamPublishedFileDetailsService>(sp =>
            {
                var http = new HttpClient();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SteamPublishedFileDetailsService>>();
                return new SteamPublishedFileDetailsService(http, logger);
            });
            
            services.AddSingleton<DayZNewsService>(sp =>
            {
                var http = new HttpClient();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DayZNewsService>>();
                // The DayZ application id is read from the captured config when the news service
                // is first resolved, not when it is registered.
                return new DayZNewsService(http, logger, config.DayzAppId);
            });

            // SteamRuntime receives both configured application ids and a logger categorised under
            // the interface type. It is registered once by its concrete type so that the two
            // registrations below can point at that same object.
            services.AddSingleton<SteamRuntime>(sp => new SteamRuntime(
                config.DayzAppId, 
                config.SteamProbeAppId,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ISteamRuntime>>()));
            services.AddSingleton<ISteamRuntime>(sp => sp.GetRequiredService<SteamRuntime>());
            // The factory returns the existing singleton rather than letting the host construct
            // another one. The host starts and stops the same SteamRuntime that consumers get
            // through ISteamRuntime. Hosted services start in registration order, so it starts
            // before the two refreshers registered later in this method.
            services.AddHostedService(sp => sp.GetRequiredService<SteamRuntime>());
            services.AddSingleton<ISteamWorkshopService>(sp =>
            {
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ISteamWorkshopService>>();
                var steamRuntime = sp.GetRequiredService<ISteamRuntime>();
                // The runtime is resolved through the forwarding interface registration, so the
                // workshop service talks to the hosted SteamRuntime instance.
                return new SteamWorkshopService(config.DayzAppId, logger, steamRuntime);
            });

            // This single HttpClient is shared by every service that resolves HttpClient from the
            // container, including the API, promoted-server and health services below. Relative
            // request paths on it resolve against config.ApiBaseUrl. If that value is null or not
            // an absolute URI, the Uri constructor throws when the client is first resolved, not
            // at registration.
            services.AddSingleton<HttpClient>(_ => new HttpClient
            {
                BaseAddress = new Uri(config.ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders = { { "User-Agent", "DraneLix" } }
            });
            // The API servers service is registered only by its concrete type, so consumers must
            // depend on ApiServersService directly.
            services.AddSingleton<ApiServersService>(sp =>
            {
                var http = sp.GetRequiredService<HttpClient>();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ApiServersService>>();
                return new ApiServersService(http, logger);
            });
            
           
            services.AddSingleton<IPromotedServersService>(sp =>
            {
                var http = sp.GetRequiredService<HttpClient>();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PromotedServersService>>();
                return new PromotedServersService(http, logger);
            });

            // The health service gets the shared base-address client and a logger whose category
            // is the interface type.
            services.AddSingleton<IServerHealthService>(sp =>
            {
                var http = sp.GetRequiredService<HttpClient>();
                var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IServerHealthService>>();
                return new ServerHealthService(http, logger);
            });
            
            services.AddSingleton<ServerRefresher>();
            // The refresher is registered as a singleton first and then exposed as a hosted
            // service through a forwarding factory. The background loop the host runs and the
            // instance injected elsewhere are therefore one object.
            services.AddHostedService(sp => sp.GetRequiredService<ServerRefresher>());

            services.AddSingleton<ServerPingRefresher>();
            // The ping refresher follows the same pattern. It is registered after ServerRefresher,
            // so the host starts it second.
            services.AddHostedService(sp => sp.GetRequiredService<ServerPingRefresher>());
            
            return services;
        }
    }
}
