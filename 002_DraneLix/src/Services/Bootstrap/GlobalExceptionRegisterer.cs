/*
 * Attaches the three IExceptionHandler methods to the AppDomain, the current WPF Application's
 * dispatcher and TaskScheduler, and detaches them again.
 */
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.Services.Bootstrap;

public class GlobalExceptionRegisterer : IGlobalExceptionRegisterer
{
    private readonly IExceptionHandler _exceptionHandler;
    private readonly ILogger<IGlobalExceptionRegisterer> _logger;

    public GlobalExceptionRegisterer(
        ILogger<IGlobalExceptionRegisterer> logger,
        IExceptionHandler exceptionHandler)
    {
        _logger = logger;
        _exceptionHandler = exceptionHandler;
    }

    public void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += _exceptionHandler.OnUnhandledException;
        // Application.Current must already exist when Register runs, since its event is subscribed
        // directly.
        Application.Current.DispatcherUnhandledException += _exceptionHandler.OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += _exceptionHandler.OnUnobservedTaskException;

        _logger.LogDebug("Global exception handlers registered");
    }

    public void Unregister()
    {
        _logger.LogDebug("Unregistering global exception handlers...");

        // Each removal builds a delegate from the same handler instance and method as in Register,
        // which compares equal, so the earlier subscription is removed.
        AppDomain.CurrentDomain.UnhandledException -= _exceptionHandler.OnUnhandledException;
        Application.Current.DispatcherUnhandledException -= _exceptionHandler.OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException -= _exceptionHandler.OnUnobservedTaskException;
    }
}
