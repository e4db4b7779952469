/*
 * Re-pushes the Discord presence for the launched server, so the text built by the widget service
 * is regenerated, but only when the DiscordWidget setting is on.
 */
using DraneLix.Services.stores;

namespace DraneLix.Services.Social;

public class DiscordLanguageRefresher {
    private readonly IDiscordWidgetService _discordWidgetService;
    private readonly ServerStore _serverStore;
    private readonly SettingsStore _settingsStore;

    public DiscordLanguageRefresher(ServerStore serverStore, IDiscordWidgetService discordWidgetService,
        SettingsStore settingsStore) {
        _serverStore = serverStore;
        _settingsStore = settingsStore;
        _discordWidgetService = discordWidgetService;
    }

    public void RefreshLanguage() {
        // Settings that are not loaded yet (null) count as the widget being off; a null
        // LaunchedServer is passed through as no server.
        if (_settingsStore.Settings is not null && _settingsStore.Settings.DiscordWidget)
            _discordWidgetService.UpdateActivity(_serverStore.LaunchedServer);
    }
}
