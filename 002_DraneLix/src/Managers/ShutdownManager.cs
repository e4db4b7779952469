/*
 * Shuts the application down in a fixed sequence: it broadcasts a shutdown message, unregisters
 * the global exception handlers, stops the host, unregisters the mutex and disposes the host. Each
 * step has its own try/catch, so a failure is only logged and the later steps still run. The exit
 * code is only written to the log, and the cancellation token is used only when stopping the host.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Services.Bootstrap;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers;

/// <summary>
///     Реализация менеджера завершения работы приложения.
///     Выполняет корректное отключение всех компонентов приложения.
/// </summary>
public sealed class ShutdownManager : IShutdownManager
{
    private readonly IGlobalExceptionRegisterer _exceptionRegisterer;
    private readonly IHost _host;
    private readonly ILogger<ShutdownManager> _logger;
    private readonly IMutexRegisterer _mutexRegisterer;

    /// <summary>
    ///     Инициализирует новый экземпляр ShutdownManager.
    /// </summary>
    public ShutdownManager(
        ILogger<ShutdownManager> logger,
        IHost host,
        IGlobalExceptionRegisterer exceptionRegisterer,
        IMutexRegisterer mutexRegisterer)
    {
        _logger = logger;
        _host = host;
        _exceptionRegisterer = exceptionRegisterer;
        _mutexRegisterer = mutexRegisterer;
    }

    /// <inheritdoc />
    public async Task RunAsync(int exitCode, CancellationToken ct = default)
    {
        _logger.LogInformation("========================================");
        _logger.LogInformation("Application Shutting Down");
        _logger.LogInformation("Exit Code: {ExitCode}", exitCode);
        _logger.LogInformation("========================================");

        // 1) Send shutdown message for all services
        try
        {
            // WeakReferenceMessenger delivers the message to registered recipients synchronously
            // inside Send, so they react while the host is still running.
            WeakReferenceMessenger.Default.Send(new AppShoutdownMessage());
            _logger.LogDebug("AppShoutdownMessage sent");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to send AppShoutdownMessage");
        }

        // 2) Unregister exception handlers
        try
        {
            // Handlers are removed before the host stops, so exceptions raised during the stop are
            // no longer routed to the global handlers.
            _exceptionRegisterer.Unregister();
            _logger.LogDebug("Exception handlers unregistered");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unregister exception handlers");
        }

        // 3) Stop host gracefully
        try
        {
            _logger.LogInformation("Stopping application host...");
            // If the token is cancelled, the OperationCanceledException catch below also covers
            // TaskCanceledException, and shutdown continues with the mutex and dispose steps.
            await _host.StopAsync(ct);
            _logger.LogInformation("Host stopped successfully");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Host stop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop host");
        }

        // 4) Unregister mutex
        try
        {
            // Runs even when stopping the host failed or was cancelled.
            _mutexRegisterer.Unregister();
            _logger.LogDebug("Mutex unregistered");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unregister mutex");
        }

        // 5) Dispose host (after stopping)
        try
        {
            // Disposal comes after StopAsync and runs regardless of whether the stop succeeded.
            _host.Dispose();
            _logger.LogInformation("Host disposed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to dispose host");
        }

        _logger.LogInformation("========================================");
        _logger.LogInformation("Application Shutdown Completed");
        _logger.LogInformation("========================================");
        _logger.LogInformation("Goodbye!");
    }
}
