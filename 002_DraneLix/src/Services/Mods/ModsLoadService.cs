/*
 * Returns the user's subscribed Workshop items with their details, but only while the Steam
 * runtime reports it is ready. When it is not ready, the call fails with a SystemException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.DTO;
using DraneLix.Services.stores;
using DraneLix.Services.Steamworks;

namespace DraneLix.Services.Mods;

public class ModsLoadService : IModsLoadService
{
    private readonly ISteamRuntime _steamRuntime;

    private readonly ISteamWorkshopService _steamWorkshopService;

    public ModsLoadService(ISteamWorkshopService steamWorkshopService,
        ISteamRuntime steamRuntime,
        ModStore modStore
        )
    {
        _steamWorkshopService = steamWorkshopService;
        _steamRuntime = steamRuntime;
    }

    public async Task<List<WorkshopItem>> LoadAsync(CancellationToken ct)
    {
        if (!_steamRuntime.IsReady)
            throw new SystemException("Steam is not connected");

        // The fixed argument 50 is passed through to the Workshop service as given.
        return await _steamWorkshopService.GetLocalSubscriptionsWithDetailsAsync(50, ct);
    }
}
