/*
 * Shows the mod subscription dialog for workshop mod IDs that are not installed and reports
 * whether the user confirmed it. EnsureModsInstalled computes the missing IDs and opens the dialog
 * only when some remain. The Async variants run the same work on the UI dispatcher. A Play click
 * in the dialog's view model is passed on as DownloadsCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraneLix.ViewModels.SubsribeMods;
using DraneLix.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Services
{
    public class SubscribeModsService
    {
        private readonly IServiceProvider _serviceProvider;

        public SubscribeModsService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public event EventHandler DownloadsCompleted;

        public bool ShowSubscribeDialog(IEnumerable<ulong> missingModIds, Window owner = null)
        {
            var missing = missingModIds?.ToList();
            // With nothing to subscribe to, the method returns false without showing a window.
            if (missing == null || missing.Count == 0)
            {
                return false;
            }

            try
            {
                var viewModel = _serviceProvider.GetRequiredService<ModSubscriptionViewModel>();
                // Each dialog's view model gets this handler, so its Play click raises
                // DownloadsCompleted on this service.
                viewModel.PlayClicked += ViewModelOnPlayClicked;

                var window = new ModSubscriptionWindow(viewModel, missing);
                if (owner != null)
                {
                    window.Owner = owner;
                }

                // ShowDialog returns null or false when the window closes without confirming, and
                // both map to false.
                return window.ShowDialog() == true;
            }
            catch (Exception)
            {
                // Any failure while resolving or showing the dialog is reported as false rather
                // than thrown.
                return false;
            }
        }

        private void ViewModelOnPlayClicked(object sender, EventArgs e)
        {
            DownloadsCompleted?.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> ShowSubscribeDialogAsync(IEnumerable<ulong> missingModIds, Window owner = null)
        {
            return Application.Current.Dispatcher.InvokeAsync(() => ShowSubscribeDialog(missingModIds, owner)).Task;
        }

        public bool EnsureModsInstalled(IEnumerable<ulong> requiredModIds, IEnumerable<ulong> installedModIds, Window owner = null)
        {
            var required = requiredModIds?.ToHashSet() ?? new HashSet<ulong>();
            var installed = installedModIds?.ToHashSet() ?? new HashSet<ulong>();

            // Set difference: required {1, 2, 3} with installed {2} leaves {1, 3}. A null required
            // list gives an empty set and so returns true.
            var missing = required.Except(installed).ToList();
            if (missing.Count == 0)
            {
                return true;
            }

            return ShowSubscribeDialog(missing, owner);
        }

        public Task<bool> EnsureModsInstalledAsync(IEnumerable<ulong> requiredModIds, IEnumerable<ulong> installedModIds, Window owner = null)
        {
            // The task completes once any dialog closes and carries the same result as the
            // synchronous call.
            return Application.Current.Dispatcher.InvokeAsync(() => EnsureModsInstalled(requiredModIds, installedModIds, owner)).Task;
        }
    }
}
