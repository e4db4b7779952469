using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.db;
using DraneLix.Services.stores;

namespace DraneLix.Tests;

/// <summary>
/// The Settings page saves a whole new Settings (SettingsViewModel.BuildModel) through SettingsService;
/// at the next start SettingsLoader reads it from the same database file into the store.
/// </summary>
public class SettingsLoaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-settings-loader").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SettingsSavedByThePageAreInTheStoreAtTheNextStart()
    {
        var db = Path.Combine(_dir, "launcher.db");
        var saved = new Settings
        {
            GameClientPath = @"C:\Games\DayZ",
            NoSplash = false,
            ScriptDebug = true,
            AdditionalParameters = "-cpuCount=4",
            Nickname = "Ivan_99",
            DisableBattlEye = true,
            RunAsAdmin = true,
            DiscordWidget = false,
            QueryThreads = 8,
            MinimizeLauncherToTray = true,
            WindowDragFromAnywhere = false,
            ActionAfterGameStart = "Minimize to tray",
            Language = "ru-RU",
            BackgroundMode = "Custom",
            CustomBackgroundPath = @"C:\Users\me\AppData\Roaming\DraneLix\backgrounds\sunset.png",
            DisabledLocalMods = [@"C:\Mods\@Trader"],
        };
        saved.AdditionalMods.Add(@"C:\Mods\@CF");
        saved.AdditionalMods.Add(@"C:\Mods\@Trader");
        await new SettingsService(new SettingsRepository(db)).SaveAsync(saved);

        var store = new SettingsStore();
        // Settings are stored, so the loader asks Steam for nothing.
        await new SettingsLoader(new SettingsService(new SettingsRepository(db)), store, null!).Initialize();

        Assert.Equivalent(saved, store.Settings, strict: true);
    }
}
