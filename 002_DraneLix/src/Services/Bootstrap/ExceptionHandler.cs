/*
 * Catches the three kinds of unhandled exceptions (UI dispatcher, AppDomain, unobserved task),
 * logs each in detail and shows it through ErrorWindowService. If the window fails, a localized
 * MessageBox is shown instead. Dispatcher and task exceptions are marked handled or observed so
 * the app keeps running. A NullReferenceException whose stack mentions CompositionTargetTicker is
 * silently swallowed. Shutdown(1) is requested when the dispatcher window fails or the AppDomain
 * reports it is terminating.
 */
using DraneLix.Services.WindowServices;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.Services.Bootstrap;

public class ExceptionHandler : IExceptionHandler
{
    private readonly ErrorWindowService _errorWindowService;
    private readonly ILogger<IExceptionHandler> _logger;
    private readonly IAppShoutdown _shoutdown;

    public ExceptionHandler(
        ILogger<IExceptionHandler> logger,
        IAppShoutdown shoutdown,
        ErrorWindowService errorWindowService)
    {
        _logger = logger;
        _shoutdown = shoutdown;
        _errorWindowService = errorWindowService;
    }

    public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Exceptions matched by IsLiveChartsBug are swallowed with no logging and no window;
        // setting Handled keeps WPF from treating them as fatal.
        if (IsLiveChartsBug(e.Exception))
        {
            e.Handled = true;
            return;
        }

        // The exception object is passed to the first two entries so the logger records it with
        // its details; the rest split out type, message, source and stack as separate plain lines.
        _logger.LogError(e.Exception, "========================================");
        _logger.LogError(e.Exception, "UNHANDLED EXCEPTION in UI Dispatcher");
        _logger.LogError("Exception Type: {Type}", e.Exception.GetType().FullName);
        _logger.LogError("Message: {Message}", e.Exception.Message);
        _logger.LogError("Source: {Source}", e.Exception.Source);
        _logger.LogError("Stack Trace: {StackTrace}", e.Exception.StackTrace);
        _logger.LogError("========================================");

        try
        {
            _errorWindowService.Show(e.Exception, "UI Dispatcher Thread");
            // Handled is set only after Show returns; marking it handled lets the dispatcher keep
            // running.
            e.Handled = true;
            _logger.LogInformation("Dispatcher exception handled, application continues");
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "CRITICAL: Failed to show error window for dispatcher exception");

            // Fallback when the error window itself throws: a plain localized message box with the
            // original message, then exit code 1.
            MessageBox.Show(LocalizationManager.GetString("MessageBox_CriticalError_WillClose_Body", e.Exception.Message),
                LocalizationManager.GetString("MessageBox_CriticalError_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            _shoutdown.Shutdown(1);
        }
    }

    public void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed object; only Exception instances get the detailed log and the
        // error window, and anything else is logged by type name, or "null".
        if (e.ExceptionObject is Exception ex)
        {
            _logger.LogCritical("========================================");
            _logger.LogCritical(ex, "UNHANDLED EXCEPTION in AppDomain");
            _logger.LogCritical("Is Terminating: {IsTerminating}", e.IsTerminating);
            _logger.LogCritical("Exception Type: {Type}", ex.GetType().FullName);
            _logger.LogCritical("Message: {Message}", ex.Message);
            _logger.LogCritical("Stack Trace: {StackTrace}", ex.StackTrace);

            // Only one level of inner exception is written out.
            if (ex.InnerException != null)
            {
                _logger.LogCritical("Inner Exception:  {InnerType}", ex.InnerException.GetType().FullName);
                _logger.LogCritical("Inner Message: {InnerMessage}", ex.InnerException.Message);
            }

            _logger.LogCritical("========================================");

            try
            {
                _errorWindowService.Show(ex, "AppDomain. CurrentDomain");
            }
            catch (Exception exception)
            {
                _logger.LogCritical(exception, "CRITICAL: Failed to show error window for AppDomain exception");

                MessageBox.Show(LocalizationManager.GetString("MessageBox_CriticalError_WillClose_Body", ex.Message),
                    LocalizationManager.GetString("MessageBox_CriticalError_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // This event has no Handled flag, so shutdown is requested only when the runtime
            // reports it is terminating, after the window or message box has been shown.
            if (e.IsTerminating)
            {
                _logger.LogCritical("Application is terminating due to unhandled exception");
                _shoutdown.Shutdown(1);
            }
        }
        else
        {
            _logger.LogCritical("UNHANDLED NON-EXCEPTION OBJECT: {Type}", e.ExceptionObject?.GetType().FullName ?? "null");
        }
    }

    public void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Skipped silently when any inner exception matches IsLiveChartsBug; the == true
        // comparison turns a null Exception into false.
        if (e.Exception?.InnerExceptions
                     .Any(ex => IsLiveChartsBug(ex)) == true)
        {
            e.SetObserved();
            return;
        }

        _logger.LogError("========================================");
        _logger.LogError(e.Exception, "UNOBSERVED TASK EXCEPTION");
        _logger.LogError("Is Observed: {IsObserved}", e.Observed);

        try
        {
            if (e.Exception != null)
            {
                _logger.LogError("Aggregate Exception contains {Count} inner exceptions", e.Exception.InnerExceptions.Count);

                // index++ numbers the entries from 1 in InnerExceptions order.
                var index = 1;
                foreach (var innerEx in e.Exception.InnerExceptions)
                {
                    _logger.LogError(innerEx, "Inner Exception #{Index}:  {Type} - {Message}",
                        index++, innerEx.GetType().Name, innerEx.Message);
                }
            }

            _logger.LogError("========================================");

            _errorWindowService.Show(e.Exception, "TaskScheduler (Async Command)");

            // SetObserved is also called in the catch below, so the exception counts as observed
            // on both paths.
            e.SetObserved();
            _logger.LogInformation("Unobserved task exception handled and marked as observed");
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "CRITICAL: Failed to handle unobserved task exception");

            MessageBox.Show(LocalizationManager.GetString("MessageBox_CriticalError_Async_Body", e.Exception.Message),
                LocalizationManager.GetString("MessageBox_CriticalError_Title"), MessageBoxButton.OK, MessageBoxImage.Error);

            e.SetObserved();
        }
    }

    /// <summary>
    /// True only for a NullReferenceException whose stack trace contains CompositionTargetTicker; a
    /// null stack trace gives false.
    /// </summary>
    private static bool IsLiveChartsBug(Exception ex)
    {
        return ex is NullReferenceException &&
               ex.StackTrace?.Contains("CompositionTargetTicker") == true;
    }
}
