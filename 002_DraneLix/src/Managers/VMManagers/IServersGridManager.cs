/*
 * Contract behind the server grid. It builds rows from servers against a filter snapshot, with
 * progress and cancellation. It filters and sorts rows, and turns updated servers into row updates
 * against a row cache keyed by string. It also syncs and toggles favorites, clones filters and
 * joins a server.
 */
using DraneLix.DTO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Managers.VMManagers;

public interface IServersGridManager
{
    event EventHandler? FavoritesChanged;
    void Initialize();

    Filter CloneFilter(Filter source);

    Task<FavoriteSyncResult> SyncFavoritesAsync(IReadOnlyDictionary<string, ServerRow> rowCache);
    Task ToggleFavoriteAsync(string address, bool isFavorite);

    Task JoinServerAsync(DayZServer server);

    Task<ServerRowsBuildResult> BuildRowsAsync(
        IEnumerable<DayZServer> servers,
        Filter filterSnapshot,
        IProgress<int> progress,
        CancellationToken token);

    Task<IReadOnlyList<ServerRow>> FilterRowsAsync(
        IEnumerable<ServerRow> rows,
        Filter filterSnapshot);

    /// <summary>
    /// Unlike building and filtering, sorting is synchronous; it takes the property name as text
    /// and a direction flag.
    /// </summary>
    IReadOnlyList<ServerRow> SortRows(
        IEnumerable<ServerRow> rows,
        string propertyName,
        bool isSortAscending);

    ServerRowsDataUpdateResult BuildRowUpdates(
        IEnumerable<DayZServer> updatedServers,
        IReadOnlyDictionary<string, ServerRow> rowCache);
}
