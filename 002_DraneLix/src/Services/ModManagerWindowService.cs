/*
 * Resolves the mod manager window from the service container and shows it as a modal dialog
 * through the application dispatcher; the returned task completes when the dialog closes.
 */
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.Services
{
    public sealed class ModManagerWindowService : IWindowService
    {
        private readonly IServiceProvider SP;

        public ModManagerWindowService(IServiceProvider sp)
        {
            SP = sp;
        }

        public Task OpenAsync(CancellationToken ct = default)
        {
            var managerWindow = SP.GetRequiredService<ModManagerWindow>();
            return App.Current.Dispatcher.InvokeAsync(() =>
            {
                managerWindow.ShowDialog();
            }).Task;
        }
    }
}
