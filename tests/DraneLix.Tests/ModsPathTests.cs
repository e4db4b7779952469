/*
 * Builds a Steam state folder under a temporary directory with catalog entries, content folders
 * and a subscription list. It points the runtime at that folder through DRANELIX_STEAM_STUB_DIR,
 * starts it, and wires ModsPathService to a SteamWorkshopService and a SettingsStore. The tests
 * expect installed Workshop mods to be linked under the game folder's "!dzal" directory, named "@"
 * plus the Workshop title. Enabled AdditionalMods follow those links, with a DisabledLocalMods
 * entry matching regardless of case.
 */
using DraneLix.DTO;
using DraneLix.Services.modsPath;
using DraneLix.Services.Steamworks;
using DraneLix.Services.stores;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

/// <summary>
/// The -mod list of a launch: ModsPathService over the Workshop service and the Steam stand-in, whose
/// state folder holds an installed "CF", an installed "Dabs: Framework." and a subscribed "Trader"
/// that is not downloaded yet.
/// </summary>
[Collection("Steam")]
public class ModsPathTests : IDisposable
{
    private const uint AppId = 221100;
    /// <summary>
    /// Cf and Dabs are installed and Trader is not; only Cf and Trader are subscribed. The second
    /// test relies on this exact mix.
    /// </summary>
    private const ulong Cf = 1559212036, Dabs = 2545327648, Trader = 1590841260;

    /// <summary>
    /// Each test gets a fresh instance and so its own pair of temporary folders, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _steam = Directory.CreateTempSubdirectory("steam-state").FullName;
    private readonly string _game = Directory.CreateTempSubdirectory("dayz-game").FullName;
    private readonly SteamRuntime _runtime = new(AppId, 480, NullLogger<ISteamRuntime>.Instance);
    private readonly SettingsStore _settingsStore = new() { Settings = new Settings() };
    private readonly ModsPathService _modsPath;

    public ModsPathTests()
    {
        // apps.txt lists the app id, one per line.
        File.WriteAllText(Path.Combine(_steam, "apps.txt"), $"{AppId}\n");
        AddMod(Cf, "CF", installed: true);
        AddMod(Dabs, "Dabs: Framework.", installed: true);
        AddMod(Trader, "Trader", installed: false);
        Directory.CreateDirectory(Path.Combine(_steam, "workshop", "subscriptions"));
        // The subscription file holds one id per line and lists only Cf and Trader, so Dabs is
        // installed but not subscribed.
        File.WriteAllLines(Path.Combine(_steam, "workshop", "subscriptions", $"{AppId}.txt"), [$"{Cf}", $"{Trader}"]);
        // The variable must be set before StartAsync so that the runtime reads this test's folder.
        // It is process-wide, which is why the class sits in the "Steam" collection and does not
        // run beside other classes in it.
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", _steam);
        // The constructor cannot await, so it blocks until the runtime has started.
        _runtime.StartAsync(CancellationToken.None).Wait();

        var workshop = new SteamWorkshopService(AppId, NullLogger<ISteamWorkshopService>.Instance, _runtime);
        _modsPath = new ModsPathService(_settingsStore, workshop);
        // Settings saves put a new object into the store; the service must read the current one.
        var settings = new Settings { GameClientPath = _game };
        settings.AdditionalMods.Add("/mods/@Local");
        settings.AdditionalMods.Add("/mods/@Off");
        // Differs from "/mods/@Off" only in case, yet the first test expects it to disable that
        // entry.
        settings.DisabledLocalMods.Add("/MODS/@off");
        _settingsStore.Settings = settings;
    }

    public void Dispose()
    {
        _runtime.DisposeAsync().AsTask().Wait();
        // Clears the variable so that a later runtime in the same process does not read a folder
        // that is about to be deleted.
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", null);
        Directory.Delete(_steam, true);
        Directory.Delete(_game, true);
    }

    [Fact]
    public async Task ServerModsAreLinkedUnderTheGameFolderAndEnabledAdditionalModsFollow()
    {
        // The third mod has no WorkshopId, and it does not appear in the expected list.
        var server = new DayZServer();
        server.Mods.Add(new ModInfo { Name = "@CF", WorkshopId = Cf });
        server.Mods.Add(new ModInfo { Name = "Dabs", WorkshopId = Dabs });
        server.Mods.Add(new ModInfo { Name = "server side, no workshop id" });

        var paths = await _modsPath.GetModsPaths(server);

        var cf = Path.Combine(_game, "!dzal", "@CF");
        // The link name comes from the Workshop title "Dabs: Framework.", not from the server's
        // "Dabs". The colon becomes an underscore and the trailing dot is dropped.
        var dabs = Path.Combine(_game, "!dzal", "@Dabs_ Framework");
        Assert.Equal([cf, dabs, "/mods/@Local"], paths);
        // The link resolves to the mod's folder under workshop/content.
        Assert.Equal(Installed(Cf), Directory.ResolveLinkTarget(cf, false)!.FullName);
        // Reading mod.cpp through the link returns the id that AddMod wrote, so the link reaches
        // the installed files.
        Assert.Equal($"{Dabs}", File.ReadAllText(Path.Combine(dabs, "mod.cpp")));
    }

    [Fact]
    public async Task AModNotInstalledStopsAServerLaunchAndIsLeftOutWithoutAServer()
    {
        var server = new DayZServer();
        server.Mods.Add(new ModInfo { Name = "Trader", WorkshopId = Trader });

        // Trader is subscribed but has no content folder, so a server that needs it cannot be
        // linked.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => _modsPath.GetModsPaths(server));
        Assert.Equal("No mod target path for link.", error.Message);

        // With no server, the list holds subscribed mods that are installed: Cf. Trader is skipped
        // as not downloaded, and Dabs is skipped as not subscribed.
        Assert.Equal([Path.Combine(_game, "!dzal", "@CF"), "/mods/@Local"], await _modsPath.GetModsPaths());
    }

    private string Installed(ulong id) => Path.Combine(_steam, "workshop", "content", $"{AppId}", $"{id}");

    private void AddMod(ulong id, string title, bool installed)
    {
        var item = Directory.CreateDirectory(Path.Combine(_steam, "workshop", "catalog", $"{AppId}", $"{id}"));
        // The $$ raw string keeps single braces literal for the JSON. The title is inserted
        // unescaped, which works because none of the titles here contain a quote.
        File.WriteAllText(Path.Combine(item.FullName, "item.json"), $$"""{"title":"{{title}}"}""");
        if (!installed) return;
        Directory.CreateDirectory(Installed(id));
        File.WriteAllText(Path.Combine(Installed(id), "mod.cpp"), $"{id}");
    }
}
