/*
 * The tests run SteamWorkshopService over a SteamRuntime whose Steam state is a temporary folder
 * of files. That folder is named by DRANELIX_STEAM_STUB_DIR, which must be set before StartAsync;
 * clearing it makes the runtime start as if Steam were not running. The install test writes an
 * item into the folder, subscribes, downloads and unsubscribes it, and checks the progress events
 * and the installed files.
 */
using DraneLix.Services.Mods;
using DraneLix.Services.Steamworks;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

/// <summary>
/// The Workshop service over the Steam stand-in, whose state folder DRANELIX_STEAM_STUB_DIR points at.
/// The Steam client is process-wide, so these tests run one at a time.
/// </summary>
[Collection("Steam")]
public class SteamWorkshopTests : IDisposable
{
    private const uint AppId = 221100;
    private const ulong ModId = 1559212036;

    private readonly string _steam = Directory.CreateTempSubdirectory("steam-state").FullName;
    /// <summary>
    /// Built for each test but started inside the test, after the environment is set up.
    /// </summary>
    private readonly SteamRuntime _runtime = new(AppId, 480, NullLogger<ISteamRuntime>.Instance);

    public void Dispose()
    {
        // The runtime is disposed before its state folder is deleted.
        _runtime.DisposeAsync().AsTask().Wait();
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", null);
        Directory.Delete(_steam, true);
    }

    [Fact]
    public async Task SubscribeAndDownloadInstallsTheItemAndUnsubscribeRemovesIt()
    {
        File.WriteAllText(Path.Combine(_steam, "apps.txt"), $"{AppId}\n");
        // An item lives under workshop/catalog/<app id>/<item id>, with item.json as its details
        // and content as its files.
        var item = Directory.CreateDirectory(Path.Combine(_steam, "workshop", "catalog", $"{AppId}", $"{ModId}"));
        File.WriteAllText(Path.Combine(item.FullName, "item.json"),
            """{"title":"@CF","description":"Community Framework","tags":["Mod"],"updated":"2024-05-01T00:00:00Z"}""");
        var pbo = Path.Combine(item.FullName, "content", "Addons", "cf.pbo");
        Directory.CreateDirectory(Path.GetDirectoryName(pbo)!);
        // 300,000 bytes cycling 0 to 255 are large enough for the download to report a partial
        // step, and varied enough for the byte comparison below to catch a wrong copy.
        File.WriteAllBytes(pbo, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", _steam);

        await _runtime.StartAsync(CancellationToken.None);
        Assert.True(_runtime.IsReady);
        Assert.Equal(SteamStartupGate.Ok, _runtime.GetStartupGate());

        // The handler is attached before subscribing, so every progress event is collected.
        var workshop = new SteamWorkshopService(AppId, NullLogger<ISteamWorkshopService>.Instance, _runtime);
        var progress = new List<DownloadProgressEventArgs>();
        workshop.DownloadProgress += (_, e) => progress.Add(e);

        Assert.True(await workshop.SubscribeWorkshopItemAsync(ModId));
        Assert.True(await workshop.DownloadWorkshopItemAsync(ModId));

        Assert.Contains(progress, e => e.IsDownloading && e.BytesDownloaded > 0 && e.BytesDownloaded < 300_000);
        var last = progress[^1];
        // The last event must report the finished install at 100 with the full size.
        Assert.True(last is { IsDownloading: false, IsInstalled: true, Progress: 100, BytesTotal: 300_000 });

        var mod = Assert.Single(await workshop.GetLocalSubscriptionsWithDetailsAsync());
        Assert.Equal("@CF", mod.Title);
        Assert.True(mod.IsItemReady);
        // The item's content folder is copied so that Addons sits directly under the install
        // directory.
        Assert.Equal(File.ReadAllBytes(pbo), File.ReadAllBytes(Path.Combine(mod.InstallDirectory!, "Addons", "cf.pbo")));

        Assert.True(await workshop.UnsubscribeWorkshopItemAsync(ModId));
        Assert.Empty(await workshop.GetLocalSubscriptionsWithDetailsAsync());
        // Unsubscribing removes the installed files as well as the subscription.
        Assert.False(Directory.Exists(mod.InstallDirectory));
    }

    [Fact]
    public async Task WithSteamNotRunningTheRuntimeIsNotReady()
    {
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", null);
        await _runtime.StartAsync(CancellationToken.None);

        Assert.False(_runtime.IsReady);
        Assert.Equal(SteamStartupGate.SteamNotRunning, _runtime.GetStartupGate());
    }

    [Fact]
    public async Task AnInstallWithSteamNotRunningFails()
    {
        Environment.SetEnvironmentVariable("DRANELIX_STEAM_STUB_DIR", null);
        await _runtime.StartAsync(CancellationToken.None);
        var workshop = new SteamWorkshopService(AppId, NullLogger<ISteamWorkshopService>.Instance, _runtime);
        var installer = new ModInstallService(NullLogger<IModInstallService>.Instance, workshop);

        // With the runtime not ready, InstallAsync fails with InvalidOperationException instead of
        // returning a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(ModId, CancellationToken.None));
    }
}
