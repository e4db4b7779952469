/*
 * Backs the header bar with four commands: three open the mod manager, settings and
 * language-selection windows through injected window services, and one opens a web page in the
 * default browser. Each [RelayCommand] attribute makes the MVVM Toolkit generate an async command
 * property for its private method, e.g. OpenSettingsCommand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.Services;
using System.Diagnostics;

namespace DraneLix.ViewModels
{
    public partial class HeaderBarViewModel : ObservableObject
    {
        private readonly ModManagerWindowService _modManagerService;
        private readonly SettingsWindowService _settingsService;
        private readonly LanguageSelectWindowService _languageSelectWindowService;
        private readonly SettingsStore _settingsStore;


        public HeaderBarViewModel(
            ModManagerWindowService modManagerService,
            SettingsWindowService settingsService,
            LanguageSelectWindowService languageSelectWindowService,
            SettingsStore settingsStore)

        {
            _modManagerService = modManagerService;
            _settingsService = settingsService;
            _languageSelectWindowService = languageSelectWindowService;
            _settingsStore = settingsStore;
        }

        [RelayCommand]
        private async Task OpenModsManager() => await _modManagerService.OpenAsync();

        [RelayCommand]
        private async Task OpenSettings() => await _settingsService.OpenAsync();

        /// <summary>
        /// UseShellExecute lets the shell open the URL in the default browser; with no await here,
        /// the task completes as soon as Process.Start returns.
        /// </summary>
        [RelayCommand]
        private async Task OpenWeb() => Process.Start(new ProcessStartInfo { FileName = "https://launcher.example/", UseShellExecute = true });

        [RelayCommand]
        private async Task OpenLanguageSelect() => await _languageSelectWindowService.OpenAsync();
    }
}
