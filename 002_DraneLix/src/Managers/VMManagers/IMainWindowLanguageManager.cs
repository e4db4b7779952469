/*
 * Contract for reading the stored language code and applying a chosen language.
 */
using DraneLix.DTO;

namespace DraneLix.Managers.VMManagers;

public interface IMainWindowLanguageManager
{
    string GetStoredLanguageCode();
    Task ApplyLanguageAsync(LanguageInfo language);
}
