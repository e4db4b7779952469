/*
 * Contract for a UI timer with a Tick event, an interval, start and stop, and disposal. OnTick is
 * public, so calling it raises a tick.
 */
using System.Windows.Threading;
using System;

namespace DraneLix.utils.UI
{
    public interface IUiDispatcherTimer: IDisposable
    {
        event EventHandler? Tick;
        TimeSpan Interval { get; set; }
        void OnTick(object? sender, System.EventArgs e);
        void Start();
        void Stop();
        bool IsEnabled { get; }
    }
}
