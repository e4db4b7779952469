/*
 * Builds the dependency-injection host from default host settings. Logging goes only to a rotating
 * file, and services are registered through grouped extension methods. The log path and API
 * settings come from the Config given to the constructor. The returned host is built but not
 * started.
 */
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Bootstrap
{
    public class AppHostService
    {
        private readonly Config _config;
        public AppHostService(Config config)
        {
            _config = config;
        }
        public IHost SetupDi()
        {
            return Host.CreateDefaultBuilder()
                .ConfigureLogging(logging =>
                {
                    // Clearing the default providers leaves the rotating file as the only log
                    // output. The file provider gets Information as its own level, while the
                    // global minimum is Debug.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Debug);
                    logging.AddProvider(new DraneLix.Logger.RotatingFileLoggerProvider(_config.LogFilePath, LogLevel.Information, 10, 7));
                })
                .ConfigureServices((services) =>
                {
                    // The window-and-UI group receives windowFactory. The Steam and API group
                    // receives the same Config.
                    services.AddLogging()
                    .AddSystemServices()
                    .AddRepositories()
                    .AddWindowAndUiServices(windowFactory)
                    .AddMiscServices()
                    .AddManagers()
                    .AddStores()
                    .AddViewModels()
                    .AddMainWindows()
                    .AddSteamAndApiServices(_config);
                })
                .Build();
        }
        /// <summary>
        /// Passed as a delegate, so each invocation creates a new ErrorWindow.
        /// </summary>
        private ErrorWindow windowFactory() => new();
    }
}
