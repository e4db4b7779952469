/*
 * Opens the language selection window as a modal dialog on the UI dispatcher. It returns the
 * selected language, or null when the dialog is cancelled.
 */
using DraneLix.DTO;
using DraneLix.ViewModels.LanguageChoose;
using DraneLix.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;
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
                var window = new LanguageSelectWindow();
                var result = window.ShowDialog();

                // ShowDialog returns bool?. Both true and null count as confirmation; only false
                // gives null.
                if (result != false)
                {
                    return window.ViewModel.SelectedLanguage;
                }

                return null;
            }).Task;
        }
    }
}
