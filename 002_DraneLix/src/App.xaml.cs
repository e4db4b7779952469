using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DraneLix.Managers;
using DraneLix.Services.Bootstrap;
using DraneLix.Services.WindowServices;
using DraneLix.ViewModels.Crosshair;
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraneLix;

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The host is built here, before OnStartup runs, so code that reads the static HostApp can
    /// resolve services once startup begins. The API address and the log path come from Config.
    /// </summary>
    public App()
    {
        HostApp = new AppHostService(new Config()).SetupDi();
    }

    /// <summary>
    /// Static so windows without constructor injection, such as LanguageSelectWindow, can resolve
    /// services.
    /// </summary>
    public static IHost HostApp { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // The global exception handlers are registered by StartupManager.BeforeUiSpawn.
        _logger = HostApp.Services.GetRequiredService<ILogger<App>>();
        _logger.LogInformation("Application starting...");

        try
        {
            // A second instance has forwarded its command to the first and asked to shut down.
            if (!HostApp.Services.GetRequiredService<IMutexRegisterer>().Register())
                return;

            var loading = HostApp.Services.GetRequiredService<ILoadingWindowService>();
            await loading.OpenAsync();

            // Steam starts before the settings load, so a first start takes the game folder from
            // Steam. A failed start leaves no retry timer beside the Steam gate; the host below
            // starts the runtime again.
            var steam = HostApp.Services.GetRequiredService<Services.Steamworks.SteamRuntime>();
            await steam.StartAsync(default);
            if (!steam.IsReady)
                await steam.StopAsync(default);

            var startup = HostApp.Services.GetRequiredService<IStartupManager>();
            var nickname = await startup.BeforeUiSpawn();
            // No nickname (or the Steam gate refused), or the user closed the loading window.
            if (nickname == null || loading.IsExitRequested)
            {
                Shutdown(0);
                return;
            }

            // Starts the hosted services (Steam runtime, server refreshers) before the main
            // window and its view models are resolved.
            await HostApp.StartAsync();
            _logger.LogInformation("Host started successfully");

            // Built before MainViewModel, whose constructor allows the crosshair, and before the
            // Mods page, so that Workshop download progress reaches the status bar from the start.
            // The saved crosshair (overlay and hotkey) is loaded here, once.
            await HostApp.Services.GetRequiredService<CrosshairViewModel>().LoadAsync();
            HostApp.Services.GetRequiredService<IModsManager>();

            var mainWindow = HostApp.Services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            // App.xaml shuts down only explicitly until now, so closing the loading window did
            // not end the start.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            loading.Close();

            _logger.LogInformation("Main window displayed");

            await startup.AfterUiSpawn();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CRITICAL: Failed to start application");
            // Exit code 1 marks a failed start. The shutdown waits until the user closes the error
            // window (a shutdown closes every window); base.OnStartup below still runs after this.
            HostApp.Services.GetRequiredService<ErrorWindowService>().Show(ex, "Application Startup", () => Shutdown(1));
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// The dispatcher stops right after OnExit returns, so the shutdown steps (host stop, mutex
    /// release on this thread, host dispose) are pumped here until they have all run.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _logger.LogInformation("Application shutting down...");

        var frame = new DispatcherFrame();
        HostApp.Services.GetRequiredService<IShutdownManager>().RunAsync(e.ApplicationExitCode)
            .ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);

        base.OnExit(e);
    }

    private ILogger<App> _logger = null!;
}
