/*
 * Async contract for Steam Workshop items of one app, with persona name, Steam id and install
 * directory read synchronously. Single lookups may return null, while batch lookups return lists.
 * Subscribe, download, pause and resume report success as a bool. Progress is raised through
 * DownloadProgress, and disposal is asynchronous.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Steamworks;

public interface ISteamWorkshopService : IAsyncDisposable
{
    bool IsInitialized { get; }
    uint AppId { get; }

    event EventHandler<DownloadProgressEventArgs>? DownloadProgress;

    string GetPersonaName();
    ulong GetMySteamId();
    string GetInstallDir();

    Task<WorkshopItem?> GetWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);
    Task<List<WorkshopItem>> GetWorkshopItemsByIdsAsync(IEnumerable<ulong> publishedFileIds, CancellationToken ct = default);

    Task<bool> SubscribeWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other item operations, this one takes no cancellation token.
    /// </summary>
    Task<bool> UnsubscribeWorkshopItemAsync(ulong publishedFileId);
    Task<bool> DownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);
    Task<bool> PauseDownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);
    Task<bool> ResumeDownloadWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);

    Task<List<WorkshopItem>> GetLocalSubscriptionsWithDetailsAsync(int batchSize = 50, CancellationToken ct = default);
}
