/*
 * Starts the DayZ client with options from the settings and a list of mod folders, while a
 * launching window is shown on the UI thread. One LaunchDayZ joins a given server: it takes mods
 * from that server's Workshop ids and adds -connect. The other takes mods from the local
 * subscriptions. Both hand their arguments to LaunchExeAsync, which starts the executable through
 * the shell and waits for the game window. Both close the launching window in finally, even when
 * the launch throws.
 */
using DraneLix.DTO;
using DraneLix.Services.Steamworks;
using DraneLix.Windows;
using System.Diagnostics;
using System.IO;

namespace DraneLix.Services
{
    public class DayZLaunchService
    {
        private readonly SettingsStore _settingsStore;
        private readonly ISteamWorkshopService _steamWorkshop;

        public DayZLaunchService(SettingsStore settingsStore,
                                 ISteamWorkshopService steamWorkshop)
        {
            _settingsStore = settingsStore;
            _steamWorkshop = steamWorkshop;
        }

        public async Task LaunchDayZ(DraneLix.Servers.DayZServer server)
        {
            // Declared outside the try so the finally block can close it. It stays null when there
            // is no current Application and the dispatcher call is skipped.
            DayzLaunchingWindow? launchWindow = null;
            try
            {
                // Show launch window on UI
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    launchWindow = new DayzLaunchingWindow();
                    launchWindow.Show();
                });

                var settings = _settingsStore.Settings;

                // Only server mods that carry a Workshop id are looked up; entries without one are
                // skipped silently.
                var serverMods = await _steamWorkshop.GetWorkshopItemsByIdsAsync(
                    server.Mods.Select(x => x.WorkshopId)
                               .Where(x => x.HasValue)
                               .Select(x => x!.Value));

                var mods = serverMods
                    .Where(x => x.InstallDirectory != null)
                    .Select(x => x.InstallDirectory!)
                    .ToList();

                mods.AddRange(settings.AdditionalMods);

                // Folders are joined with semicolons, so A and B give A;B. Quotes are stripped
                // because the whole -mod argument is wrapped in quotes below, and an inner quote
                // would end it early.
                var modList = string.Join(";", mods).Replace("\"", string.Empty);

                var args = new List<string>();
                if (settings.NoSplash) args.Add("-nosplash");
                if (settings.NoBenchmark) args.Add("-nobenchmark");
                if (settings.NoPause) args.Add("-nopause");
                if (settings.WindowMode) args.Add("-window");
                if (settings.ScriptDebug) args.Add("-scriptDebug");
                if (settings.DiscordWidget) args.Add("-discord");

                // server connection
                args.Add($"-connect={server.Ip}:{server.GamePort}");

                // A blank nickname adds no -name. Otherwise its quotes are removed for the same
                // reason as in the mod list.
                if (!string.IsNullOrWhiteSpace(settings.Nickname))
                    args.Add($"\"-name={settings.Nickname.Replace("\"", string.Empty)}\"");

                // With no mods at all, the -mod argument is left out rather than passed empty.
                if (!string.IsNullOrEmpty(modList))
                    args.Add($"\"-mod={modList}\"");

                await LaunchExeAsync(args);
            }
            finally
            {
                // Close the launch window when done
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    launchWindow?.Close();
                });
            }
        }

        public async Task LaunchDayZ()
        {
            DayzLaunchingWindow? launchWindow = null;
            try
            {
                // Show launch window on UI
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    launchWindow = new DayzLaunchingWindow();
                    launchWindow.Show();
                });

                var settings = _settingsStore.Settings;

                // Local subscriptions are kept only if they are non-null, not downloading and have
                // an install directory.
                var mods = (await _steamWorkshop.GetLocalSubscriptionsWithDetailsAsync(50))
                    .Where(x => x != null && !x.IsDownloading)
                    .Where(x => x.InstallDirectory != null)
                    .Select(x => x.InstallDirectory)
                    .ToList();

                mods.AddRange(settings.AdditionalMods);

                var modList = string.Join(";", mods).Replace("\"", string.Empty);

                var args = new List<string>();
                if (settings.NoSplash) args.Add("-nosplash");
                if (settings.NoBenchmark) args.Add("-nobenchmark");
                if (settings.NoPause) args.Add("-nopause");
                if (settings.WindowMode) args.Add("-window");
                if (settings.ScriptDebug) args.Add("-scriptDebug");
                if (settings.DiscordWidget) args.Add("-discord");

                if (!string.IsNullOrWhiteSpace(settings.Nickname))
                    args.Add($"\"-name={settings.Nickname.Replace("\"", string.Empty)}\"");

                if (!string.IsNullOrEmpty(modList))
                    args.Add($"\"-mod={modList}\"");

                // No -connect argument is added on this path, so the game starts without joining a
                // server.
                await LaunchExeAsync(args);
            }
            finally
            {
                // Close the launch window when done
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    launchWindow?.Close();
                });
            }
        }

        private async Task LaunchExeAsync(List<string> args)
        {
            var settings = _settingsStore.Settings;

            var exePath = settings.GameClientPath;
            // DisableBattlEye selects DayZ_x64.exe; otherwise DayZ_BE.exe is started.
            var exeFile = settings.DisableBattlEye ? "DayZ_x64.exe" : "DayZ_BE.exe";
            var fullPath = Path.Combine(exePath, exeFile);

            // The file is checked before anything starts, so a wrong folder gives
            // FileNotFoundException with the full path.
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("Не найден исполняемый файл: " + fullPath);

            // Arguments are joined with single spaces, which is why values that may hold spaces
            // are quoted. UseShellExecute must be true for the runas verb to request elevation.
            var psi = new ProcessStartInfo
            {
                FileName = fullPath,
                Arguments = string.Join(" ", args),
                WorkingDirectory = exePath,
                Verb = settings.RunAsAdmin ? "runas" : string.Empty,
                UseShellExecute = true
            };
            
            // Process.Start can return null; in that case the method returns at once without
            // waiting.
            var process = Process.Start(psi);
            
            // Wait for window to be initialized before closing progress window
            if (process != null)
            {
                // Polling runs on a pool thread with Thread.Sleep so the UI stays free. Fifty
                // rounds of 100 ms give a limit of about 5 seconds. The wait ends early once the
                // process has a main window handle or reports that it is responding.
                await Task.Run(() =>
                {
                    // Any exception from the process queries ends the wait quietly.
                    try
                    {
                        // Wait up to 5 seconds for window to be created
                        for (int i = 0; i < 50; i++)
                        {
                            if (!process.HasExited)
                            {
                                process.Refresh();
                                // Check if window handle is initialized or process is responding
                                if (process.MainWindowHandle != IntPtr.Zero || process.Responding)
                                    break;
                            }
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    catch { }
                });
                
                // Additional delay to ensure game window is visible
                await Task.Delay(500);
            }
        }
    }
}
