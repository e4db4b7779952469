/*
 * Maps Settings to and from flat string key-value pairs kept by SettingsRepository. Booleans are
 * stored with bool.ToString and read back with bool.TryParse, strings as they are, and the mod
 * list as one JSON array. LoadAsync returns null when the repository is empty, which
 * SettingsLoader uses to detect a first run. SaveAsync writes all thirteen keys in one batch call.
 */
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
    public sealed class SettingsService : ISettingsService
    {
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = false };

        private readonly SettingsRepository _repo;

        public SettingsService(SettingsRepository repo)
        {
            _repo = repo;
        }

        public async Task<Settings> LoadAsync(CancellationToken ct = default)
        {
            // Cancellation is checked only here; the repository call is not given the token.
            ct.ThrowIfCancellationRequested();

            IReadOnlyDictionary<string, string> values = await _repo.GetAllAsync();
            // Empty storage yields null rather than a default object, so the caller decides what
            // the defaults are.
            if (values.Count == 0)
            {
                return null;
            }

            // Missing string keys fall back to empty text, except Language, which falls back to
            // "en-US"; missing booleans become false through ParseBool.
            var settings = new Settings
            {
                GameClientPath = values.GetValueOrDefault("GameClientPath", string.Empty),
                NoSplash = ParseBool(values, "NoSplash"),
                NoBenchmark = ParseBool(values, "NoBenchmark"),
                NoPause = ParseBool(values, "NoPause"),
                WindowMode = ParseBool(values, "WindowMode"),
                ScriptDebug = ParseBool(values, "ScriptDebug"),
                AdditionalParameters = values.GetValueOrDefault("AdditionalParameters", string.Empty),
                Nickname = values.GetValueOrDefault("Nickname", string.Empty),
                DisableBattlEye = ParseBool(values, "DisableBattlEye"),
                RunAsAdmin = ParseBool(values, "RunAsAdmin"),
                DiscordWidget = ParseBool(values, "DiscordWidget"),
                Language = values.GetValueOrDefault("Language", "en-US")
            };

            // When the key is absent or blank, AdditionalMods keeps the value Settings gives it on
            // construction.
            if (values.TryGetValue("AdditionalMods", out var modsJson) && !string.IsNullOrWhiteSpace(modsJson))
            {
                try
                {
                    // A stored JSON null becomes an empty list; a stored ["a","b"] gives a
                    // two-item collection.
                    var mods = JsonSerializer.Deserialize<List<string>>(modsJson, JsonOpts) ?? new List<string>();
                    settings.AdditionalMods = new ObservableCollection<string>(mods);
                }
                catch
                {
                    // Malformed JSON yields an empty mod list instead of failing the whole load.
                    settings.AdditionalMods = new ObservableCollection<string>();
                }
            }

            return settings;
        }

        public async Task SaveAsync(Settings settings, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // A null mod list is saved as "[]", so the next load yields an empty collection.
            var mods = settings.AdditionalMods?.ToList() ?? new List<string>();
            var modsJson = JsonSerializer.Serialize(mods, JsonOpts);

            // bool.ToString writes "True" or "False", which ParseBool reads back. The key names
            // must match the ones LoadAsync looks up.
            var values = new Dictionary<string, string>
            {
                ["GameClientPath"] = settings.GameClientPath,
                ["NoSplash"] = settings.NoSplash.ToString(),
                ["NoBenchmark"] = settings.NoBenchmark.ToString(),
                ["NoPause"] = settings.NoPause.ToString(),
                ["WindowMode"] = settings.WindowMode.ToString(),
                ["ScriptDebug"] = settings.ScriptDebug.ToString(),
                ["AdditionalParameters"] = settings.AdditionalParameters,
                ["AdditionalMods"] = modsJson,
                ["Nickname"] = settings.Nickname,
                ["DisableBattlEye"] = settings.DisableBattlEye.ToString(),
                ["RunAsAdmin"] = settings.RunAsAdmin.ToString(),
                ["DiscordWidget"] = settings.DiscordWidget.ToString(),
                ["Language"] = settings.Language
            };

            await _repo.SetBatchAsync(values);
        }

        private static bool ParseBool(IReadOnlyDictionary<string, string> dict, string key)
        {
            // Returns true only when the key exists and its text parses as true; a missing key or
            // text such as "yes" gives false.
            return dict.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value) && value;
        }
    }
}
