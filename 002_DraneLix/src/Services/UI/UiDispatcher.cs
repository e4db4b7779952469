using System;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.Services.UI
{
    public class UiDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs the action inline when there is no Application or the caller is already on the UI
        /// thread, and the returned Task is then already complete. Otherwise the action is queued
        /// at Background priority, and the Task completes once it has run.
        /// </summary>
        public Task RunAsync(Action action)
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
            return dispatcher.InvokeAsync(action,
                System.Windows.Threading.DispatcherPriority.Background).Task;
        }
    }
}
