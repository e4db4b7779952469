/*
 * Checks server health once at start and then every 15 seconds on a DispatcherTimer. It keeps the
 * last result and sends a ServerAvailabilityChangedMessage only when that result changes. Start
 * runs at most once per instance, and Dispose stops the timer.
 */
using DraneLix.Messages;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;

namespace DraneLix.Services.API;

public class ServerHealthChecker : IServerHealthChecker, IDisposable
{
    private readonly IServerHealthService _healthService;
    private readonly IMessenger _messenger;

    private DispatcherTimer? _dispatcherTimer;

    private bool _isStarted;
    /// <summary>
    /// Starts false, so a first check reporting the server down sends nothing, while a first check
    /// reporting it up sends true.
    /// </summary>
    private bool _serverAvailable;

    public ServerHealthChecker(
        IServerHealthService healthService,
        IMessenger messenger)
    {
        _healthService = healthService;
        _messenger = messenger;
    }

    /// <summary>
    /// Запускает проверку статуса сервера
    /// </summary>
    public void StartServerHealthCheck()
    {
        if (_isStarted) return;

        _isStarted = true;

        _ = UpdateServerHealthState();

        // Ticks run on the dispatcher of the thread that calls this method, at Background
        // priority.
        _dispatcherTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(15)
        };

        // Each tick starts a check without awaiting it, so a check taking longer than 15 seconds
        // can overlap the next one.
        _dispatcherTimer.Tick += (_, _) => { _ = UpdateServerHealthState(); };

        _dispatcherTimer.Start();
    }

    /// <summary>
    /// Возвращает последнее известное состояние доступности сервера
    /// </summary>
    public bool IsServerAvailable() => _serverAvailable;

    /// <summary>
    /// Проверяет статус сервера и при его изменении уведомляет подписчиков
    /// </summary>
    private async Task UpdateServerHealthState()
    {
        var newState = await _healthService.CheckServerHealth();

        if (newState != _serverAvailable)
        {
            _serverAvailable = newState;
            _messenger.Send(new ServerAvailabilityChangedMessage(_serverAvailable)); // уведомляем всех подписчиков
        }
    }

    public void Dispose()
    {
        _dispatcherTimer?.Stop();
        _dispatcherTimer = null;
    }
}
