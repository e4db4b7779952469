using System.Net;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Managers;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.db;
using DraneLix.Services.Server;
using DraneLix.Services.stores;
using Microsoft.Extensions.Logging.Abstractions;
using static DraneLix.ViewModels.MainWindow.MainViewModel;

namespace DraneLix.Tests;

/// <summary>
/// The Home lists: PromotedServersManager over a loaded server list, a fake API answering
/// servers/promoted, and favourites and history in a SQLite file of the test's own.
/// </summary>
public class PromotedServersTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-home").FullName;
    private readonly ServerStore _store = new();
    private readonly FavoriteServersStore _favoritesStore = new();
    private readonly ServerHistoryStore _historyStore = new();
    private readonly ServerHistoryService _history;
    private readonly StrongReferenceMessenger _messenger = new();
    private readonly PingService _ping = new(NullLogger<PingService>.Instance);
    private readonly List<PopularServersUpdatedMessage> _lists = [];
    private readonly PromotedServersManager _manager;

    public PromotedServersTests()
    {
        var db = Path.Combine(_dir, "launcher.db");
        _history = new ServerHistoryService(new ServerHistorySqliteRepository(db));
        // Player counts 1 to 10 add up to 55, the total the first test expects.
        for (var i = 1; i <= 10; i++)
            _store.Servers.Add(new DayZServer { Ip = $"10.0.0.{i}", QueryPort = 27016, Players = i });

        // The first address is not in the store, so it must not reach the list. The other nine are
        // all loaded.
        var promoted = string.Join(",", new[] { "10.9.9.9:27016" }
            .Concat(Enumerable.Range(1, 9).Select(i => $"10.0.0.{i}:27016"))
            .Select(addr => $$"""{"addr":"{{addr}}","gameport":2302,"name":"{{addr}}"}"""));
        var api = new HttpClient(new PromotedApi($$"""{"servers":[{{promoted}}]}""")) { BaseAddress = new Uri("http://api.test/") };
        var content = new UpdateServersContentService(_store, new FilterStore(), _ping, NullLogger<UpdateServersContentService>.Instance);
        _manager = new PromotedServersManager(_favoritesStore,
            new FavoriteServersService(new FavoritesSqliteRepository(db)), _historyStore, _history, _store,
            new PromotedServersService(api), NullLogger<PromotedServersManager>.Instance, _messenger, content,
            new ServerPingRefresher(NullLogger<IServerRefresher>.Instance, content, _ping));
        // The test instance is the recipient, and the strong messenger keeps the handler until the
        // messenger is dropped.
        _messenger.Register<PopularServersUpdatedMessage>(this, (_, m) => _lists.Add(m));
    }

    public void Dispose()
    {
        // PingService is disposable and is released along with the database folder.
        _ping.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task PopularShowsUpToEightPromotedServersThatAreInTheLoadedList()
    {
        await _manager.LoadPopularServers(ServerListMode.Popular);

        var list = _lists.Last();
        // Nine promoted servers are in the store, and the list is capped at eight.
        Assert.Equal(8, list.Servers.Count);
        Assert.All(list.Servers, s => Assert.Contains(s, _store.Servers.Take(9)));
        // The totals count the whole store, not the promoted list: 10 servers and 1 + 2 + … + 10 =
        // 55 players.
        Assert.Equal((10, 55), (list.TotalServers, list.TotalPlayersOnline));
    }

    [Fact]
    public async Task APromotedServerWithEightyToOneHundredTwentySevenPlayersIsNotAddedAgainAsAFiller()
    {
        // Only 10.0.0.1 (promoted, 100 players) and 10.0.0.10 are loaded, so fillers are sought.
        foreach (var s in _store.Servers.Skip(1).Take(8).ToList()) _store.Servers.Remove(s);
        // 100 lies in the 80–127 range that the test name gives.
        _store.Servers[0].Players = 100;

        await _manager.LoadPopularServers(ServerListMode.Popular);

        Assert.Equal(["10.0.0.1:27016"], _lists.Last().Servers.Select(s => s.Address));
    }

    [Fact]
    public async Task FavouritesAndHistoryListTheirServers()
    {
        // Index 2 is 10.0.0.3. The toggle writes it to the favourites database and store.
        await _manager.ToggleFavoriteAsync(_store.Servers[2]);
        await _history.AddAsync(_store.Servers[4].Address);
        // HistoryLoader copies the stored history into _historyStore, which the History list
        // reads.
        await new HistoryLoader(_history, _historyStore).Initialize();

        await _manager.LoadPopularServers(ServerListMode.Favorites);
        Assert.Equal(["10.0.0.3:27016"], _lists.Last().Servers.Select(s => s.Address));
        Assert.True(_manager.IsServerFavorite("10.0.0.3:27016"));

        await _manager.LoadPopularServers(ServerListMode.History);
        Assert.Equal(["10.0.0.5:27016"], _lists.Last().Servers.Select(s => s.Address));
    }

    [Fact]
    public async Task AStarShowsInTheFavouritesListRebuiltWhenFavouritesChange()
    {
        // As the main window does: favourites changed, so the Home list is built again.
        Task? rebuilt = null;
        // The handler keeps the task it starts, so the test can await the rebuild triggered inside
        // ToggleFavoriteAsync. If the event is never raised, rebuilt stays null and awaiting it
        // fails the test.
        _manager.Initialize();
        _manager.FavoritesChanged += (_, _) => rebuilt = _manager.LoadPopularServers(ServerListMode.Favorites);

        await _manager.ToggleFavoriteAsync(_store.Servers[2]);
        await rebuilt!;

        Assert.Equal(["10.0.0.3:27016"], _lists.Last().Servers.Select(s => s.Address));
    }

    private sealed class PromotedApi(string body) : HttpMessageHandler
    {
        /// <summary>
        /// Any path other than /servers/promoted gets a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/servers/promoted"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
