/*
 * Opens the settings window modally on the UI dispatcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Services
{
    public class SettingsWindowService : IWindowService
    {
        private readonly IServiceProvider SP;

        public SettingsWindowService(IServiceProvider sp)
        {
            SP = sp;
        }

        public Task OpenAsync(CancellationToken ct = default)
        {
            var settingsWindow = SP.GetRequiredService<SettingsWindow>();
            // ShowDialog blocks inside the dispatched callback, so the returned task completes
            // only after the window closes.
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                settingsWindow.ShowDialog();
            }).Task;
        }
    }
}
