/*
 * Shows the language picker as a modal dialog on the UI thread and returns the chosen language.
 * InvokeAsync lets callers on any thread await it, and the task finishes once the dialog closes.
 */
using DraneLix.DTO;
using DraneLix.Windows;
using System;
using System.Windows;

namespace DraneLix.Services
{
    public class LanguageSelectWindowService
    {
        private readonly IServiceProvider _serviceProvider;
        public LanguageSelectWindowService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Task<LanguageInfo?> OpenAsync(CancellationToken ct = default)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var wnd = new LanguageSelectWindow();
                var res = wnd.ShowDialog();
                // A null dialog result also counts as accepted; only an explicit false yields
                // null.
                return res != false ? wnd.ViewModel.SelectedLanguage : null;
            }).Task;
        }
    }
}
