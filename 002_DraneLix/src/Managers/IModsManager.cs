/*
 * Contract for the workshop mod list: load or refresh it, install and delete items, look items up
 * by published id, list broken mods, and cancel work. Every async call defaults its cancellation
 * token. GetBrokenMods is synchronous. Dispose is declared again alongside IDisposable.
 */
using DraneLix.DTO;

namespace DraneLix.Managers;

public interface IModsManager : IDisposable
{
    bool IsLoading { get; }
    bool CanRun { get; }

    Task LoadMods(bool isRefresh, CancellationToken ct = default);
    Task<bool> Install(WorkshopItem item, CancellationToken ct = default);
    Task Delete(WorkshopItem item, CancellationToken ct = default);
    Task<WorkshopItem?> GetWorkshopItemAsync(ulong publishedFileId, CancellationToken ct = default);
    Task<List<WorkshopItem>> GetWorkshopItemsAsync(List<ulong> publishedFileId, CancellationToken ct = default);
    List<WorkshopItem> GetBrokenMods();
    Task Cancel(CancellationToken ct = default);
    void Dispose();
}
