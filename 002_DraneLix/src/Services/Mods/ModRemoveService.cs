/*
 * Removes a Workshop mod in two steps: it unsubscribes from the item, then deletes the local
 * install folder. Cancellation is checked before and after the unsubscribe. Both cancellation and
 * failure are logged and rethrown to the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.Services.Steamworks;
using DraneLix.utils;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Mods;

public sealed class ModRemoveService : IModRemoveService
{
    private readonly ILogger<ModRemoveService> _logger;
    private readonly ISteamWorkshopService _steamWorkshopService;

    public ModRemoveService(ILogger<ModRemoveService> logger, ISteamWorkshopService steamWorkshopService)
    {
        _logger = logger;
        _steamWorkshopService = steamWorkshopService;
    }

    public async Task RemoveAsync(ulong publishedFileId, string installDir, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            _logger.LogInformation("[ModRemoveService] Unsubscribing {Id}", publishedFileId);
            // No token is passed here, so once the unsubscribe starts it runs to completion. The
            // check after it then prevents the folder deletion.
            await _steamWorkshopService.UnsubscribeWorkshopItemAsync(publishedFileId).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();

            // A blank path or a folder that no longer exists skips deletion but still counts as a
            // successful removal.
            if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                DirectoryUtils.TryDeleteDirectory(installDir, true);

            _logger.LogInformation("[ModRemoveService] Removed {Id}", publishedFileId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("[ModRemoveService] Cancelled remove {Id}", publishedFileId);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ModRemoveService] Remove failed {Id}", publishedFileId);
            throw;
        }
    }
}
