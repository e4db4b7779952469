/*
 * Starts the DayZ client using the launcher's settings. Each LaunchDayZ overload may first clear
 * logs, then shows a launching window on the UI dispatcher. It builds the command-line arguments
 * from settings and mod paths, adding connect and password details when joining a server, and
 * passes them to LaunchExeAsync. A finally block closes the window whether the launch succeeds,
 * returns early or throws. The after-start action (minimize or close the launcher) runs only when
 * a process was actually started.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DraneLix.DTO;
using DraneLix.Services.modsPath;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;
using DraneLix.Utils;
using DraneLix.Windows;

namespace DraneLix.Services.Dayz;

public class DayZLaunchService
{
    private readonly DayZLogsCleaner _logsCleaner;
    private readonly IModsPathService _modsPath;
    private readonly SettingsStore _settingsStore;
    private readonly ISteamWorkshopService _steamWorkshop;

    public DayZLaunchService(
        SettingsStore settingsStore,
        ISteamWorkshopService steamWorkshop,
        IModsPathService modsPath,
        DayZLogsCleaner logsCleaner)
    {
        _settingsStore = settingsStore;
        _steamWorkshop = steamWorkshop;
        _modsPath = modsPath;
        _logsCleaner = logsCleaner;
    }

    /// <summary>
    /// Joins the given server by adding -connect in the form host:gamePort:queryPort, for example
    /// -connect=host:2302:27016, plus an optional password. Exceptions such as a missing executable
    /// reach the caller after the window has been closed.
    /// </summary>
    public async Task LaunchDayZ(DayZServer server, string? password = null)
    {
        TryClearLogsBeforeLaunch();

        DayzLaunchingWindow? launchWindow = null;
        var exeLaunched = false;

        try
        {
            // Invoke is synchronous, so the window is shown before mods are resolved. When
            // Application.Current is null, no window is created and launchWindow stays null, which
            // the finally block tolerates.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                launchWindow = new DayzLaunchingWindow();
                launchWindow.Show();
            });

            var modsPaths = await _modsPath.GetModsPaths(server);
            var modsList = string.Join(";", modsPaths);

            var s = _settingsStore.Settings;
            // Returning here skips the launch. exeLaunched stays false, so no after-start action
            // runs.
            if (s == null) return;

            var args = new List<string>();
            if (s.NoSplash) args.Add("-nosplash");
            if (s.NoBenchmark) args.Add("-nobenchmark");
            if (s.NoPause) args.Add("-nopause");
            if (s.WindowMode) args.Add("-window");
            if (s.ScriptDebug) args.Add("-scriptDebug");
            // Extra parameters are split on spaces with empty entries removed, so a value that
            // contains spaces becomes several tokens.
            args.AddRange(s.AdditionalParameters.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            args.Add($"-connect={server.Ip}:{server.GamePort}:{server.QueryPort}");
            if (!string.IsNullOrWhiteSpace(password))
                args.Add($"\"-password={password.Replace("\"", string.Empty)}\"");

            var nickname = NicknameRules.Normalize(s.Nickname);
            // If the normalized nickname fails validation, it is replaced by a fixed fallback name
            // and the launch continues.
            if (!NicknameRules.IsValid(nickname))
                nickname = "OBNOVELPlayer";

            args.Add($"\"-name={nickname}\"");

            // Mod paths are joined with semicolons. With no mods, the -mod argument is left out
            // entirely.
            if (!string.IsNullOrEmpty(modsList))
                args.Add($"\"-mod={modsList}\"");

            exeLaunched = await LaunchExeAsync(args);
        }
        finally
        {
            Application.Current?.Dispatcher.Invoke(() => { launchWindow?.Close(); });
        }

        if (exeLaunched)
            await ApplyActionAfterGameStartAsync();
    }

    /// <summary>
    /// Starts the game without joining a server, so there is no -connect or password. It adds
    /// -discord when the Discord widget setting is on, and takes mod paths from the parameterless
    /// GetModsPaths.
    /// </summary>
    public async Task LaunchDayZ()
    {
        TryClearLogsBeforeLaunch();

        DayzLaunchingWindow? launchWindow = null;
        var exeLaunched = false;

        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                launchWindow = new DayzLaunchingWindow();
                launchWindow.Show();
            });

            var modsPaths = await _modsPath.GetModsPaths();
            var modsList = string.Join(";", modsPaths);

            var s = _settingsStore.Settings;
            if (s == null) return;

            var args = new List<string>();
            if (s.NoSplash) args.Add("-nosplash");
            if (s.NoBenchmark) args.Add("-nobenchmark");
            if (s.NoPause) args.Add("-nopause");
            if (s.WindowMode) args.Add("-window");
            if (s.ScriptDebug) args.Add("-scriptDebug");
            if (s.DiscordWidget) args.Add("-discord");
            args.AddRange(s.AdditionalParameters.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            var nickname = NicknameRules.Normalize(s.Nickname);
            if (!NicknameRules.IsValid(nickname))
                nickname = "OBNOVELPlayer";

            args.Add($"\"-name={nickname}\"");

            if (!string.IsNullOrEmpty(modsList))
                args.Add($"\"-mod={modsList}\"");

            exeLaunched = await LaunchExeAsync(args);
        }
        finally
        {
            Application.Current?.Dispatcher.Invoke(() => { launchWindow?.Close(); });
        }

        if (exeLaunched)
            await ApplyActionAfterGameStartAsync();
    }

    /// <summary>
    /// Returns true once a process has started and had time to come up. Returns false when settings
    /// are missing or Process.Start returns null. ScriptDebug takes priority and selects
    /// DayZDiag_x64.exe; otherwise DisableBattlEye selects DayZ_x64.exe, and if neither is set it
    /// uses DayZ_BE.exe.
    /// </summary>
    private async Task<bool> LaunchExeAsync(List<string> args)
    {
        var settings = _settingsStore.Settings;
        if (settings == null) return false;

        var gameDir = settings.GameClientPath;
        var exePath = Path.Combine(gameDir, settings.ScriptDebug
            ? "DayZDiag_x64.exe"
            : settings.DisableBattlEye
                ? "DayZ_x64.exe"
                : "DayZ_BE.exe");

        if (!File.Exists(exePath))
            throw new FileNotFoundException(LocalizationManager.GetString("Error_ExeNotFound", exePath));

        // With UseShellExecute set to true, the runas verb makes Windows ask for elevation, while
        // an empty verb starts the process normally.
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = string.Join(" ", args),
            WorkingDirectory = gameDir,
            Verb = settings.RunAsAdmin ? "runas" : string.Empty,
            UseShellExecute = true
        };

        // Disposing the Process object only releases the handle; the game keeps running.
        using (var process = Process.Start(startInfo))
        {
            if (process == null) return false;

            // Polls on a pool thread for up to 50 passes of 100 ms, about 5 seconds. It stops
            // early once a main window exists or the process reports it is responding, and ignores
            // errors raised while probing.
            await Task.Run(() =>
            {
                try
                {
                    for (var i = 0; i < 50; i++)
                    {
                        if (!process.HasExited)
                        {
                            process.Refresh();
                            if (process.MainWindowHandle != IntPtr.Zero || process.Responding)
                                break;
                        }

                        Thread.Sleep(100);
                    }
                }
                catch
                {
                }
            });

            // Waits an extra half second before the launcher minimizes or exits.
            await Task.Delay(500);
            return true;
        }
    }

    /// <summary>
    /// Log clearing is best effort: any failure is swallowed so it never blocks the launch.
    /// </summary>
    private void TryClearLogsBeforeLaunch()
    {
        try
        {
            if (_settingsStore.Settings?.ClearLogsOnLaunch == true)
                _logsCleaner.ClearLogs();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares the trimmed setting exactly against two values; anything else, including null or
    /// different casing, leaves the launcher as it is. "Close launcher" shuts the app down with
    /// exit code 0, and "Minimize to tray" only minimizes the main window. Without an Application,
    /// the task completes immediately.
    /// </summary>
    private Task ApplyActionAfterGameStartAsync()
    {
        var action = _settingsStore.Settings?.ActionAfterGameStart?.Trim();
        if (!string.Equals(action, "Minimize to tray", StringComparison.Ordinal) &&
            !string.Equals(action, "Close launcher", StringComparison.Ordinal))
            return Task.CompletedTask;

        return Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (string.Equals(action, "Close launcher", StringComparison.Ordinal))
                {
                    Application.Current.Shutdown(0);
                    return;
                }

                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                    mainWindow.WindowState = WindowState.Minimized;
            }
            catch
            {
            }
        }).Task ?? Task.CompletedTask;
    }
}
