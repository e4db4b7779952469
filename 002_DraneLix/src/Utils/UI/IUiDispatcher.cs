/*
 * Runs an Action via a WPF dispatcher, awaitable or not, defaulting to Normal priority.
 */
using System.Windows.Threading;

namespace DraneLix.utils.UI
{
    public interface IUiDispatcher
    {
        Task RunAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal);

        void Run(Action action, DispatcherPriority priority = DispatcherPriority.Normal);
    }
}
