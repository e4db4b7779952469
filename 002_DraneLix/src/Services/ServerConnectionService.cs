/*
 * Decides how a join request for a DayZ server proceeds by comparing the server's Workshop mods
 * with the local Steam subscriptions. It either launches straight away or remembers the server and
 * opens the subscribe dialog for the missing mods. When SubscribeModsService later raises
 * DownloadsCompleted, the remembered server is joined. Joining asks for a password when needed,
 * records the address in history, marks the server as launched and starts the game.
 */
using DraneLix.DTO;
using DraneLix.Services.Dayz;
using DraneLix.Services.Steamworks;
using DraneLix.Services.stores;
using DraneLix.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraneLix.Services;

public class ServerConnectionService
{

    /// <summary>
    /// Set only through SetCurrentServer; OnDownloadsCompleted reads it to pick the server to join.
    /// </summary>
    private DayZServer? _lastServer;
    public DayZServer? CurrentServer => _lastServer;
    private readonly DayZLaunchService _dayZLaunch;
    private readonly ServerHistoryStore _historyStore;
    private readonly ServerStore _serverStore;
    private readonly SubscribeModsService _modsService; 
    private readonly ServerHistoryService _serverHistory;
    private readonly ISteamWorkshopService _workshopService;
    public ServerConnectionService(
        ISteamWorkshopService workshopService,
        SubscribeModsService modsService,
        DayZLaunchService dayZLaunch,
        ServerHistoryStore historyStore,
        ServerHistoryService serverHistory,
        ServerStore serverStore)
    {
        _workshopService = workshopService;
        _dayZLaunch = dayZLaunch;
        _historyStore = historyStore;
        _serverStore = serverStore;
        _serverHistory = serverHistory;
        _modsService = modsService;

        // The subscription keeps this instance reachable from modsService for as long as that
        // service lives.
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
    /// A mod counts as missing when it has a Workshop id and is either not installed or still
    /// downloading; mods without an id are ignored. Example: server mods 1, 2 and 3, with 1 and 2
    /// installed and 2 still downloading, give [2, 3].
    /// </summary>
    private async Task<List<ulong>> GetMissingModIdsAsync(List<ModInfo> serverMods)
    {
        var localItems = await _workshopService.GetLocalSubscriptionsWithDetailsAsync();
        var localIds = localItems
            .Where(m => m.InstallDirectory != null)
            .Select(m => m.PublishedFileId)
            .ToHashSet();
        var downloadingIds = localItems
            .Where(m => m.IsDownloading)
            .Select(m => m.PublishedFileId)
            .ToHashSet();

        return serverMods
            .Where(m => m.WorkshopId.HasValue &&
                        (!localIds.Contains(m.WorkshopId.Value) || downloadingIds.Contains(m.WorkshopId.Value)))
            .Select(m => m.WorkshopId!.Value)
            .ToList();
    }

    private void OnDownloadsCompleted(object? sender, EventArgs e)
    {
        // The task from Connect is discarded rather than awaited.
        if (_lastServer != null)
            _ = Connect(_lastServer);
    }

    /// <summary>
    /// A server that needs a password asks for it first; cancelling the window cancels the join.
    /// The address goes into the database and the in-memory store before the game launches.
    /// </summary>
    private async Task Connect(DayZServer server)
    {
        string? password = null;
        if (server.PasswordRequired)
        {
            var passwordWindow = new ServerPasswordWindow(server);
            if (passwordWindow.ShowDialog() != true)
                return;
            password = passwordWindow.Password;
        }

        _historyStore.Adresses.Add(server.Address);
        await _serverHistory.AddAsync(server.Address);
        _serverStore.LaunchedServer = server;
        await _dayZLaunch.LaunchDayZ(server, password);
    }

    public void SetCurrentServer(DayZServer server)
    {
        _lastServer = server;
    }
}
