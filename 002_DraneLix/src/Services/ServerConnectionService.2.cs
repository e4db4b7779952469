/*
 * Connects the user to a DayZ server after checking the server's Workshop mods against local
 * subscriptions. If no listed mod is missing, it records the address in history and launches the
 * game at once. Otherwise it remembers the server and opens the subscribe dialog with the missing
 * IDs. When the mod service raises DownloadsCompleted, it connects to the remembered server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraneLix.Servers;
using DraneLix.Services.Steamworks;

namespace DraneLix.Services;

public class ServerConnectionService
{
    private readonly DayZLaunchService _dayZLaunch;
    private readonly ServerHistoryStore _historyStore;
    private readonly SubscribeModsService _modsService;
    private readonly ServerHistoryService _serverHistory;
    private readonly ISteamWorkshopService _workshopService;
    private DayZServer _lastServer;


    public ServerConnectionService(ISteamWorkshopService workshopService, SubscribeModsService modsService,
        DayZLaunchService dayZLaunch, ServerHistoryStore historyStore, ServerHistoryService serverHistory)
    {
        _workshopService = workshopService;
        _dayZLaunch = dayZLaunch;
        _historyStore = historyStore;
        _serverHistory = serverHistory;
        _modsService = modsService;
        modsService.DownloadsCompleted += OnDownloadsCompleted;
    }

    public async Task ConnectToServer(DayZServer server)
    {
        if (server.Mods.Count == 0)
        {
            await Connect(server);
            return;
        }

        var missing = await GetMissingModIdsAsync(server.Mods);
        if (missing.Count == 0)
        {
            await Connect(server);
            return;
        }

        SetCurrentServer(server);
        _modsService.ShowSubscribeDialog(missing);
    }

    /// <summary>
    /// A mod counts as missing when it is not installed or is installed but still downloading;
    /// server mods without a WorkshopId are skipped. For example, IDs 1, 2 and 3, with 1 installed,
    /// 2 installed but downloading and 3 absent, give [2, 3].
    /// </summary>
    private async Task<List<ulong>> GetMissingModIdsAsync(List<ModInfo> serverMods)
    {
        // Every subscription is read, with details asked for 50 at a time.
        var allMods = await _workshopService.GetLocalSubscriptionsWithDetailsAsync(50);
        var localIds = allMods.Where(m => m.InstallDirectory != null).Select(m => m.PublishedFileId).ToHashSet();
        var downloadingIds = allMods.Where(m => m.IsDownloading).Select(m => m.PublishedFileId).ToHashSet();

        return serverMods
            .Where(m => m.WorkshopId.HasValue && (!localIds.Contains(m.WorkshopId.Value) || downloadingIds.Contains(m.WorkshopId.Value)))
            .Select(m => m.WorkshopId.Value)
            .ToList();
    }

    private void OnDownloadsCompleted(object sender, EventArgs e)
    {
        // The returned task is discarded. _lastServer is not cleared, so each later
        // DownloadsCompleted launches the same server again.
        if (_lastServer != null) _ = Connect(_lastServer);
    }

    private async Task Connect(DayZServer server)
    {
        // History is written before the launch, so the address is recorded even if the launch
        // fails.
        await _serverHistory.AddAsync(server.Address);
        _historyStore.Adresses.Add(server.Address);
        await _dayZLaunch.LaunchDayZ(server);
    }

    public void SetCurrentServer(DayZServer server)
    {
        _lastServer = server;
    }
}
