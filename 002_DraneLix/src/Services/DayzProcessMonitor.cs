/*
 * Polls every second on a WPF dispatcher timer for any of three DayZ process names and caches
 * whether one is running. Only transitions are broadcast, as DayzProcessStateChangedMessage on the
 * default weak-reference messenger, so subscribers get one message per start or exit. Between
 * ticks DayzRunning returns the cached flag. Ticks run on the dispatcher of the thread that calls
 * StartDayZRunningMonitor.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using System;
using System.Diagnostics;
using System.Windows.Threading;

namespace DraneLix.Services
{
    public class DayzProcessMonitor : IDayzProcessMonitor
    {
        private DispatcherTimer _dayZRunningTimer;
        private bool _isStarted = false;
        private bool _isDayZRunning = false;

        public void StartDayZRunningMonitor()
        {
            // _isStarted is set only after the timer has started, so an exception inside the try
            // leaves it false and a later call retries.
            if (_isStarted)
                return;
            try
            {
                UpdateDayZRunningState(); //prevent timer start delay

                _dayZRunningTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _dayZRunningTimer.Tick += (_, _) =>
                {
                    UpdateDayZRunningState();
                };
                _dayZRunningTimer.Start();
                _isStarted = true;
            }
            catch
            {
            }
        }

        public bool DayzRunning()
        {
            return _isDayZRunning;
        }
        
        private void UpdateDayZRunningState()
        {
            bool isRunning = IsDayZProcessRunning();
            // The flag starts false, so the first check sends a message only if DayZ is already
            // running.
            if (_isDayZRunning != isRunning)
            {
                _isDayZRunning = isRunning;
                _messenger.Send(new DayzProcessStateChangedMessage(_isDayZRunning));
            }
        }

        private static bool IsDayZProcessRunning()
        {
            // The || short-circuits, so later names are queried only when the earlier ones are
            // absent.
            return IsAnyProcessRunning("DayZ_x64") ||
                   IsAnyProcessRunning("DayZ_BE") ||
                   IsAnyProcessRunning("DayZDiag_x64");
        }

        private static bool IsAnyProcessRunning(string processName)
        {
            try
            {
                var procs = Process.GetProcessesByName(processName);
                try
                {
                    return procs.Length > 0;
                }
                finally
                {
                    // Each Process returned by GetProcessesByName holds a handle, so all of them
                    // are disposed even though only the count is needed.
                    foreach (var p in procs)
                    {
                        try 
                        { 
                            p.Dispose(); 
                        } 
                        catch 
                        { 
                        }
                    }
                }
            }
            catch
            {
                // Any failure while enumerating counts as not running, which can flip the cached
                // flag to false and send a state change.
                return false;
            }
        }
        private WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;
    }
    public interface IDayzProcessMonitor
    {
        void StartDayZRunningMonitor();
        bool DayzRunning();
    }
}
