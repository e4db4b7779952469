/*
 * Loads the saved launcher settings at startup and publishes them to the shared settings store.
 * When nothing is stored yet, it builds a default set: the game folder comes from the Steam
 * workshop service, and the language comes from the current UI culture. The result is then written
 * back to storage.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

using DraneLix.DTO;
using DraneLix.Services.stores;
using DraneLix.Services;
using DraneLix.Services.db;
using DraneLix.ViewModels;
using DraneLix.Services.Steamworks;
using System.Collections.ObjectModel;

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

        /// <summary>
        /// The save runs whether or not settings were loaded. On first run this stores the
        /// defaults. On later runs it writes back every key, including the fallbacks LoadAsync used
        /// for keys missing from storage. The store is assigned before the save, so it is already
        /// populated if the save throws.
        /// </summary>
        public async Task Initialize()
        {
            var settings = await _settingsService.LoadAsync();
            if (settings is null)
                settings = getDefaultSettings();

            _settingsStore.Settings = settings;
            await _settingsService.SaveAsync(settings);
        }

        private DTO.Settings getDefaultSettings ()
        {
            // Culture name such as "en-US", stored as the default Language.
            var systemCulture = CultureInfo.CurrentUICulture.Name;
            var gameFolder = string.Empty;
            // Any exception from the workshop service leaves the path empty rather than failing
            // default creation. An uninitialized service also yields an empty path.
            try
            {
                if (_steamWorkshop.IsInitialized)
                    gameFolder = _steamWorkshop.GetInstallDir();
            }
            catch
            {
                gameFolder = string.Empty;
            }

            // WindowDragFromAnywhere true, ActionAfterGameStart "Do nothing" and QueryThreads 3
            // match the fallbacks LoadAsync applies when those keys are missing.
            return new DTO.Settings {
                GameClientPath = gameFolder,
                NoSplash = true,
                NoBenchmark = true,
                NoPause = false,
                WindowMode = false,
                ScriptDebug = false,
                AdditionalParameters = string.Empty,
                AdditionalMods = new ObservableCollection<string>(),
                Nickname = string.Empty,
                DisableBattlEye = false,
                RunAsAdmin = false,
                DiscordWidget = true,
                Language = systemCulture,
                MinimizeLauncherToTray = false,
                UseSteamClientInsteadWebBrowser = false,
                DisableUiHardwareAcceleration = false,
                UseOldSystemDialog = false,
                WindowDragFromAnywhere = true,
                ActionAfterGameStart = "Do nothing",
                QueryThreads = 3
            };
        }        
    }
}
