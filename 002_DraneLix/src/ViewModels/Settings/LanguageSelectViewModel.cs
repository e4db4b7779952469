/*
 * Backs a language picker: languages come from the application resource "AvailableLanguages", the
 * first selection follows the stored settings, and saving writes the chosen code through
 * ISettingsService and then into SettingsStore. The view listens to CloseRequested and
 * LanguageSaved, which fire together only after a completed save, while Cancel raises
 * CloseRequested alone. Load refreshes the store but leaves SelectedLanguage unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.stores;
using Lucene.Net.Util;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.ViewModels.Settings
{
    public partial class LanguageSelectViewModel : ObservableObject
    {
        private readonly SettingsStore _settingsStore;
        private readonly ISettingsService _settingsService;

        [ObservableProperty]
        private LanguageInfo _selectedLanguage;

        [ObservableProperty]
        private bool _isBusy;

        public event EventHandler CloseRequested;
        public event EventHandler<LanguageInfo> LanguageSaved;

        public ObservableCollection<LanguageInfo> AvailableLanguages { get; } = [];

        public LanguageSelectViewModel(SettingsStore settingsStore, ISettingsService settingsService)
        {
            _settingsStore = settingsStore;
            _settingsService = settingsService;

            if(AvailableLanguages.Count == 0)
            {
                AvailableLanguages.AddRange(LoadLanguagesFromResources());
            }

            string? currCode = _settingsStore.Settings?.Language;
            // Prefers the entry whose Code matches the stored setting, then the first entry; an
            // empty resource array makes First() throw, failing construction.
            SelectedLanguage = AvailableLanguages.FirstOrDefault(x => x.Code == currCode)
                              ?? AvailableLanguages.FirstOrDefault()
                              ?? AvailableLanguages.First();
        }

        public LanguageSelectViewModel(SettingsStore settingsStore, ISettingsService settingsService, LanguageInfo initialLanguage)
            : this(settingsStore, settingsService)
        {
            // Matching by Code selects the instance held in AvailableLanguages; with no match the
            // settings-based choice stays.
            SelectedLanguage = AvailableLanguages.FirstOrDefault(x => x.Code == initialLanguage.Code) ?? SelectedLanguage;
        }

        public async Task Load()
        {
            _settingsStore.Settings = await _settingsService.LoadAsync();
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                IsBusy = true;

                // When the store holds settings, that same object gets the new Language before the
                // save call.
                var currentSettings = _settingsStore.Settings ?? DTO.Settings.Defaults();
                currentSettings.Language = SelectedLanguage.Code;

                await _settingsService.SaveAsync(currentSettings);
                _settingsStore.Settings = currentSettings;

                // Reached only if SaveAsync returns; on an exception neither event fires, and
                // finally still clears IsBusy.
                LanguageSaved?.Invoke(this, SelectedLanguage);
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        private LanguageInfo[] LoadLanguagesFromResources()
        {
            // The as cast gives null both for a missing key and for a resource that is not a
            // LanguageInfo array.
            var languages = Application.Current.Resources["AvailableLanguages"] as LanguageInfo[];
            if (languages == null)
                throw new InvalidDataException("No languages loaded");

            return languages;
        }
    }
}
