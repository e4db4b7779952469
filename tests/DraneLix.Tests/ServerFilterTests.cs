/*
 * These tests build ServerRows either straight from DayZServer values or through
 * ServerApiItemMapper, as the API list does, and run them through ServerFilterService's Filter,
 * FindServersByModName and FilterMods. Text queries go to the Lucene index the service was given,
 * so the tests can also query that index directly after a Filter call. xUnit makes a new class
 * instance for each test, so every test starts with an empty index and its own service.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.Filter;

namespace DraneLix.Tests;

/// <summary>
/// The grid's filter pass: ServerFilterService over ServerRows, with the Lucene index for text.
/// </summary>
public class ServerFilterTests
{
    /// <summary>
    /// Kept as a field and passed to the service so that tests can search the same index the
    /// service fills.
    /// </summary>
    private readonly LuceneServerIndexService _index = new();
    private readonly ServerFilterService _service;

    public ServerFilterTests() => _service = new ServerFilterService(new LuceneServerModIndexService(), _index);

    /// <summary>
    /// Defaults describe an EU, 1.26, chernarusplus server at 10 of 60 players, with no password
    /// and BattlEye on, so each case overrides only what it checks.
    /// </summary>
    private static ServerRow Row(string name, string ip, string map = "chernarusplus", string region = "EU",
        string version = "1.26", int players = 10, int maxPlayers = 60, bool password = false, string[]? mods = null,
        bool official = false, bool? firstPerson = null, bool battleye = true, int? ping = null,
        bool favorite = false, bool joined = false)
    {
        // The query port is always 27016, so index keys come out as "ip:27016"; mods get workshop
        // IDs counting up from 1000 in list order.
        var server = new DayZServer
        {
            Name = name, Ip = ip, QueryPort = 27016, GamePort = 2302, Map = map, Region = region, Version = version,
            Players = players, MaxPlayers = maxPlayers, PasswordRequired = password, Official = official,
            FirstPerson = firstPerson, BattleyeEnabled = battleye, Ping = ping,
            Mods = (mods ?? []).Select((m, i) => new ModInfo { Name = m, WorkshopId = 1000 + (ulong)i }).ToList()
        };
        var row = new ServerRow();
        // Blocks on InitAsync so the row is filled before any filter reads it.
        row.InitAsync(server, favorite, joined).Wait();
        return row;
    }

    /// <summary>
    /// Unlike Row, the address comes from the API's "ip:queryport" Addr string and anti-cheat from
    /// Secure, as the mapper turns them into a server.
    /// </summary>
    private static ServerRow Mapped(string name, string addr, ushort gamePort, bool secure = true)
    {
        var row = new ServerRow();
        row.InitAsync(ServerApiItemMapper.Map(new ServerApiItem { Name = name, Addr = addr, GamePort = gamePort, Secure = secure }),
            false, false).Wait();
        return row;
    }

    /// <summary>
    /// Sorted so that the assertions do not depend on the order the filter returns.
    /// </summary>
    private static string[] Names(IEnumerable<ServerRow> rows) => rows.Select(r => r.Name).Order().ToArray();

    [Fact]
    public void TextSearchFindsServersByPartOfNameByMapAndByModName()
    {
        List<ServerRow> rows =
        [
            Row("Alpha PvP Community", "10.0.0.1", map: "chernarusplus", mods: ["Community Framework"]),
            Row("Bravo Survival", "10.0.0.2", map: "enoch", mods: ["Expansion Core"]),
            Row("Charlie Hardcore", "10.0.0.3", map: "sakhal", official: true)
        ];

        Assert.Equal(["Alpha PvP Community"], Names(_service.Filter(rows, new Filter { FilterText = "alph" })));
        // "Enoch" is capitalised while the row's map is "enoch", so map search is expected to
        // ignore case; the result is the server's index key.
        Assert.Equal(["10.0.0.2:27016"], _index.SearchServers(maps: ["Enoch"]));
        Assert.Equal(["10.0.0.3:27016"], _index.SearchServers(officialOnly: true));
        // "expans" is only the start of "Expansion Core", so mod-name search matches partial
        // words.
        Assert.Equal(["Bravo Survival"], Names(_service.FindServersByModName(rows, "expans")));
    }

    [Fact]
    public void SearchAfterReindexingAListOfTheSameSizeSeesTheNewList()
    {
        List<ServerRow> first = [Row("Alpha One", "10.0.0.1"), Row("Bravo One", "10.0.0.2")];
        List<ServerRow> second = [Row("Alpha Two", "10.0.1.1"), Row("Bravo Two", "10.0.1.2")];

        // Both lists have two rows; the second call must see "Bravo Two", not results left over
        // from the first list's index.
        Assert.Equal(["Bravo One"], Names(_service.Filter(first, new Filter { FilterText = "bravo" })));
        Assert.Equal(["Bravo Two"], Names(_service.Filter(second, new Filter { FilterText = "bravo" })));
    }

    [Fact]
    public void EachFilterKeepsOnlyMatchingServersAndSeveralCombine()
    {
        List<ServerRow> rows =
        [
            Row("Alpha", "10.0.0.1", mods: ["CF"], firstPerson: true, ping: 40, favorite: true, version: "1.25"),
            Row("Bravo", "10.0.0.2", map: "enoch", region: "US", players: 0, password: true, official: true,
                firstPerson: false, battleye: false, ping: 150, joined: true),
            Row("Charlie", "10.0.0.3", map: "sakhal", players: 60, official: true)
        ];

        // A fresh Filter for each run keeps one case's settings out of the next.
        string[] Run(Action<Filter> set)
        {
            var filter = new Filter();
            set(filter);
            return Names(_service.Filter(rows, filter));
        }

        Assert.Equal(["Alpha", "Bravo", "Charlie"], Run(_ => { }));
        Assert.Equal(["Alpha"], Run(f => f.Favourite = true));
        Assert.Equal(["Bravo"], Run(f => f.Joined = true));
        // Password keeps servers without a password; Online drops Bravo at 0 players; NotFull
        // drops Charlie at 60 of 60.
        Assert.Equal(["Alpha", "Charlie"], Run(f => f.Password = true));
        Assert.Equal(["Alpha"], Run(f => f.Modded = true));
        Assert.Equal(["Bravo", "Charlie"], Run(f => f.Official = true));
        Assert.Equal(["Alpha", "Charlie"], Run(f => f.Online = true));
        Assert.Equal(["Alpha"], Run(f => f.FirstPerson = true));
        // ThirdPerson keeps Bravo (false) and Charlie (null); LowPing keeps only Alpha at 40, not
        // 150 or an unknown ping.
        Assert.Equal(["Bravo", "Charlie"], Run(f => f.ThirdPerson = true));
        Assert.Equal(["Alpha", "Bravo"], Run(f => f.NotFull = true));
        Assert.Equal(["Alpha"], Run(f => f.LowPing = true));
        Assert.Equal(["Alpha", "Charlie"], Run(f => f.AntiCheat = true));
        Assert.Equal(["Bravo"], Run(f => { f.UpdateAvailableMaps([("enoch", 1)]); f.AvailableMaps[0].IsSelected = true; }));
        Assert.Equal(["Alpha", "Charlie"], Run(f => { f.UpdateAvailableRegions([("EU", 2)]); f.AvailableRegions[0].IsSelected = true; }));
        // Alpha is on 1.25, so selecting "1.26" leaves Bravo and Charlie.
        Assert.Equal(["Bravo", "Charlie"], Run(f => { f.UpdateAvailableVersions([("1.26", 2)]); f.AvailableVersions[0].IsSelected = true; }));
        // EU leaves Alpha and Charlie, Official leaves Bravo and Charlie; together only Charlie
        // passes both.
        Assert.Equal(["Charlie"], Run(f => { f.UpdateAvailableRegions([("EU", 2)]); f.AvailableRegions[0].IsSelected = true; f.Official = true; }));
        Assert.Equal(["Charlie"], Run(f => { f.FilterText = "char"; f.Online = true; f.Password = true; }));
    }

    [Fact]
    public void AntiCheatFilterFollowsTheSecureValueOfTheApi()
    {
        List<ServerRow> rows = [Mapped("Secure", "10.0.0.1:27016", 2302), Mapped("Open", "10.0.0.2:27016", 2302, secure: false)];

        Assert.Equal(["Secure"], Names(_service.Filter(rows, new Filter { AntiCheat = true })));
    }

    [Fact]
    public void SearchByIpAndPortFindsOnlyThatServerByGameOrQueryPort()
    {
        List<ServerRow> rows =
            [Mapped("Alpha", "10.0.0.1:27016", 2302), Mapped("Bravo", "10.0.0.1:27017", 2402), Mapped("Charlie", "10.0.0.2:27016", 2302)];

        Assert.Equal(["Bravo"], Names(_service.Filter(rows, new Filter { FilterText = "10.0.0.1:2402" })));
        Assert.Equal(["Alpha"], Names(_service.Filter(rows, new Filter { FilterText = "10.0.0.1:27016" })));
        Assert.Equal(["Alpha", "Bravo"], Names(_service.Filter(rows, new Filter { FilterText = "10.0.0.1" })));
    }

    [Fact]
    public void FilterKeepsSelectionsAndCountsWhenTheAvailableMapsChange()
    {
        var filter = new Filter();
        filter.UpdateAvailableMaps([("chernarusplus", 5), ("enoch", 3)]);
        var enoch = filter.AvailableMaps.Single(m => m.Name == "enoch");
        enoch.IsSelected = true;

        // chernarusplus is no longer listed, so it is dropped and sakhal is added.
        filter.UpdateAvailableMaps([("enoch", 7), ("sakhal", 2)]);

        Assert.Equal(["enoch", "sakhal"], filter.AvailableMaps.Select(m => m.Name));
        // The enoch entry is the same object, so its selection survives and only its count changes
        // from 3 to 7.
        Assert.Same(enoch, filter.AvailableMaps[0]);
        Assert.True(enoch.IsSelected);
        Assert.Equal(7, enoch.Count);
        Assert.False(filter.AvailableMaps[1].IsSelected);
        Assert.Equal(2, filter.AvailableMaps[1].Count);
        Assert.Equal(["enoch"], filter.GetSelectedMaps());
    }

    [Fact]
    public void ModSearchByACyrillicWordFindsOnlyModsWithThatWord()
    {
        List<ModInfo> mods = [new() { Name = "Базовое строительство", WorkshopId = 1 }, new() { Name = "Expansion Core", WorkshopId = 2 }];

        // WorkshopId is nullable, hence the "!".
        Assert.Equal([1ul], _service.FilterMods(mods, "строительство").Select(m => m.WorkshopId!.Value));
    }
}
