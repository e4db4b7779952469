/*
 * Contract for status bar texts built from a status message and a mods-updating flag. It also sets
 * and clears mod download progress figures, refreshes localization, and signals new text through
 * StatusBarTextChanged.
 */
namespace DraneLix.Managers.VMManagers;

public interface IMainWindowStatusBarManager
{
    event EventHandler? StatusBarTextChanged;

    string GetPrimaryText(string statusMessage, bool isModsUpdating);
    string GetSecondaryText(string statusMessage, bool isModsUpdating);
    bool HasSecondaryText(string statusMessage, bool isModsUpdating);
    string GetModsLoadedText();
    void RefreshLocalization(bool isModsUpdating);
    void UpdateModsUpdatingInfo(int totalMods, int completedMods, int percent, double mbDownloaded, double mbTotal);
    void ClearModsUpdatingInfo();
}
