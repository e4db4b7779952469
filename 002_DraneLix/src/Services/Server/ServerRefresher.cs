/*
 * Fills in ServerRefresherBase for a full refresh: it measures the server's ping, fetches current
 * server data from ApiServersService and puts the ping on that data before the base class stores
 * and broadcasts it.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.API;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace DraneLix.Services.Server;

public class ServerRefresher : ServerRefresherBase
{
    private readonly PingService _pingService;
    private readonly ApiServersService _apiServersService;

    public ServerRefresher(
        ILogger<IServerRefresher> logger,
        IUpdateServersContentService updateServersContentService,
        PingService pingService,
        ApiServersService apiServersService)
        : base(logger, updateServersContentService)
    {
        _pingService = pingService;
        _apiServersService = apiServersService;
    }

    protected override async Task<DayZServer?> ProcessRefresh(DayZServer server, CancellationToken ct)
    {
        // The ping is taken before the API call, so a slow API reply does not inflate it; if the
        // API returns null the measured ping is dropped.
        var ping = await _pingService.GetPingAsync(server.Ip, server.QueryPort, ct);
        var fresh = await _apiServersService.GetServerAsync(server.Address, ct);
        if (fresh is null) return null;
        fresh.Ping = ping;
        return fresh;
    }

    protected override DayZServer? ApplyToStore(string key, DayZServer fresh)
    {
        // The store's return value is passed back, and the base class falls back to fresh when it
        // is null.
        return _updateServersContentService.UpdateServerData(key, fresh);
    }
}
