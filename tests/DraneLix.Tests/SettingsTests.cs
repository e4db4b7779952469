/*
 * Saves a Settings built from Defaults into a fresh SQLite file, then reads it back through a
 * second service and repository on the same path, so the values come from the file and not from
 * the first service.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.db;

namespace DraneLix.Tests;

/// <summary>
/// Settings go through SettingsService into a SQLite file of the test's own.
/// </summary>
public class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-settings").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SavedSettingsAreReadBackByANewService()
    {
        var db = Path.Combine(_dir, "launcher.db");
        var service = new SettingsService(new SettingsRepository(db));
        // Before any save, the new file yields null rather than defaults.
        Assert.Null(await service.LoadAsync());

        var settings = Settings.Defaults();
        settings.NoSplash = false;
        settings.QueryThreads = 7;
        settings.AdditionalMods.Add(@"C:\Mods\@CF");
        settings.AdditionalMods.Add(@"C:\Mods\@Trader");
        settings.DisabledLocalMods.Add(@"C:\Mods\@Trader");
        await service.SaveAsync(settings);

        var loaded = await new SettingsService(new SettingsRepository(db)).LoadAsync();

        Assert.NotNull(loaded);
        Assert.False(loaded.NoSplash);
        // NoBenchmark is never set here, so this checks that a value from Defaults survives the
        // round trip.
        Assert.True(loaded.NoBenchmark);
        Assert.Equal(7, loaded.QueryThreads);
        Assert.Equal([@"C:\Mods\@CF", @"C:\Mods\@Trader"], loaded.AdditionalMods);
        Assert.Equal([@"C:\Mods\@Trader"], loaded.DisabledLocalMods);
    }
}
