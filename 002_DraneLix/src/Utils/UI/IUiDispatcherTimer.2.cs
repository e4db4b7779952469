/*
 * Disposable timer contract with settable Interval, Tick event, Start and Stop, and a public
 * OnTick handler signature.
 */
namespace DraneLix.utils.UI
{
    public interface IUiDispatcherTimer : IDisposable
    {
        TimeSpan Interval { get; set; }

        /// <summary>True, если таймер запущен.</summary>
        bool IsEnabled { get; }

        event EventHandler Tick;

        void OnTick(object? sender, EventArgs e);

        void Start();

        void Stop();
    }
}
