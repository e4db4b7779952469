/*
 * Contract for binding a named key to a callback, then unbinding it.
 */
namespace DraneLix.Managers.Crosshair;

public interface ICrosshairHotkeyManager
{
    void RegisterHotkey(string keyName, Action onPressed);
    void UnregisterHotkey();
}
