/*
 * Forwards Discord activity updates to the widget service, gated by the DiscordWidget setting,
 * with one overload for a chosen server and one for the main window.
 */
using DraneLix.DTO;
using DraneLix.Services.Social;
using DraneLix.Services.stores;

namespace DraneLix.Managers;

public class DiscordManager(IDiscordWidgetService discordWidgetService, SettingsStore settingsStore) : IDiscordManager
{
    private readonly IDiscordWidgetService _discordWidgetService = discordWidgetService;
    private readonly SettingsStore _settingsStore = settingsStore;

    /// <summary>
    /// Обновляет активность Discord на выбранном сервере
    /// </summary>
    public void UpdateDiscordActivity(DayZServer server)
    {
        // When Settings is null, the call is skipped silently rather than throwing, just as when
        // the widget is turned off.
        if (_settingsStore.Settings is not null && _settingsStore.Settings.DiscordWidget)
            _discordWidgetService.UpdateActivity(server);
    }

    /// <summary>
    /// Обновляет активность Discord на главном окне
    /// </summary>
    public void UpdateDiscordActivity()
    {
        if (_settingsStore.Settings is not null && _settingsStore.Settings.DiscordWidget)
            _discordWidgetService.UpdateActivity();
    }
}
