/*
 * Opens settings on the UI thread. If the main window hosts a MainViewModel, it switches that view
 * to the Settings section and brings the window forward. Otherwise it resolves a SettingsWindow
 * from the service provider and shows it as a modal dialog owned by the main window.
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
            // The returned task completes when the dispatcher delegate finishes, which in the
            // dialog branch is only after the dialog closes.
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (Application.Current.MainWindow is Windows.MainWindow main && main.DataContext is ViewModels.MainViewModel vm)
                {
                    vm.IsStartupSettingsOpen = false;
                    vm.SelectedSection = ViewModels.MainSection.Settings;
                    main.Activate();
                    main.Focus();
                    return;
                }

                // GetRequiredService throws if SettingsWindow is not registered with the
                // container.
                var win = SP.GetRequiredService<SettingsWindow>();
                win.Owner = Application.Current.MainWindow;
                win.ShowDialog();
            }).Task;
        }
    }
}
