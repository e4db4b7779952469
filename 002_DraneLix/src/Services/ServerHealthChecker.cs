/*
 * Checks server health every 15 seconds on a WPF dispatcher timer and caches the result. Only
 * changes of availability are sent as ServerAvailabilityChangedMessage, and IsServerAvailable
 * returns the cached value. Availability starts false, so the first successful check sends a true
 * message.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Steam;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DraneLix.Services
{
    public class ServerHealthChecker : IServerHealthChecker
    {
        private readonly IServerHealthService _healthService;
        private DispatcherTimer _dispatcherTimer;
        private bool _serverAvalable = false;
        private bool _isStarted;
        private WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;
        public ServerHealthChecker(IServerHealthService healthService)
        {
            _healthService = healthService;
        }

        public void StartServerHealthCheck()
        {
            // Repeated calls after the first return here, so only one timer is ever created.
            if (_isStarted)
            {
                return;
            }

            // The returned Task is not awaited, so this method goes on at once and the cached flag
            // changes when the check completes.
            UpdateServerHealthState(); //prevent timer start delay

            _dispatcherTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _dispatcherTimer.Tick += (sender, args) =>
            {
                // Also not awaited, so the tick handler returns before the health request
                // finishes.
                UpdateServerHealthState();
            };
            _dispatcherTimer.Start();
            _isStarted = true;
        }
        private async Task UpdateServerHealthState()
        {
            bool isOk = await _healthService.CheckServerHealth();
            if(isOk != _serverAvalable)
            {
                _serverAvalable = isOk;
                _messenger.Send(new ServerAvailabilityChangedMessage(_serverAvalable));
            }
        }

        public bool IsServerAvailable()
        {
            return _serverAvalable;
        }
    }
}
