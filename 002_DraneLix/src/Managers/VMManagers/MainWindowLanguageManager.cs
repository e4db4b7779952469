/*
 * Applies a chosen UI language and remembers it: the code is switched in LocalizationManager,
 * written into the in-memory settings held by SettingsStore, then saved through SettingsService.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.stores;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers.VMManagers;

public sealed class MainWindowLanguageManager : IMainWindowLanguageManager
{
    private readonly ILogger<MainWindowLanguageManager> _logger;
    private readonly SettingsService _settingsService;
    private readonly SettingsStore _settingsStore;

    public MainWindowLanguageManager(
        SettingsStore settingsStore,
        SettingsService settingsService,
        ILogger<MainWindowLanguageManager> logger)
    {
        _settingsStore = settingsStore;
        _settingsService = settingsService;
        _logger = logger;
    }

    public string GetStoredLanguageCode()
    {
        // Falls back to en-US when no settings are loaded or their language is null.
        return _settingsStore.Settings?.Language ?? "en-US";
    }

    public async Task ApplyLanguageAsync(LanguageInfo language)
    {
        // A null selection is ignored, with nothing switched or saved.
        if (language == null)
        {
            return;
        }

        try
        {
            LocalizationManager.SetLanguage(language.Code);

            // When no settings are loaded yet, defaults are created and become the stored
            // settings.
            var settings = _settingsStore.Settings ?? Settings.Defaults();
            settings.Language = language.Code;

            // The store is updated before saving, so a failed save still leaves the new language
            // active and in memory; the exception is only logged.
            _settingsStore.Settings = settings;
            await _settingsService.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply selected language '{LanguageCode}'", language.Code);
        }
    }
}
