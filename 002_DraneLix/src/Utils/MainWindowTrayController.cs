/*
 * Moves the main window into and out of the system tray through a lazily created WinForms
 * NotifyIcon with Open and Exit menu items. _isInTray tracks the current state.
 * IsStateChangeSuppressed is true only while this class itself hides, shows or re-states the
 * window, so callers can tell those changes apart. Entering the tray needs a minimized window plus
 * either the MinimizeLauncherToTray setting or force. Restoring applies the saved
 * WindowIsMaximized flag. Menu Exit awaits the supplied callback, disposes the icon and shuts the
 * application down.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using DraneLix.Services;
using DraneLix.Services.stores;

namespace DraneLix.utils;

/// <summary>
/// Инкапсулирует всю работу с системным треем (NotifyIcon + контекстное меню):
/// "свернуть в трей" и "восстановить" окна, а также синхронизация состояния
/// ShowInTaskbar/Show/Hide без потери сохранённой оконной конфигурации.
/// </summary>
public sealed class MainWindowTrayController
{
    private readonly SettingsStore _settingsStore;
    
    private readonly ILogger _logger;
    /// <summary>
    /// Awaited by the tray Exit item before the icon is disposed and the application shuts down.
    /// </summary>
    private readonly Func<Task> _onExitRequested;

    /// <summary>
    /// Stays true from a successful minimize until RestoreFromTray finishes; repeat minimize calls
    /// see it and return at once.
    /// </summary>
    private bool _isInTray;
    
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    public bool IsStateChangeSuppressed { get; private set; }

    public MainWindowTrayController(
        SettingsStore settingsStore,
        ILogger logger,
        Func<Task> onExitRequested)
    {
        _settingsStore = settingsStore;
        _logger = logger;
        _onExitRequested = onExitRequested;
    }

    public bool TryMinimizeToTray(Window window, bool force = false)
    {
        try
        {
            // Being in the tray already counts as success, so callers get true without the window
            // being touched again.
            if (_isInTray)
                return true;

            // Only an already minimized window is moved; MinimizeToTrayFromClose sets Minimized
            // first to pass this check.
            if (window.WindowState != WindowState.Minimized)
                return false;

            var s = _settingsStore.Settings;
            // force skips the setting check; without force, missing settings mean the window is
            // not sent to the tray.
            if (!force && (s == null || !s.MinimizeLauncherToTray))
                return false;

            EnsureTrayIcon(window);
            // Guards the later dereferences in case the icon was not created.
            if (_trayIcon == null)
                return false;

            _isInTray = true;
            _trayIcon.Visible = true;

            _logger.LogInformation(
                "Minimize to tray: force={Force}",
                force);

            // Raised around the hide and state reset so the window changes made here can be told
            // apart from user actions.
            IsStateChangeSuppressed = true;

            window.ShowInTaskbar = false;
            window.Hide();

            // The hidden window is put back to Normal rather than left Minimized; RestoreFromTray
            // sets the final state after showing it.
            window.WindowState = WindowState.Normal;

            IsStateChangeSuppressed = false;
            return true;
        }
        catch
        {
            // Clears the flag if an exception struck mid-sequence, so it cannot stay stuck at
            // true.
            IsStateChangeSuppressed = false;
            return false;
        }
    }

    public void MinimizeToTrayFromClose(Window window)
    {
        try
        {
            // If we are already in tray, this close likely happened from tray "Exit" flow.
            // Keep default close in that case.
            if (_isInTray)
                return;

            // Force window into minimized state before entering tray; this keeps restore behavior predictable.
            window.WindowState = WindowState.Minimized;

            // When the tray cannot be entered, the window is simply left minimized.
            if (!TryMinimizeToTray(window, force: true))
                window.WindowState = WindowState.Minimized;
        }
        catch
        {
            // Cosmetic / Never-fatal
        }
    }

    public void RestoreFromTray(Window window)
    {
        try
        {
            if (!_isInTray)
                return;

            // Only an explicit true restores maximized; false or missing settings restore to
            // Normal.
            var restoreState = _settingsStore.Settings?.WindowIsMaximized == true
                ? WindowState.Maximized
                : WindowState.Normal;

            _logger.LogInformation(
                "Restore from tray: targetState={State}",
                restoreState);

            IsStateChangeSuppressed = true;

            window.ShowInTaskbar = true;
            // The window is shown before its state is set and it is activated.
            window.Show();
            window.WindowState = restoreState;
            window.Activate();

            IsStateChangeSuppressed = false;

            // The tray flag and icon are cleared only after the restore steps succeed; an earlier
            // exception leaves the window counted as in the tray.
            _isInTray = false;
            if (_trayIcon != null)
                _trayIcon.Visible = false;
        }
        catch
        {
            IsStateChangeSuppressed = false;
        }
    }

    public void DisposeTrayIcon()
    {
        try
        {
            if (_trayIcon == null)
                return;

            _trayIcon.Visible = false;
            // The field is nulled after disposal, so the next EnsureTrayIcon call builds a fresh
            // icon.
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        catch
        {
            // Cosmetic / Never-fatal
        }
    }

    private void EnsureTrayIcon(Window window)
    {
        if (_trayIcon != null)
            return;

        // An empty localized title falls back to "DraneLix" for the icon tooltip below.
        var trayText = LocalizationManager.GetString("App_Title_Short");
        var openText = LocalizationManager.GetString("Tray_Open");
        var exitText = LocalizationManager.GetString("Tray_Exit");

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(openText, null, (_, _) => RestoreFromTray(window));
        // Order matters here: await the exit callback, then remove the icon, then shut down with
        // exit code 0.
        menu.Items.Add(exitText, null, async (_, _) =>
        {
            await _onExitRequested();
            DisposeTrayIcon();
            Application.Current.Shutdown(0);
        });

        // The icon starts hidden and becomes visible only when TryMinimizeToTray enters the tray.
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = string.IsNullOrWhiteSpace(trayText) ? "DraneLix" : trayText,
            Icon = TryGetAppIcon(),
            ContextMenuStrip = menu,
            Visible = false
        };

        _trayIcon.DoubleClick += (_, _) => RestoreFromTray(window);
    }

    /// <summary>
    /// Uses the icon of the running executable, or the generic application icon when the path is
    /// unknown or extraction fails.
    /// </summary>
    private System.Drawing.Icon TryGetAppIcon()
    {
        try
        {
            var processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (icon != null)
                    return icon;
            }
        }
        catch
        {
            // Cosmetic / Never-fatal
        }

        return System.Drawing.SystemIcons.Application;
    }
}
