using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers.Crosshair;

/// <summary>
/// Watches one key or mouse button system-wide through a low-level user32 hook, so the toggle works
/// while the game has focus. The press is always passed on to the focused program. Presses made
/// while the launcher itself has focus are ignored (the hotkey button captures keys there).
/// </summary>
public sealed class CrosshairHotkeyManager : ICrosshairHotkeyManager
{
    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const int WmMButtonDown = 0x0207, WmXButtonDown = 0x020B;

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? moduleName);

    private readonly ILogger<CrosshairHotkeyManager> _logger;
    /// <summary>
    /// Held in a field so the delegate handed to user32 is not collected while the hook lives.
    /// </summary>
    private readonly HookProc _proc;
    private IntPtr _hook;
    private Action? _onPressed;
    private Dispatcher? _dispatcher;

    // The binding: a virtual key, or a mouse message (with the X button number for MouseX1/X2).
    private int _virtualKey;
    private int _mouseMessage;
    private int _xButton;
    /// <summary>
    /// A held key repeats its key-down; only the first one after a key-up counts.
    /// </summary>
    private bool _keyDown;

    public CrosshairHotkeyManager(ILogger<CrosshairHotkeyManager> logger)
    {
        _logger = logger;
        _proc = HookCallback;
    }

    /// <summary>
    /// Called on the UI thread; the hook runs on that thread's message loop, and onPressed is queued
    /// to its dispatcher so the hook returns at once.
    /// </summary>
    public void RegisterHotkey(string keyName, Action onPressed)
    {
        UnregisterHotkey();

        switch (keyName)
        {
            case "MouseMiddle": _mouseMessage = WmMButtonDown; break;
            case "MouseX1": _mouseMessage = WmXButtonDown; _xButton = 1; break;
            case "MouseX2": _mouseMessage = WmXButtonDown; _xButton = 2; break;
            default:
                if (!Enum.TryParse<Key>(keyName, out var key) || key == Key.None)
                {
                    _logger.LogWarning("Unknown crosshair hotkey {Key}", keyName);
                    return;
                }
                _virtualKey = KeyInterop.VirtualKeyFromKey(key);
                break;
        }

        _onPressed = onPressed;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hook = SetWindowsHookEx(_mouseMessage != 0 ? WhMouseLl : WhKeyboardLl, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
            _logger.LogError("Failed to install the crosshair hotkey hook (error {Error})", Marshal.GetLastWin32Error());
        else
            _logger.LogInformation("Crosshair hotkey registered: {Key}", keyName);
    }

    public void UnregisterHotkey()
    {
        if (_hook != IntPtr.Zero)
            UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _onPressed = null;
        _virtualKey = _mouseMessage = _xButton = 0;
        _keyDown = false;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && _onPressed is { } onPressed && IsBindingPressed((int)wParam, lParam) && !IsLauncherFocused())
            _dispatcher?.InvokeAsync(onPressed);

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool IsBindingPressed(int message, IntPtr lParam)
    {
        if (_mouseMessage != 0)
        {
            // MSLLHOOKSTRUCT: POINT (8 bytes), then mouseData, whose high word is the X button.
            return message == _mouseMessage
                && (_xButton == 0 || (Marshal.ReadInt32(lParam, 8) >> 16 & 0xFFFF) == _xButton);
        }

        // KBDLLHOOKSTRUCT starts with vkCode.
        if (Marshal.ReadInt32(lParam) != _virtualKey) return false;
        if (message is WmKeyUp or WmSysKeyUp)
        {
            _keyDown = false;
            return false;
        }
        if (message is WmKeyDown or WmSysKeyDown && !_keyDown)
        {
            _keyDown = true;
            return true;
        }
        return false;
    }

    private static bool IsLauncherFocused()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
        return processId == Environment.ProcessId;
    }
}
