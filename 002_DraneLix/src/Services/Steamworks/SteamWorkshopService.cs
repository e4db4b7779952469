using DraneLix.DTO;
using Microsoft.Extensions.Logging;
using Steamworks;
using UgcItem = Steamworks.Ugc.Item;

namespace DraneLix.Services.Steamworks;

/// <summary>
/// The Steam Workshop of the game through the Steam client library: item details, the user's
/// subscriptions, subscribe, download with progress and unsubscribe. Every Steam call needs the
/// SteamRuntime to be ready.
/// </summary>
public sealed class SteamWorkshopService : ISteamWorkshopService
{
    private readonly ILogger<ISteamWorkshopService> _logger;
    private readonly ISteamRuntime _steamRuntime;

    public SteamWorkshopService(uint appId, ILogger<ISteamWorkshopService> logger, ISteamRuntime steamRuntime)
    {
        AppId = appId;
        _logger = logger;
        _steamRuntime = steamRuntime;
    }

    public bool IsInitialized => _steamRuntime.IsReady && SteamClient.IsValid;

    public uint AppId { get; }

    public event EventHandler<DownloadProgressEventArgs>? DownloadProgress;

    public string GetPersonaName()
    {
        _steamRuntime.EnsureReady();
        return SteamClient.Name;
    }

    public ulong GetMySteamId()
    {
        _steamRuntime.EnsureReady();
        return SteamClient.SteamId.Value;
    }

    public string GetInstallDir()
    {
        _steamRuntime.EnsureReady();
        return SteamApps.AppInstallDir(AppId);
    }

    /// <summary>
    /// Null when the Workshop does not hold the item.
    /// </summary>
    public async Task<WorkshopItem?> GetWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default)
    {
        return (await GetWorkshopItemsByIdsAsync([publishedFileId], ct)).FirstOrDefault();
    }

    /// <summary>
    /// Only the items found are returned, so the list may be shorter than the ids.
    /// </summary>
    public async Task<List<WorkshopItem>> GetWorkshopItemsByIdsAsync(IEnumerable<ulong> publishedFileIds, CancellationToken ct = default)
    {
        _steamRuntime.EnsureReady();
        ct.ThrowIfCancellationRequested();
        var items = await SteamUGC.QueryFilesAsync(publishedFileIds);
        return items.Select(ToWorkshopItem).ToList();
    }

    public async Task<bool> SubscribeWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default)
    {
        _steamRuntime.EnsureReady();
        ct.ThrowIfCancellationRequested();
        var ok = await SteamUGC.SubscribeAsync(publishedFileId);
        _logger.LogInformation("Subscribe {Id}: {Ok}", publishedFileId, ok);
        return ok;
    }

    public async Task<bool> UnsubscribeWorkshopItemAsync(ulong publishedFileId)
    {
        _steamRuntime.EnsureReady();
        var ok = await SteamUGC.UnsubscribeAsync(publishedFileId);
        _logger.LogInformation("Unsubscribe {Id}: {Ok}", publishedFileId, ok);
        return ok;
    }

    /// <summary>
    /// Raises DownloadProgress while the item downloads, and once at the end with IsDownloading
    /// false and IsInstalled telling whether it worked (also when the download fails or is cancelled).
    /// </summary>
    public async Task<bool> DownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default)
    {
        var total = (await GetWorkshopItemAsync(publishedFileId, ct))?.FileSize ?? 0;
        var ok = false;
        try
        {
            ok = await SteamUGC.DownloadAsync(publishedFileId,
                progress => RaiseDownloadProgress(publishedFileId, (long)(progress * total), total, (int)(progress * 100), true, false),
                ct);
            _logger.LogInformation("Download {Id}: {Ok}", publishedFileId, ok);
            return ok;
        }
        finally
        {
            RaiseDownloadProgress(publishedFileId, ok ? total : 0, total, ok ? 100 : 0, false, ok);
        }
    }

    /// <summary>
    /// Nothing pauses a Workshop download through this service.
    /// </summary>
    public Task<bool> PauseDownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default) => Task.FromResult(false);

    public Task<bool> ResumeDownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default) => Task.FromResult(false);

    /// <summary>
    /// The user's subscribed items with their details, asked for batchSize ids at a time.
    /// </summary>
    public async Task<List<WorkshopItem>> GetLocalSubscriptionsWithDetailsAsync(int batchSize = 50, CancellationToken ct = default)
    {
        _steamRuntime.EnsureReady();
        var result = new List<WorkshopItem>();
        foreach (var batch in SteamUGC.GetSubscribedItems().Chunk(batchSize))
            result.AddRange(await GetWorkshopItemsByIdsAsync(batch, ct));
        return result;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private void RaiseDownloadProgress(ulong id, long downloaded, long total, int progress, bool isDownloading, bool isInstalled)
    {
        DownloadProgress?.Invoke(this, new DownloadProgressEventArgs
        {
            PublishedFileId = id,
            BytesDownloaded = downloaded,
            BytesTotal = total,
            Progress = progress,
            IsDownloading = isDownloading,
            IsInstalled = isInstalled,
        });
    }

    private static WorkshopItem ToWorkshopItem(UgcItem item) => new()
    {
        PublishedFileId = item.Id,
        Title = item.Title,
        Description = item.Description,
        Tags = item.Tags,
        TimeUpdated = item.Updated.ToLocalTime(),
        FileSize = item.SizeBytes,
        InstallDirectory = item.Directory,
        IsSubscribed = item.IsSubscribed,
        IsInstalled = item.IsInstalled,
        IsDownloading = item.IsDownloading,
        IsOutdated = item.NeedsUpdate,
        DownloadBytesDownloaded = item.DownloadBytesDownloaded,
        DownloadBytesTotal = item.DownloadBytesTotal,
    };
}
