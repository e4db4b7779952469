/*
 * Checks NicknameRules.IsValid, and NicknameService.SetAsync, which trims its input and stores a
 * valid nickname. The nickname is saved both in the SettingsStore and through SettingsService to a
 * SQLite file in a temporary directory. Invalid input gives DefaultNickname instead.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.db;
using DraneLix.Services.stores;
using DraneLix.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

public class NicknameTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-nickname").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void OnlyLatinLettersAndSomethingBesideSpacesPass()
    {
        // Underscores, digits, spaces and brackets pass alongside Latin letters. Cyrillic, an
        // umlaut, whitespace only and null all fail.
        Assert.True(NicknameRules.IsValid("Ivan_99 [EU]"));
        Assert.False(NicknameRules.IsValid("Иван"));
        Assert.False(NicknameRules.IsValid("Jörg"));
        Assert.False(NicknameRules.IsValid("   "));
        Assert.False(NicknameRules.IsValid(null));
    }

    [Fact]
    public async Task ServiceStoresAValidNicknameAndFallsBackToTheDefault()
    {
        var db = Path.Combine(_dir, "launcher.db");
        var store = new SettingsStore { Settings = Settings.Defaults() };
        var service = new NicknameService(NullLogger<NicknameService>.Instance, store, new SettingsService(new SettingsRepository(db)));

        Assert.Equal("Ivan_99", await service.SetAsync("  Ivan_99 "));
        // A second SettingsService over the same file reads the trimmed name back, so it was
        // written to disk and not only to the store.
        Assert.Equal("Ivan_99", (await new SettingsService(new SettingsRepository(db)).LoadAsync())!.Nickname);

        // An invalid name returns the default and also puts the default into the store.
        Assert.Equal(NicknameRules.DefaultNickname, await service.SetAsync("Иван"));
        Assert.Equal(NicknameRules.DefaultNickname, store.Settings.Nickname);
    }
}
