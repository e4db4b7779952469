/*
 * Wraps a DispatcherTimer bound to the application's dispatcher and re-raises its Tick as this
 * object's Tick, with this wrapper as sender. The constructor reads
 * Application.Current.Dispatcher, so it needs a running WPF Application. Dispose unhooks the
 * forwarding handler and stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.utils.UI
{
    public class UiDispatcherTimer : DraneLix.utils.UI.IUiDispatcherTimer, System.IDisposable
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        public event System.EventHandler? Tick;

        public System.TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }


        public UiDispatcherTimer(System.TimeSpan interval, System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
        {
            // Binding to the application dispatcher makes Tick run on the UI thread, whichever
            // thread constructs the timer.
            _timer = new System.Windows.Threading.DispatcherTimer(priority, System.Windows.Application.Current.Dispatcher);
            _timer.Interval = interval;
            _timer.Tick += OnTick;
        }

        public void OnTick(object? sender, System.EventArgs e) 
            => Tick?.Invoke(this, e);

        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();

        public bool IsEnabled => _timer.IsEnabled;

        /// <summary>
        /// After Dispose, Tick is no longer forwarded, even if Start is called again.
        /// </summary>
        public void Dispose()
        {
            _timer.Tick -= OnTick;
            _timer.Stop();
        }
    }
}
