/*
 * Pushes the currently launched server to the Discord widget service again. It does this only when
 * settings are loaded and their DiscordWidget option is on; with null settings or the option off
 * it does nothing.
 */
using DraneLix.Services;
using DraneLix.Services.Social;

namespace DraneLix.Steam
{
    public class DiscordLanguageRefresher
    {
        private readonly ServerStore _serverStore;
        private readonly SettingsStore _settingsStore;
        private readonly IDiscordWidgetService _discordWidgetService;
        public DiscordLanguageRefresher(
            ServerStore serverStore, 
            IDiscordWidgetService discordWidgetService,
            SettingsStore settingsStore)
        {
            _serverStore = serverStore;
            _settingsStore = settingsStore;
            _discordWidgetService = discordWidgetService;

        }
        public void RefreshLanguage()
        {
            if (_settingsStore.Settings is not null && _settingsStore.Settings.DiscordWidget)
            {
                _discordWidgetService.UpdateActivity(_serverStore.LaunchedServer);
            }
        }
    }
}
