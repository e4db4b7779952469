using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.Services.UI
{
    public class UiDispatcher : DraneLix.utils.UI.IUiDispatcher
    {
        /// <summary>
        /// Runs the action inline when there is no Application or the caller is already on the UI
        /// thread, and the returned Task is then already complete. Otherwise the action is queued
        /// at the given priority, and the Task completes once it has run.
        /// </summary>
        public Task RunAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                action();
                return Task.CompletedTask;
            }
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action, priority).Task;
        }

        /// <summary>
        /// Like RunAsync, but waits for the action to run on the UI thread.
        /// </summary>
        public void Run(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.Invoke(action, priority);
        }
    }
}
