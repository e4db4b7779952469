using System.Net;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.Dayz;
using DraneLix.Services.db;
using DraneLix.Services.modsPath;
using DraneLix.Services.Steamworks;
using DraneLix.Services.stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

/// <summary>
/// A dzal:// address that is not in the loaded list: ForceConnectService asks the API for it and
/// for its neighbouring ports, and hands the server it finds to ServerConnectionService. Its mod is
/// not on the Steam stand-in, so the connection service remembers the server and opens the
/// subscribe dialog, where WPF begins and this test ends.
/// </summary>
[Collection("Steam")]
public class ForceConnectTests : IDisposable
{
    private const uint AppId = 221100;

    private readonly string _steam = Directory.CreateTempSubdirectory("steam-state").FullName;
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-connect").FullName;
    private readonly SteamRuntime _runtime = new(AppId, 480, NullLogger<ISteamRuntime>.Instance);
    private readonly List<string> _requests = [];
    private readonly ServerConnectionService _connection;
    private readonly ForceConnectService _forceConnect;

    public ForceConnectTests()
    {
        File.WriteAllText(Path.Combine(_steam, "apps.txt"), $"{AppId}\n");
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", _steam);
        _runtime.StartAsync(CancellationToken.None).Wait();

        var workshop = new SteamWorkshopService(AppId, NullLogger<ISteamWorkshopService>.Instance, _runtime);
        var settings = new SettingsStore();
        _connection = new ServerConnectionService(workshop,
            new SubscribeModsService(new ServiceCollection().BuildServiceProvider()),
            new DayZLaunchService(settings, workshop, new ModsPathService(settings, workshop), new DayZLogsCleaner()),
            new ServerHistoryStore(), new ServerHistoryService(new ServerHistorySqliteRepository(Path.Combine(_dir, "launcher.db"))),
            new ServerStore());
        var api = new HttpClient(new ServerApi(_requests)) { BaseAddress = new Uri("http://api.test/") };
        _forceConnect = new ForceConnectService(_connection, new ServerStore(), new ApiServersService(api));
    }

    public void Dispose()
    {
        _runtime.DisposeAsync().AsTask().Wait();
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", null);
        Directory.Delete(_steam, true);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task AGamePortAddressIsFoundThroughTheQueryPortAndHandedOn()
    {
        // Ends in the subscribe dialog, whose WPF assembly the test host lacks.
        await Record.ExceptionAsync(() => _forceConnect.ForceConnect("10.0.0.5:2302"));

        Assert.Equal(["/servers/10.0.0.5:2302", "/servers/10.0.0.5:2303"], _requests);
        Assert.Equal("10.0.0.5:2303", _connection.CurrentServer?.Address);
        Assert.Equal((ushort)2302, _connection.CurrentServer?.GamePort);
    }

    [Fact]
    public async Task AnAddressTheApiDoesNotKnowIsRefused()
    {
        var error = await Assert.ThrowsAsync<ArgumentException>(() => _forceConnect.ForceConnect("10.0.0.7:2402"));

        Assert.Equal("Server not found", error.Message);
        Assert.Equal(3, _requests.Count);
        Assert.Null(_connection.CurrentServer);
    }

    /// <summary>Knows one server: query port 2303, game port 2302, one Workshop mod.</summary>
    private sealed class ServerApi(List<string> requests) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
            requests.Add(path);
            return Task.FromResult(path == "/servers/10.0.0.5:2303"
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("""
                        {"addr":"10.0.0.5:2303","gameport":2302,"name":"Chernarus",
                         "detailedInfo":{"mods":[{"id":1559212036,"title":"CF"}]}}
                        """)
                }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
