/*
 * Opens a dialog asking the user to subscribe to missing Workshop mods and reports whether it
 * closed with a true result. EnsureModsInstalled subtracts the installed ids from the required
 * ones and opens the dialog only when something remains. The Async variants run the same work on
 * the WPF application dispatcher, so callers on other threads can await it. PlayClicked from the
 * view model is passed on as DownloadsCompleted. Empty input or any exception gives false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using DraneLix.ViewModels.SubsribeMods;
using DraneLix.Windows;

namespace DraneLix.Services
{
    public class SubscribeModsService(IServiceProvider serviceProvider)
    {
        private readonly IServiceProvider _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        public event EventHandler? DownloadsCompleted;

        public bool ShowSubscribeDialog(IEnumerable<ulong>? missingModIds, System.Windows.Window? owner = null)
        {
            // Materialised once; null or empty input returns false without opening the window.
            var list = missingModIds?.ToList();
            if (list == null || list.Count == 0)
                return false;

            try
            {
                var wizard = _serviceProvider.GetRequiredService<ModSubscriptionViewModel>();
                // The view model is a singleton: the handler is attached for this dialog only and
                // removed when it closes, so one Play joins once.
                wizard.PlayClicked += ViewModelOnPlayClicked;
                var dialog = new ModSubscriptionWindow(wizard, list);
                dialog.Closed += (_, _) => wizard.PlayClicked -= ViewModelOnPlayClicked;
                if (owner != null)
                    dialog.Owner = owner;

                // ShowDialog blocks until the window closes and returns bool?, so false and null
                // both give false.
                return dialog.ShowDialog() == true;
            }
            catch (Exception)
            {
                // A failure resolving the view model or showing the window is reported exactly
                // like a cancelled dialog.
                return false;
            }
        }

        private void ViewModelOnPlayClicked(object? sender, EventArgs e)
        {
            DownloadsCompleted!.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> ShowSubscribeDialogAsync(IEnumerable<ulong>? missingModIds, System.Windows.Window? owner = null)
        {
            // Queues the call on the UI thread; the Task completes with the dialog's result once
            // it closes.
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ShowSubscribeDialog(missingModIds, owner)).Task;
        }

        public bool EnsureModsInstalled(IEnumerable<ulong>? requiredModIds, IEnumerable<ulong>? installedModIds, System.Windows.Window? owner = null)
        {
            var required = requiredModIds?.ToHashSet() ?? new HashSet<ulong>();
            var installed = installedModIds?.ToHashSet() ?? new HashSet<ulong>();

            // Example: required {1, 2, 3} and installed {2} give missing [1, 3]; null required
            // means nothing is missing, so the result is true.
            var missing = required.Except(installed).ToList();
            if (missing.Count == 0)
                return true;

            return ShowSubscribeDialog(missing, owner);
        }

        public Task<bool> EnsureModsInstalledAsync(IEnumerable<ulong>? requiredModIds, IEnumerable<ulong>? installedModIds, System.Windows.Window? owner = null)
        {
            // Same dispatcher marshalling as ShowSubscribeDialogAsync, so the missing-id check and
            // the dialog both run on the UI thread.
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(() => EnsureModsInstalled(requiredModIds, installedModIds, owner)).Task;
        }
    }
}
