/*
 * Picks the UI language at startup: the saved Language setting if it is present, otherwise the
 * current UI culture name, and passes it to LocalizationManager.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace DraneLix.Services.Bootstrap;

public class LanguageSetuper : ILanguageSetuper
{
    private readonly ILogger<ILanguageSetuper> _logger;
    private readonly SettingsService _settingsService;

    public LanguageSetuper(SettingsService settingsService, ILogger<ILanguageSetuper> logger)
    {
        _logger = logger;
        _settingsService = settingsService;
    }

    public async Task SetupLocalization()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            var lang = settings?.Language;

            // Null settings, a null language or a blank one all fall back to CurrentUICulture,
            // e.g. "de-DE".
            if (string.IsNullOrWhiteSpace(lang))
            {
                lang = CultureInfo.CurrentUICulture.Name;
            }

            LocalizationManager.SetLanguage(lang);
        }
        catch (Exception ex)
        {
            // Any failure while loading settings is logged only at Debug level, and the current UI
            // culture is applied instead.
            _logger.LogDebug(ex, "Early localization failed; using default language resources");
            LocalizationManager.SetLanguage(CultureInfo.CurrentUICulture.Name);
        }
    }
}
