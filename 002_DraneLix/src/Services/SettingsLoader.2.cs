/*
 * Loads saved settings at startup, falls back to defaults when storage holds none, publishes the
 * result to SettingsStore and writes it back. Until Initialize completes, SettingsStore.Settings
 * is null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using DraneLix.DTO;
using DraneLix.Services.Steamworks;

namespace DraneLix.Services
{
    public class SettingsLoader
    {
        private readonly SettingsService _settingsService;
        private readonly SettingsStore _settingsStore;
        private readonly ISteamWorkshopService _steamWorkshop;

        public SettingsLoader(SettingsService settingsService, SettingsStore settingsStore, ISteamWorkshopService steamWorkshop)
        {
            _settingsService = settingsService;
            _settingsStore = settingsStore;
            _steamWorkshop = steamWorkshop;
        }

        public async Task Initialize()
        {
            var settings = await _settingsService.LoadAsync();
            if (settings == null)
            {
                // A null result means the repository held no values at all, so this is treated as
                // a first run.
                settings = getDefaultSettings();
            }

            _settingsStore.Settings = settings;
            // Saving every time persists the defaults on a first run; on later runs it rewrites
            // the loaded values, which also stores the fallback values chosen for any keys that
            // were missing.
            await _settingsService.SaveAsync(settings);
        }

        private Settings getDefaultSettings()
        {
            // The UI culture name, for example "de-DE", becomes the initial language.
            var language = CultureInfo.CurrentUICulture.Name;
            // GameClientPath comes from the Steam install directory lookup; the other values are
            // fixed startup defaults.
            return new Settings
            {
                GameClientPath = _steamWorkshop.GetInstallDir(),
                NoSplash = true,
                NoBenchmark = true,
                NoPause = false,
                WindowMode = false,
                ScriptDebug = false,
                AdditionalParameters = string.Empty,
                AdditionalMods = new ObservableCollection<string>(),
                Nickname = "OBNOVELPlayer",
                DisableBattlEye = false,
                RunAsAdmin = false,
                DiscordWidget = true,
                Language = language
            };
        }
    }
}
