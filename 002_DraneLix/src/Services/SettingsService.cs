/*
 * Maps Settings to and from the flat string-to-string dictionary held by the settings repository.
 * LoadAsync reads every stored pair and returns null when none exist, which is how SettingsLoader
 * knows to build defaults. Otherwise it fills each property from its key, falling back per key
 * when a value is missing or unparsable. SaveAsync turns every property into a string and hands
 * the whole dictionary to the repository in one batch call. The two static parsers keep the
 * per-key fallbacks in one place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using DraneLix.DTO;
using DraneLix.Services.db;

namespace DraneLix.Services
{
    /// <summary>
    /// Stores each Settings property as a string under its property name. AdditionalMods and
    /// DisabledLocalMods are kept as JSON arrays.
    /// </summary>
    public sealed class SettingsService : ISettingsService
    {
        /// <summary>
        /// Compact JSON, used both to write and to read the two mod lists.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = false
        };
        private readonly DraneLix.Services.db.SettingsRepository _repo;

        public SettingsService(SettingsRepository repo)
        {
            _repo = repo;
        }

        public async Task<Settings?> LoadAsync(CancellationToken ct = default)
        {
            // Cancellation is checked only here, before the repository is called.
            ct.ThrowIfCancellationRequested();

            var dict = await _repo.GetAllAsync();
            // Only a completely empty store returns null. A store that is merely missing some keys
            // still produces a Settings object built from fallbacks.
            if (dict.Count == 0)
                return null;

            // Fallbacks for missing keys are: false for most bools, true for
            // WindowDragFromAnywhere, "en-US" for Language, "Do nothing" for ActionAfterGameStart,
            // 3 for QueryThreads and "DefaultVideo" for BackgroundMode. GetValueOrDefault returns
            // a stored value even if it is empty, so an empty stored string stays empty.
            var settings = new Settings
            {
                GameClientPath = dict.GetValueOrDefault(nameof(Settings.GameClientPath), string.Empty),
                NoSplash = ParseBool(dict, nameof(Settings.NoSplash)),
                NoBenchmark = ParseBool(dict, nameof(Settings.NoBenchmark)),
                NoPause = ParseBool(dict, nameof(Settings.NoPause)),
                WindowMode = ParseBool(dict, nameof(Settings.WindowMode)),
                ScriptDebug = ParseBool(dict, nameof(Settings.ScriptDebug)),
                AdditionalParameters = dict.GetValueOrDefault(nameof(Settings.AdditionalParameters), string.Empty),
                Nickname = dict.GetValueOrDefault(nameof(Settings.Nickname), string.Empty),
                DisableBattlEye = ParseBool(dict, nameof(Settings.DisableBattlEye)),
                RunAsAdmin = ParseBool(dict, nameof(Settings.RunAsAdmin)),
                DiscordWidget = ParseBool(dict, nameof(Settings.DiscordWidget)),
                Language = dict.GetValueOrDefault(nameof(Settings.Language), "en-US"),
                MinimizeLauncherToTray = ParseBool(dict, nameof(Settings.MinimizeLauncherToTray)),
                UseSteamClientInsteadWebBrowser = ParseBool(dict, nameof(Settings.UseSteamClientInsteadWebBrowser)),
                DisableUiHardwareAcceleration = ParseBool(dict, nameof(Settings.DisableUiHardwareAcceleration)),
                UseOldSystemDialog = ParseBool(dict, nameof(Settings.UseOldSystemDialog)),
                WindowDragFromAnywhere = ParseBool(dict, nameof(Settings.WindowDragFromAnywhere), defaultValue: true),
                ActionAfterGameStart = dict.GetValueOrDefault(nameof(Settings.ActionAfterGameStart), "Do nothing"),
                QueryThreads = ParseInt(dict, nameof(Settings.QueryThreads), 3),
                BackgroundMode = dict.GetValueOrDefault(nameof(Settings.BackgroundMode), "DefaultVideo"),
                CustomBackgroundPath = dict.GetValueOrDefault(nameof(Settings.CustomBackgroundPath), string.Empty),
            };

            // A missing or blank key leaves AdditionalMods as Settings initializes it. Malformed
            // JSON yields an empty collection instead of an exception, and the JSON literal null
            // also ends up as an empty list.
            if (dict.TryGetValue(nameof(Settings.AdditionalMods), out var modsJson) && !string.IsNullOrWhiteSpace(modsJson))
            {
                try
                {
                    var arr = JsonSerializer.Deserialize<List<string>>(modsJson, JsonOpts) ?? new List<string>();
                    settings.AdditionalMods = new ObservableCollection<string>(arr);
                }
                catch
                {
                    settings.AdditionalMods = new ObservableCollection<string>();
                }
            }

            // Same handling as AdditionalMods, but DisabledLocalMods is kept as a plain List
            // rather than an ObservableCollection.
            if (dict.TryGetValue(nameof(Settings.DisabledLocalMods), out var disabledJson) && !string.IsNullOrWhiteSpace(disabledJson))
            {
                try
                {
                    settings.DisabledLocalMods = JsonSerializer.Deserialize<List<string>>(disabledJson, JsonOpts) ?? new List<string>();
                }
                catch
                {
                    settings.DisabledLocalMods = new List<string>();
                }
            }

            return settings;
        }

        /// <summary>
        /// Every key is written on each save, overwriting all stored values. Keys are property
        /// names taken via nameof, so renaming a property makes its old stored value unreachable,
        /// and the next load uses the fallback.
        /// </summary>
        public async Task SaveAsync(Settings settings, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // Copies the observable collection to a list before serializing. A null collection is
            // stored as "[]", and ["a","b"] is stored as the JSON text ["a","b"].
            var modsJson = JsonSerializer.Serialize(settings.AdditionalMods?.ToList() ?? new List<string>(), JsonOpts);

            // Bools are stored as "True" or "False", which ParseBool reads back through
            // bool.TryParse. Ints round-trip through int.ToString and int.TryParse.
            var toSave = new Dictionary<string, string>
            {
                [nameof(Settings.GameClientPath)] = settings.GameClientPath,
                [nameof(Settings.NoSplash)] = settings.NoSplash.ToString(),
                [nameof(Settings.NoBenchmark)] = settings.NoBenchmark.ToString(),
                [nameof(Settings.NoPause)] = settings.NoPause.ToString(),
                [nameof(Settings.WindowMode)] = settings.WindowMode.ToString(),
                [nameof(Settings.ScriptDebug)] = settings.ScriptDebug.ToString(),
                [nameof(Settings.AdditionalParameters)] = settings.AdditionalParameters,
                [nameof(Settings.AdditionalMods)] = modsJson,
                [nameof(Settings.DisabledLocalMods)] = JsonSerializer.Serialize(settings.DisabledLocalMods ?? new List<string>(), JsonOpts),
                [nameof(Settings.Nickname)] = settings.Nickname,
                [nameof(Settings.DisableBattlEye)] = settings.DisableBattlEye.ToString(),
                [nameof(Settings.RunAsAdmin)] = settings.RunAsAdmin.ToString(),
                [nameof(Settings.DiscordWidget)] = settings.DiscordWidget.ToString(),
                [nameof(Settings.Language)] = settings.Language,
                [nameof(Settings.MinimizeLauncherToTray)] = settings.MinimizeLauncherToTray.ToString(),
                [nameof(Settings.UseSteamClientInsteadWebBrowser)] = settings.UseSteamClientInsteadWebBrowser.ToString(),
                [nameof(Settings.DisableUiHardwareAcceleration)] = settings.DisableUiHardwareAcceleration.ToString(),
                [nameof(Settings.UseOldSystemDialog)] = settings.UseOldSystemDialog.ToString(),
                [nameof(Settings.WindowDragFromAnywhere)] = settings.WindowDragFromAnywhere.ToString(),
                [nameof(Settings.ActionAfterGameStart)] = settings.ActionAfterGameStart,
                [nameof(Settings.QueryThreads)] = settings.QueryThreads.ToString(),
                [nameof(Settings.BackgroundMode)] = settings.BackgroundMode,
                [nameof(Settings.CustomBackgroundPath)] = settings.CustomBackgroundPath,
            };

            await _repo.SetBatchAsync(toSave);
        }

        #region Parsers

        /// <summary>
        /// A missing key or an unparsable value both return defaultValue, so a stored "yes" reads
        /// as false. bool.TryParse ignores case, so "true" and "TRUE" both read as true.
        /// </summary>
        private static bool ParseBool(IReadOnlyDictionary<string, string> dict, string key, bool defaultValue = false)
        {
            if (!dict.TryGetValue(key, out var raw)) return defaultValue;
            return bool.TryParse(raw, out var v) ? v : defaultValue;
        }

        /// <summary>
        /// A missing key or a non-number returns the default, so "abc" gives 3 for QueryThreads.
        /// There is no range check, so a stored "0" or "-5" comes through unchanged.
        /// </summary>
        private static int ParseInt(IReadOnlyDictionary<string, string> dict, string key, int defaultValue)
        {
            return dict.TryGetValue(key, out var raw) && int.TryParse(raw, out var v) ? v : defaultValue;
        }

        #endregion
    }
}
