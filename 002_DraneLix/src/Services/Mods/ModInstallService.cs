/*
 * Installs a Workshop item by subscribing to it and then downloading it, and lets the whole
 * operation be cancelled. A single service-wide CancellationTokenSource is linked to each caller's
 * token, so either CancelCurrent or the caller can stop the install. The shared source is renewed
 * after it has been cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.Services.Steamworks;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Mods;

public class ModInstallService : IModInstallService, IDisposable
{
    private readonly ILogger<IModInstallService> _logger;
    private readonly ISteamWorkshopService _steamWorkshopService;
    private CancellationTokenSource _loadCts;

    public ModInstallService(ILogger<IModInstallService> logger, ISteamWorkshopService steamWorkshopService)
    {
        _logger = logger;
        _steamWorkshopService = steamWorkshopService;
        _loadCts = new CancellationTokenSource();
    }

    public async Task InstallAsync(ulong fileId, CancellationToken ct)
    {
        try
        {
            var cts = ResetCts();
            // The linked source fires when either the shared source or the caller's token is
            // cancelled. It is disposed when the method exits.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct);

            // 1. Подписка
            await _steamWorkshopService.SubscribeWorkshopItemAsync(fileId, linkedCts.Token);
            // The download starts only after the subscribe call has completed.
            await _steamWorkshopService.DownloadWorkshopItemAsync(fileId, linkedCts.Token);

        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged and passed on to the caller; cancellation is silent.
            _logger.LogError($"[InstallModAsync] {ex}");
            throw;
        }
    }

    public void CancelCurrent()
    {
        // Cancels every install that currently shares this source, not only the most recent one.
        _loadCts.Cancel();
    }

    private CancellationTokenSource ResetCts()
    {
        // Once a source is cancelled, it stays cancelled. Without this replacement, every install
        // after a CancelCurrent call would be cancelled at once.
        if (_loadCts.IsCancellationRequested)
        {
            _loadCts.Dispose();
            _loadCts = new CancellationTokenSource();
        }

        return _loadCts;
    }

    public void Dispose()
    {
        _loadCts.Cancel();
        _loadCts.Dispose();
    }
}
