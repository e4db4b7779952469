/*
 * Manages the player nickname held in SettingsStore.Settings. Text is normalized and validated
 * through NicknameRules. GetEffective never returns an invalid name and falls back to
 * "OBNOVELPlayer". SetAsync does one of three things: it rejects the input, it substitutes that
 * default, or it applies the normalized value. When persisting, it writes through SettingsService.
 */
using System;
using System.Threading.Tasks;
using DraneLix.Services.stores;
using DraneLix.Utils;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services
{
    public class NicknameService : INicknameService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<NicknameService> _logger;
        private readonly SettingsService _settingsService;
        private readonly DraneLix.Services.stores.SettingsStore _settingsStore;

        public NicknameService(Microsoft.Extensions.Logging.ILogger<NicknameService> logger, DraneLix.Services.stores.SettingsStore settingsStore, SettingsService settingsService)
        {
            _logger = logger;
            _settingsStore = settingsStore;
            _settingsService = settingsService;
        }

        public string? GetStored() => _settingsStore.Settings?.Nickname;

        /// <summary>
        /// The trim runs after Normalize, so every validity check and every stored value uses the
        /// trimmed text.
        /// </summary>
        public string GetNormalized(string? nickname)
            => DraneLix.Utils.NicknameRules.Normalize(nickname).Trim();

        public bool IsValid(string? nickname)
            => DraneLix.Utils.NicknameRules.IsValid(GetNormalized(nickname));

        /// <summary>
        /// Returns "OBNOVELPlayer" whenever the stored nickname is missing or invalid, so callers
        /// always get a usable name.
        /// </summary>
        public string GetEffective()
        {
            var stored = GetStored();
            var normalized = GetNormalized(stored);

            return IsValid(normalized) ? normalized : "OBNOVELPlayer";
        }

        /// <summary>
        /// Кладем результат в Store (и если надо - на диск).
        /// Возвращает фактическое значение.
        /// </summary>
        public async Task<string> SetAsync(
            string? nickname,
            bool persist = true,
            bool fallbackToDefault = true,
            CancellationToken ct = default)
        {
            var normalized = GetNormalized(nickname);

            // With fallbackToDefault false, an invalid name changes nothing, and the caller gets
            // back the name currently in force. With true, the default is stored instead. In both
            // cases the return value is the name actually in effect.
            if (!IsValid(normalized))
            {
                if (!fallbackToDefault)
                {
                    _logger.LogInformation("Nickname rejected (invalid): '{Nickname}'", nickname);
                    return GetEffective(); // без записи, возвращаем текущий effective
                }

                _logger.LogInformation("Nickname invalid, applying default: '{Default}'", "OBNOVELPlayer");
                return await ApplyAsync("OBNOVELPlayer", persist, ct);
            }

            return await ApplyAsync(normalized, persist, ct);
        }

        /// <summary>
        /// Sets the nickname on the shared settings object. If Settings is null, nothing is stored,
        /// yet the nickname is still returned as if applied.
        /// </summary>
        private async Task<string> ApplyAsync(string nickname, bool persist, CancellationToken ct)
        {
            if (_settingsStore.Settings is null)
            {
                _logger.LogWarning("SettingsStore.Settings is null, cannot set nickname");
                return nickname;
            }

            _settingsStore.Settings.Nickname = nickname;

            // With persist false, the change lives only in memory until something else saves the
            // settings.
            if (persist)
            {
                // The whole settings object is passed to SaveAsync, not just the nickname.
                await _settingsService.SaveAsync(_settingsStore.Settings);
            }

            _logger.LogInformation("Nickname applied: '{Nickname}' (persist={Persist})", nickname, persist);
            return nickname;
        }
    }
}
