/*
 * Favourites must ignore a repeated add, stay listed after a reopen, and drop what was removed.
 * History must put the newest join first, count repeat joins, skip blank addresses and forget
 * removed servers, with the last-connected address following the list.
 */
using DraneLix.Services;
using DraneLix.Services.db;

namespace DraneLix.Tests;

/// <summary>
/// Favourites and join history go through their services into a SQLite file of the test's own; a
/// new service on the same file stands for a restart.
/// </summary>
public class FavoritesAndHistoryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-browser").FullName;

    /// <summary>
    /// Every repository opened on this path sees what the others wrote.
    /// </summary>
    private string Db => Path.Combine(_dir, "launcher.db");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task FavouritesAreSavedListedAndRemovedAcrossARestart()
    {
        var service = new FavoriteServersService(new FavoritesSqliteRepository(Db));
        var changes = 0;
        service.Changed += (_, _) => changes++;

        await service.AddAsync("10.0.0.2:27016");
        await service.AddAsync("10.0.0.1:27016");
        // The duplicate add raises no Changed event, so three adds give a count of 2.
        await service.AddAsync("10.0.0.1:27016");
        Assert.Equal(2, changes);
        Assert.True(await service.IsFavoriteAsync("10.0.0.1:27016"));

        // A fresh repository reads from the file, not from the service's memory.
        var restarted = new FavoritesSqliteRepository(Db);
        Assert.Equal(["10.0.0.1:27016", "10.0.0.2:27016"], (await restarted.GetAllAsync()).Select(f => f.Address));

        await service.RemoveAsync("10.0.0.2:27016");

        var afterRemove = new FavoriteServersService(new FavoritesSqliteRepository(Db));
        Assert.Equal(["10.0.0.1:27016"], await afterRemove.GetAllAsync());
    }

    [Fact]
    public async Task HistoryIsNewestFirstCountsJoinsAndForgetsRemovedServers()
    {
        var service = new ServerHistoryService(new ServerHistorySqliteRepository(Db));

        await service.AddAsync("10.0.0.1:27016");
        await service.AddAsync("10.0.0.2:27016");
        await service.AddAsync("10.0.0.1:27016");
        // A blank address is not stored.
        await service.AddAsync(" ");

        var history = await new ServerHistorySqliteRepository(Db).GetAllAsync();
        Assert.Equal(["10.0.0.1:27016", "10.0.0.2:27016"], history.Select(h => h.Address));
        Assert.Equal([2, 1], history.Select(h => h.ConnectCount));
        Assert.Equal("10.0.0.1:27016", await service.GetLastConnectedAddressAsync());

        await service.RemoveAsync("10.0.0.1:27016");

        var restarted = new ServerHistoryService(new ServerHistorySqliteRepository(Db));
        Assert.Equal(["10.0.0.2:27016"], await restarted.GetAllAsync());
        Assert.Equal("10.0.0.2:27016", await restarted.GetLastConnectedAddressAsync());
    }
}
