/*
 * Filters ServerRow and ModInfo lists. Text searches use Lucene indexes that are rebuilt from the
 * input list on every call. Separate locks for the server and mod indexes make each
 * rebuild-then-search pair atomic, since the Async wrappers run on pool threads and calls can
 * overlap. Selected maps, regions and versions are built into case-insensitive sets once, before
 * servers are scanned.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Filter;

public class ServerFilterService
{
    private readonly LuceneServerModIndexService _luceneServerModService;
    private readonly LuceneServerIndexService _luceneServerService;
    private readonly object _modIndexLock = new();
    private readonly object _serverIndexLock = new();

    public ServerFilterService(
        LuceneServerModIndexService luceneServerModService,
        LuceneServerIndexService luceneServerService)
    {
        _luceneServerModService = luceneServerModService;
        _luceneServerService = luceneServerService;
    }

    public List<ServerRow> Filter(IEnumerable<ServerRow> allServers, DTO.Filter filter)
    {
        var serversList = allServers.ToList();

        HashSet<string>? foundIds = null;
        if (!string.IsNullOrWhiteSpace(filter.FilterText))
            lock (_serverIndexLock)
            {
                // The index is rebuilt from exactly this list before searching, so hits refer to
                // the rows passed in. The lock keeps another call from re-indexing between these
                // two steps.
                _luceneServerService.IndexServers(serversList);
                // Every argument after the text is passed as null, so the text is the only input
                // given to this search.
                var foundAddresses = _luceneServerService.SearchServers(filter.FilterText, null, null, null, null, null,
                    null, null, null, null, null, null, null);
                foundIds = new HashSet<string>(foundAddresses);
            }

        HashSet<string>? selectedMaps = null;
        var mapsList = filter.GetSelectedMaps();
        // Blank selections are dropped and the rest are trimmed, so the stored names match the
        // trimmed server values compared below.
        if (mapsList.Any())
            selectedMaps = new HashSet<string>(mapsList
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Select(m => m.Trim()),
                StringComparer.OrdinalIgnoreCase);

        HashSet<string>? selectedRegions = null;
        var regionsList = filter.GetSelectedRegions();
        if (regionsList.Any())
            selectedRegions = new HashSet<string>(regionsList
                    .Where(r => !string.IsNullOrWhiteSpace(r))
                    .Select(r => r.Trim()),
                StringComparer.OrdinalIgnoreCase);

        var versionsList = filter.GetSelectedVersions();
        // Versions are trimmed but not filtered for blanks, unlike maps and regions.
        HashSet<string>? selectedVersions = versionsList.Any()
            ? new HashSet<string>(versionsList.Select(v => v.Trim()), StringComparer.OrdinalIgnoreCase)
            : null;

        return serversList.Where(server =>
        {
            // The index returns addresses as strings, so each row's address is converted with
            // ToString before lookup.
            if (foundIds != null && !foundIds.Contains(server.Address.ToString())) return false;

            if (selectedMaps != null)
            {
                var map = server.Map?.Trim() ?? string.Empty;
                if (!selectedMaps.Contains(map)) return false;
            }

            if (selectedRegions != null)
            {
                var region = server.Region?.Trim() ?? string.Empty;
                if (!selectedRegions.Contains(region)) return false;
            }

            if (selectedVersions != null && !selectedVersions.Contains(server.Version?.Trim() ?? string.Empty))
                return false;

            if (filter.Favourite && !server.Favorite) return false;
            if (filter.Joined && !server.Joined) return false;
            if (filter.Online && server.Server.Players <= 0) return false;
            if (filter.Password && server.Server.PasswordRequired) return false;
            if (filter.Modded && server.Server.Mods.Count == 0) return false;
            if (filter.Official && !server.Server.Official) return false;
            if (filter.FirstPerson && !(server.Server.FirstPerson ?? false)) return false;
            if (filter.ThirdPerson && server.Server.FirstPerson == true) return false;
            if (filter.NotFull && server.Server.Players >= server.Server.MaxPlayers) return false;
            if (filter.LowPing)
            {
                // A ping of zero or below fails LowPing here, while ServerFilterMatcher lets a
                // ping of 0 through.
                if (server.Ping <= 0) return false;
                if (server.Ping > filter.MaxPing) return false;
            }

            if (filter.AntiCheat && !server.Server.BattleyeEnabled) return false;

            return true;
        }).ToList();
    }

    /// <summary>
    /// Re-indexes under the same server lock as Filter, then keeps the rows whose address the index
    /// reports as carrying the given workshop item.
    /// </summary>
    public List<ServerRow> FindServersByMod(IEnumerable<ServerRow> allServers, ulong workshopId)
    {
        var serversList = allServers.ToList();

        List<string> foundAddresses;
        lock (_serverIndexLock)
        {
            _luceneServerService.IndexServers(serversList);
            foundAddresses = _luceneServerService.FindServersByMod(workshopId);
        }

        var foundIdsSet = new HashSet<string>(foundAddresses);
        return serversList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
    }

    /// <summary>
    /// Works like FindServersByMod, but asks the index to match by mod name instead of workshop ID.
    /// </summary>
    public List<ServerRow> FindServersByModName(IEnumerable<ServerRow> allServers, string modName)
    {
        var serversList = allServers.ToList();

        List<string> foundAddresses;
        lock (_serverIndexLock)
        {
            _luceneServerService.IndexServers(serversList);
            foundAddresses = _luceneServerService.FindServersByModName(modName);
        }

        var foundIdsSet = new HashSet<string>(foundAddresses);
        return serversList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
    }

    /// <summary>
    /// With search text, keeps only mods that have a WorkshopId found by the mod index. Mods
    /// without an ID are dropped. Without search text, every mod is returned in a new list.
    /// </summary>
    public List<ModInfo> FilterMods(IEnumerable<ModInfo> allMods, string? searchText, bool? showOnlyInstalled = null,
        bool? showOnlyNotInstalled = null)
    {
        var modsList = allMods.ToList();

        HashSet<ulong>? foundIdsSet = null;
        if (!string.IsNullOrWhiteSpace(searchText))
            lock (_modIndexLock)
            {
                _luceneServerModService.IndexMods(modsList);
                var foundIds = _luceneServerModService.Search(searchText);
                foundIdsSet = new HashSet<ulong>(foundIds);
            }

        return modsList.Where(mod =>
        {
            if (foundIdsSet != null && (!mod.WorkshopId.HasValue || !foundIdsSet.Contains(mod.WorkshopId.Value)))
                return false;

            return true;
        }).ToList();
    }

    /// <summary>
    /// Runs the synchronous Filter on a pool thread, so allServers is enumerated there and the
    /// index locks are taken off the UI thread.
    /// </summary>
    public async Task<List<ServerRow>> FilterServersAsync(IEnumerable<ServerRow> allServers, DTO.Filter filter)
    {
        return await Task.Run(() => Filter(allServers, filter));
    }

    public async Task<List<ServerRow>> FindServersByModAsync(IEnumerable<ServerRow> allServers, ulong workshopId)
    {
        return await Task.Run(() => FindServersByMod(allServers, workshopId));
    }

    public async Task<List<ServerRow>> FindServersByModNameAsync(IEnumerable<ServerRow> allServers, string modName)
    {
        return await Task.Run(() => FindServersByModName(allServers, modName));
    }

    public async Task<List<ModInfo>> FilterModsAsync(IEnumerable<ModInfo> allMods, string? searchText,
        bool? showOnlyInstalled = null, bool? showOnlyNotInstalled = null)
    {
        return await Task.Run(() => FilterMods(allMods, searchText, showOnlyInstalled, showOnlyNotInstalled));
    }
}
