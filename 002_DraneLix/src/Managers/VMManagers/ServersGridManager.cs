/*
 * Supports the home server grid by turning server lists into rows marked as favorite or previously
 * joined, filtering and sorting those rows, and working out per-row changes when refreshed server
 * data or favorites arrive. The favorites set in FavoriteServersStore is shared state:
 * SyncFavoritesAsync replaces it, ToggleFavoriteAsync edits it, and BuildRowsAsync reads it.
 * Initialize must run before FavoritesChanged is ever raised. The update methods return
 * descriptions of changes and leave applying them to the caller.
 */
using DraneLix.DTO;
using DraneLix.Services;
using DraneLix.Services.Filter;
using DraneLix.Services.stores;
using DraneLix.utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Managers.VMManagers;

/// <summary>
/// Owns the main background/data helpers for the home server grid.
/// </summary>
public sealed class ServersGridManager : IServersGridManager
{
    private readonly IFavoriteServersService _favoriteServers;
    private readonly FavoriteServersStore _favoriteServersStore;
    private readonly ServerFilterService _serverFilterService;
    private readonly ServerHistoryStore _historyStore;
    private readonly Microsoft.Extensions.Logging.ILogger<ServersGridManager> _logger;
    private readonly ServerConnectionService _serverConnectionService;
    /// <summary>
    /// Guards Initialize so the relay handler is attached only once; a second subscription would
    /// raise FavoritesChanged twice per change.
    /// </summary>
    private bool _initialized;

    public ServersGridManager(
        IFavoriteServersService favoriteServers,
        FavoriteServersStore favoriteServersStore,
        ServerFilterService serverFilterService,
        ServerHistoryStore historyStore,
        ServerConnectionService serverConnectionService,
        Microsoft.Extensions.Logging.ILogger<ServersGridManager> logger)
    {
        _favoriteServers = favoriteServers;
        _favoriteServersStore = favoriteServersStore;
        _serverFilterService = serverFilterService;
        _historyStore = historyStore;
        _serverConnectionService = serverConnectionService;
        _logger = logger;
    }

    /// <summary>
    /// Raised with this manager as sender and empty args whenever the favorites service reports a
    /// change, but only after Initialize has run.
    /// </summary>
    public event EventHandler? FavoritesChanged;

    public void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        _favoriteServers.Changed += (_, _) => FavoritesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies every scalar setting, turning a null FilterText into an empty string, but copies only
    /// the selected entries of the map, region and version lists as new items marked selected, so
    /// unselected options are absent from the copy.
    /// </summary>
    public Filter CloneFilter(Filter source)
    {
        var clone = new Filter
        {
            AntiCheat = source.AntiCheat,
            Favourite = source.Favourite,
            FilterText = source.FilterText ?? string.Empty,
            FirstPerson = source.FirstPerson,
            Joined = source.Joined,
            LowPing = source.LowPing,
            Modded = source.Modded,
            NotFull = source.NotFull,
            Official = source.Official,
            Online = source.Online,
            Password = source.Password,
            SelectedMap = source.SelectedMap,
            SelectedRegion = source.SelectedRegion,
            SelectedVersion = source.SelectedVersion,
            ThirdPerson = source.ThirdPerson,
            MaxPing = source.MaxPing
        };

        foreach (var item in source.AvailableMaps.Where(x => x.IsSelected))
            clone.AvailableMaps.Add(new FilterItem(item.Name, true, item.Count));
        foreach (var item in source.AvailableRegions.Where(x => x.IsSelected))
            clone.AvailableRegions.Add(new FilterItem(item.Name, true, item.Count));
        foreach (var item in source.AvailableVersions.Where(x => x.IsSelected))
            clone.AvailableVersions.Add(new FilterItem(item.Name, true, item.Count));

        return clone;
    }

    /// <summary>
    /// Reloads favorites from the service, replaces the store's set with them, then returns only
    /// the cached rows whose Favorite flag disagrees with the new set. If loading fails, it logs a
    /// warning and returns no updates along with the store's previous set.
    /// </summary>
    public async Task<FavoriteSyncResult> SyncFavoritesAsync(IReadOnlyDictionary<string, ServerRow> rowCache)
    {
        HashSet<string> favoriteAddresses;
        try
        {
            favoriteAddresses = await _favoriteServers.GetAllAsync();
            _favoriteServersStore.Favorites = favoriteAddresses;
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync favorite servers");
            return new FavoriteSyncResult(Array.Empty<ServerRowFavoriteUpdate>(), _favoriteServersStore.Favorites);
        }

        var updates = new List<ServerRowFavoriteUpdate>();
        foreach (var row in rowCache.Values)
        {
            var address = row.Server?.Address;
            // Rows without a usable address cannot match a favorite and are left unchanged.
            if (string.IsNullOrWhiteSpace(address))
                continue;

            var isFavorite = favoriteAddresses.Contains(address);
            if (row.Favorite == isFavorite)
                continue;

            updates.Add(new ServerRowFavoriteUpdate(row, isFavorite));
        }

        return new FavoriteSyncResult(updates, favoriteAddresses);
    }

    /// <summary>
    /// Blank addresses are ignored. The service is updated before the in-memory store, so if the
    /// service call throws, the store keeps its old state.
    /// </summary>
    public async Task ToggleFavoriteAsync(string address, bool isFavorite)
    {
        if (string.IsNullOrWhiteSpace(address))
            return;

        if (isFavorite)
        {
            await _favoriteServers.AddAsync(address);
            _favoriteServersStore.Favorites.Add(address);
            return;
        }

        await _favoriteServers.RemoveAsync(address);
        _favoriteServersStore.Favorites.Remove(address);
    }

    public async Task JoinServerAsync(DayZServer server)
    {
        await _serverConnectionService.ConnectToServer(server);
    }

    public async Task<ServerRowsBuildResult> BuildRowsAsync(
        IEnumerable<DayZServer> servers,
        Filter filterSnapshot, IProgress<int>? progress,
        CancellationToken token)
    {
        // Favorites and join history are read once, so every row in this build reflects the state
        // at the start of the call.
        var favorites = _favoriteServersStore.Favorites;
        var joinedSet = _historyStore.Adresses;
        // Materialised so the input is enumerated once and the row list can be presized.
        var serverList = servers.ToList();

        var rows = new List<ServerRow>(serverList.Count);
        var processed = 0;

        foreach (var server in serverList)
        {
            // Cancellation is checked before each server; cancelling throws
            // OperationCanceledException and no partial result is returned.
            token.ThrowIfCancellationRequested();

            var isFavorite = favorites.Contains(server.Address);
            var isJoined = joinedSet.Contains(server.Address);
            var row = new ServerRow();
            await row.InitAsync(server, isFavorite, isJoined);
            rows.Add(row);

            processed++;
            // Progress is reported every 100 rows: 250 servers report 100 and 200 only, and a
            // final count is reported only when the total is a multiple of 100.
            if (processed % 100 == 0)
            {
                progress?.Report(processed);
            }
        }

        // The result carries the full row list as well as the filtered subset, so FilterRowsAsync
        // can later refilter the full list without rebuilding the rows.
        var filtered = await _serverFilterService.FilterServersAsync(rows, filterSnapshot);
        return new ServerRowsBuildResult(rows, filtered.ToList());
    }

    public async Task<IReadOnlyList<ServerRow>> FilterRowsAsync(
        IEnumerable<ServerRow> rows,
        Filter filterSnapshot)
    {
        var filtered = await _serverFilterService.FilterServersAsync(rows, filterSnapshot);
        return filtered.ToList();
    }

    /// <summary>
    /// Chooses an ordering by column name; an unknown name keeps the input order. LINQ ordering is
    /// stable, so tied rows keep their input order, and ToList forces the sort to run once.
    /// </summary>
    public IReadOnlyList<ServerRow> SortRows(IEnumerable<ServerRow> rows, string propertyName, bool isSortAscending)
    {
        Func<IEnumerable<ServerRow>, IEnumerable<ServerRow>> comparer = propertyName switch
        {
            "Name" => items => isSortAscending
                ? items.OrderBy(s => s.Name)
                : items.OrderByDescending(s => s.Name),
            "Map" => items => isSortAscending
                ? items.OrderBy(s => s.Map)
                : items.OrderByDescending(s => s.Map),
            "Region" => items => isSortAscending
                ? items.OrderBy(s => s.Region)
                : items.OrderByDescending(s => s.Region),
            "Time" => items => isSortAscending
                ? items.Select(r => new { Row = r, Key = GetServerTimeSortKey(r) })
                    .OrderBy(x => x.Key.MissingTime)
                    .ThenBy(x => x.Key.PhaseOrder)
                    .ThenBy(x => x.Key.Offset)
                    .Select(x => x.Row)
                : items.Select(r => new { Row = r, Key = GetServerTimeSortKey(r) })
                    .OrderBy(x => x.Key.MissingTime)
                    .ThenByDescending(x => x.Key.PhaseOrder)
                    .ThenByDescending(x => x.Key.Offset)
                    .Select(x => x.Row),
            "Players" => items => isSortAscending
                ? items.OrderBy(s => s.Server.Players)
                : items.OrderByDescending(s => s.Server.Players),
            "Ping" => items =>
            {
                var sorted = items.Select(r =>
                {
                    // A ping of zero or less counts as missing. Missing rows sort last in both
                    // directions because Missing is always ordered ascending, and the extreme key
                    // also places them after real values in the key order.
                    var missing = r.Ping <= 0;
                    var key = missing
                        ? (isSortAscending ? int.MaxValue : int.MinValue)
                        : r.Ping;
                    return new { Row = r, Missing = missing, Key = key };
                });

                return isSortAscending
                    ? sorted.OrderBy(x => x.Missing).ThenBy(x => x.Key).Select(x => x.Row)
                    : sorted.OrderBy(x => x.Missing).ThenByDescending(x => x.Key).Select(x => x.Row);
            },
            "Version" => items => isSortAscending
                ? items.OrderBy(s => s.Version)
                : items.OrderByDescending(s => s.Version),
            "HasPassword" => items => isSortAscending
                ? items.OrderBy(s => s.Server.PasswordRequired)
                : items.OrderByDescending(s => s.Server.PasswordRequired),
            "Favorite" => items => isSortAscending
                ? items.OrderBy(s => s.Favorite)
                : items.OrderByDescending(s => s.Favorite),
            _ => items => items
        };

        return comparer(rows).ToList();
    }

    public ServerRowsDataUpdateResult BuildRowUpdates(
        IEnumerable<DayZServer> updatedServers,
        IReadOnlyDictionary<string, ServerRow> rowCache)
    {
        var updates = new List<ServerRowDataUpdate>();
        var matchedCount = 0;
        var missingRowCount = 0;

        foreach (var updatedServer in updatedServers)
        {
            var address = $"{updatedServer.Ip}:{updatedServer.QueryPort}";
            if (!rowCache.TryGetValue(address, out var existingRow))
            {
                missingRowCount++;
                continue;
            }

            // An unmeasured ping becomes -1, a non-positive value of the kind the Ping sort treats
            // as missing.
            var ping = updatedServer.Ping ?? -1;
            updates.Add(new ServerRowDataUpdate(
                existingRow,
                ping,
                updatedServer.MaxPlayers,
                updatedServer.Players,
                updatedServer.PlayerQueue,
                updatedServer.Tags));
            matchedCount++;
        }

        return new ServerRowsDataUpdateResult(updates, matchedCount, missingRowCount);
    }

    /// <summary>
    /// Builds a time sort key: unparseable times are flagged as missing; otherwise the key is the
    /// phase (day 0, night 1) and the time elapsed since that phase began.
    /// </summary>
    private static (bool MissingTime, int PhaseOrder, TimeSpan Offset) GetServerTimeSortKey(ServerRow row)
    {
        if (!ServerTimeOfDay.TryParseServerTime(row.Server.Time, out var serverTime))
        {
            return (true, 0, TimeSpan.Zero);
        }

        var dayStart = ServerTimeOfDay.DayStart;
        var nightStart = ServerTimeOfDay.NightStart;
        // When day starts after night on the clock, the day phase wraps past midnight, so
        // membership becomes an either-or test instead of a range.
        var isDay = dayStart <= nightStart
            ? serverTime >= dayStart && serverTime < nightStart
            : serverTime >= dayStart || serverTime < nightStart;
        var phaseStart = isDay ? dayStart : nightStart;

        var offset = serverTime - phaseStart;
        // Night that began the previous evening yields a negative offset. For example, if night
        // started at 20:00, a time of 02:00 gives -18 hours, and adding 24 hours gives 6 hours
        // into the night.
        if (offset < TimeSpan.Zero)
        {
            offset += TimeSpan.FromHours(24);
        }

        return (false, isDay ? 0 : 1, offset);
    }
}
