using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DraneLix.ViewModels;
using DraneLix.ViewModels.Settings;
using DraneLix.Windows;
using DraneLix.Services;
using DraneLix.Services.db;
using DraneLix.ViewModels.MainWindow;
using DraneLix.ViewModels.SubsribeMods;
using DraneLix.Steam;
using DraneLix.Services.Steamworks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace DraneLix;

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The error service is built before the host so startup failures and the global handlers can
    /// report even if the container never resolves.
    /// </summary>
    public App()
    {
        _errorService = new ErrorWindowService(windowFactory);
        // Assigned here, before OnStartup runs, so code that reads the static HostApp can resolve
        // services once startup begins.
        HostApp = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging =>
            {
                // CreateDefaultBuilder adds several providers by default; clearing them leaves
                // only console and debug output, at Debug level and above.
                logging.ClearProviders();
                logging.AddConsole();
                logging.AddDebug();
                logging.SetMinimumLevel(LogLevel.Debug);
            })
            .ConfigureServices((services) =>
            {
                services.AddSingleton<FavoritesSqliteRepository>();
                services.AddSingleton<ServerHistorySqliteRepository>();
                services.AddSingleton<SettingsRepository>();

                services.AddSingleton<ModManagerWindowService>();
                services.AddSingleton<SettingsWindowService>();
                // Returns the instance created in the constructor, so App's handlers and injected
                // consumers share one error service.
                services.AddSingleton<ErrorWindowService>(sp => _errorService);
                services.AddSingleton<LanguageSelectWindowService>();

                services.AddSingleton<IInfoService, InfoService>();
                services.AddSingleton<ISettingsService, SettingsService>();
                services.AddSingleton<ServerConnectionService>();
                services.AddSingleton<SubscribeModsService>();

                services.AddSingleton<IFavoriteServersService, FavoriteServersService>();
                services.AddSingleton<ServerHistoryService>();

                services.AddSingleton<LuceneModIndexService>();
                services.AddSingleton<LuceneServerIndexService>();

                services.AddSingleton<FilterService>();
                services.AddSingleton<ModsGridViewModel>();

                services.AddSingleton<PingService>();

                services.AddSingleton<IUpdateServersContentService, UpdateServersContentService>();
                services.AddSingleton<ServersFetcher>();
                services.AddSingleton<SettingsService>();
                services.AddSingleton<IFolderPicker, WPFFolderPicker>();
                services.AddSingleton<DayZLaunchService>();
                
                services.AddSingleton<ServerStore>();
                services.AddSingleton<ModStore>();
                services.AddSingleton<FilterStore>();
                services.AddSingleton<SettingsStore>();
                services.AddSingleton<ServerHistoryStore>();
                services.AddSingleton<FavoriteServersStore>();
                services.AddSingleton<MainViewModel>();
                
                // Register HeaderBarViewModel as a singleton
                services.AddSingleton<HeaderBarViewModel>();
                
                // Register new ViewModels for dependency injection
                services.AddSingleton<ServerDetailsViewModel>();
                services.AddSingleton<ServersGridViewModel>();
                services.AddSingleton<FiltersViewModel>();
                
                services.AddSingleton<ServerBrowserViewModel>();
                services.AddSingleton<LanguageSelectViewModel>();
                services.AddSingleton<ModManagerViewModel>();
                services.AddSingleton<ModsGridViewModel>();
                services.AddSingleton<ModsToolbarViewModel>();
                services.AddSingleton<ProgressPanelViewModel>();
                services.AddSingleton<ModSubscriptionViewModel>();

                services.AddSingleton<SettingsViewModel>();
                
                services.AddSingleton<MainWindow>();
                // Transient, so each resolve yields a new window; a closed WPF window cannot be
                // shown again. MainWindow is a singleton because it is shown once.
                services.AddTransient<ModManagerWindow>();
                services.AddTransient<SettingsWindow>();
                
                // Register Steam Workshop service
                services.AddSingleton<ISteamWorkshopService>(sp =>
                {
                    var mediator = sp.GetRequiredService<ILogger<SteamWorkshopService>>();
                    return new SteamWorkshopService(221100);
                });
                // Resolves the same singleton as ISteamWorkshopService, so the host starts and
                // stops the instance consumers use rather than a second copy.
                services.AddHostedService<SteamWorkshopService>(sp => (SteamWorkshopService)sp.GetRequiredService<ISteamWorkshopService>());

                // Register API Servers Service
                services.AddSingleton<DraneLix.Steam.ApiServersService>(sp =>
                {
                    // One HttpClient for the lifetime of this singleton; relative request paths
                    // resolve against BaseAddress.
                    var httpClient = new HttpClient();
                    httpClient.BaseAddress = new Uri("http://203.0.113.10:3000");
                    var logger = sp.GetRequiredService<ILogger<DraneLix.Steam.ApiServersService>>();
                    return new DraneLix.Steam.ApiServersService(httpClient, logger);
                });
            })
            .Build();
    }

    /// <summary>
    /// Static so windows without constructor injection, such as LanguageSelectWindow, can resolve
    /// services.
    /// </summary>
    public static IHost HostApp { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Resolved first because every handler below writes to _logger, which stays unset until
        // this line.
        _logger = HostApp.Services.GetRequiredService<ILogger<App>>();
        _logger.LogInformation("Application starting...");

        // Global exception handlers
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        _logger.LogDebug("Global exception handlers registered");

        try
        {
            // Starts the hosted services, including the Steam workshop service, before the main
            // window and its view models are resolved.
            await HostApp.StartAsync();
            _logger.LogInformation("Host started successfully");

            var mainWindow = HostApp.Services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            mainWindow.Show();
            
            _logger.LogInformation("Main window displayed");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CRITICAL: Failed to start application");
            _errorService.Show(ex, "Application Startup");
            // Exit code 1 marks a failed start; base.OnStartup below still runs after this.
            Shutdown(1);
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// base.OnExit runs only after the host has stopped. The handlers are removed first so no error
    /// window opens while the app is closing.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        _logger.LogInformation("Application shutting down...");

        try
        {
            // Unregister exception handlers
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

            _logger.LogDebug("Unregistered global exception handlers");

            await HostApp.StopAsync();
            _logger.LogInformation("Host stopped successfully");
            
            HostApp.Dispose();
            _logger.LogInformation("Application shutdown completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during application shutdown");
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Handled is set only after the error window opens. If that fails, the app shows a message box
    /// and exits with code 1 instead of continuing.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "UNHANDLED EXCEPTION in UI Dispatcher thread");

        try
        {
            _errorService.Show(e.Exception, "UI Dispatcher Thread");
            
            // Mark as handled to prevent application crash
            e.Handled = true;
            
            _logger.LogInformation("Dispatcher exception handled, application continues");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CRITICAL: Failed to show error window for dispatcher exception");
            
            // Fall back to MessageBox if error service fails
            MessageBox.Show(
                $"Critical error occurred:\n\n{e.Exception.Message}\n\nApplication will close.",
                "Critical Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
                
            Shutdown(1);
        }
    }

    /// <summary>
    /// Exception objects that are not Exception instances are ignored entirely. When IsTerminating
    /// is true the runtime ends the process anyway; Shutdown(1) only requests a normal exit first.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            _logger.LogCritical(exception, "UNHANDLED EXCEPTION in AppDomain. IsTerminating: {IsTerminating}", e.IsTerminating);

            try
            {
                _errorService.Show(exception, "AppDomain.CurrentDomain");
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "CRITICAL: Failed to show error window for AppDomain exception");
                
                // Fall back to MessageBox if error service fails
                MessageBox.Show(
                    $"Critical error occurred:\n\n{exception.Message}\n\nApplication will close.",
                    "Critical Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // If the exception is terminating, ensure clean shutdown
            if (e.IsTerminating)
            {
                _logger.LogCritical("Application is terminating due to unhandled exception");
                Shutdown(1);
            }
        }
    }

    /// <summary>
    /// SetObserved is called on both paths, so the exception is marked observed even when the error
    /// window cannot be shown.
    /// </summary>
    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "UNOBSERVED TASK EXCEPTION (potentially from RelayCommand)");

        try
        {
            // Log inner exceptions if it's an AggregateException
            if (e.Exception is AggregateException aggregateEx)
            {
                // Each wrapped failure is logged separately with its type name, because the
                // aggregate alone hides which task errors occurred.
                foreach (var innerEx in aggregateEx.InnerExceptions)
                {
                    _logger.LogError(innerEx, "Inner exception from aggregate: {ExceptionType}", innerEx.GetType().Name);
                }
            }

            _errorService.Show(e.Exception, "TaskScheduler (Async Command)");
            
            // Mark as observed to prevent further escalation
            e.SetObserved();
            
            _logger.LogInformation("Unobserved task exception handled and marked as observed");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CRITICAL: Failed to handle unobserved task exception");
            
            // Fall back to MessageBox if error service fails
            MessageBox.Show(
                $"Critical error in async operation:\n\n{e.Exception.Message}\n\nApplication may be unstable.",
                "Critical Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
                
            // Still mark as observed to prevent app crash
            e.SetObserved();
        }
    }

    /// <summary>
    /// Passed to ErrorWindowService as a factory that returns a new window on every call.
    /// </summary>
    private ErrorWindow windowFactory()
    {
        return new ErrorWindow();
    }

    private readonly ErrorWindowService _errorService;
    /// <summary>
    /// Stays unset until OnStartup assigns it; the handlers are registered only after that.
    /// </summary>
    private ILogger<App> _logger = null!;
}
