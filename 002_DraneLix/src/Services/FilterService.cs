/*
 * Narrows server and mod lists by combining full-text search with simple property checks. A text
 * search rebuilds the search index from the list passed in and then queries it, both under a
 * per-index lock. That lock stops concurrent callers from interleaving a rebuild with another
 * caller's search. Hits come back as ids, address strings for servers and workshop ids for mods,
 * and serve only as a membership set, so results keep the input order rather than search ranking.
 * The Async methods run the same work on the thread pool.
 */
using DraneLix.DTO;
using DraneLix.Servers;


namespace DraneLix.Services
{
    public class FilterService
    {
        private readonly LuceneModIndexService _luceneModService;
        private readonly LuceneServerIndexService _luceneServerService;
        private readonly object _serverIndexLock = new object();
        private readonly object _modIndexLock = new object();

        public FilterService(LuceneModIndexService luceneModService, LuceneServerIndexService luceneServerService)
        {
            _luceneModService = luceneModService;
            _luceneServerService = luceneServerService;
        }

        public List<ServerRow> FilterServers(IEnumerable<ServerRow> allServers, Filter filter)
        {
            // Materialized once because the same list is both indexed and filtered.
            var serverList = allServers.ToList();
            HashSet<string>? foundIds = null;

            if (!string.IsNullOrWhiteSpace(filter.FilterText))
            {
                List<string> foundServerIds;
                lock (_serverIndexLock)
                {
                    _luceneServerService.IndexServers(serverList);
                    // At most 10000 hits are used; any matches beyond that are left out of the
                    // result.
                    foundServerIds = _luceneServerService.SearchServers(filter.FilterText, limit: 10000);
                }
                foundIds = new HashSet<string>(foundServerIds);
            }

            HashSet<string>? selectedMaps = null;
            // An empty selection applies no map filter. Entries are trimmed and compared without
            // case, so " Alpha" selects a server whose map is "alpha".
            var selectedMapsList = filter.GetSelectedMaps();
            if (selectedMapsList.Any())
            {
                selectedMaps = new HashSet<string>(
                    selectedMapsList
                        .Where(m => !string.IsNullOrWhiteSpace(m))
                        .Select(m => m.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }

            HashSet<string>? selectedRegions = null;
            var selectedRegionsList = filter.GetSelectedRegions();
            if (selectedRegionsList.Any())
            {
                selectedRegions = new HashSet<string>(
                    selectedRegionsList
                        .Where(r => !string.IsNullOrWhiteSpace(r))
                        .Select(r => r.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }

            return serverList.Where(server =>
            {
                if (foundIds is not null && !foundIds.Contains(server.Address.ToString()))
                    return false;

                if (selectedMaps is not null)
                {
                    // A server with no map becomes an empty string, which never matches because
                    // blank selections were dropped.
                    var serverMap = server.Map?.Trim() ?? string.Empty;
                    if (!selectedMaps.Contains(serverMap))
                        return false;
                }

                if (selectedRegions is not null)
                {
                    var serverRegion = server.Region?.Trim() ?? string.Empty;
                    if (!selectedRegions.Contains(serverRegion))
                        return false;
                }

                // Each enabled flag can only reject, so a server is kept only if it passes all of
                // them.
                if (filter.Favourite && !server.Favorite)
                    return false;

                if (filter.Joined && !server.Joined)
                    return false;

                // Online here means at least one player; servers reporting 0 are dropped.
                if (filter.Online && server.Server.Players <= 0)
                    return false;

                if (filter.Password && server.Server.PasswordRequired)
                    return false;

                if (filter.Modded && server.Server.Mods.Count == 0)
                    return false;

                if (filter.Official && !server.Server.Official)
                    return false;

                // A null FirstPerson counts as third person: the first-person flag rejects it and
                // the third-person flag keeps it. Setting both flags therefore rejects every
                // server.
                if (filter.FirstPerson && !(server.Server.FirstPerson ?? false))
                    return false;

                if (filter.ThirdPerson && (server.Server.FirstPerson ?? false))
                    return false;

                // A server at capacity, e.g. 60 of 60 players, is rejected.
                if (filter.NotFull && server.Server.Players >= server.Server.MaxPlayers)
                    return false;

                // Low ping filter: only servers with ping > 0 AND ping <= MaxPing
                if (filter.LowPing)
                {
                    // Skip servers with unknown ping (0)
                    if (server.Ping <= 0)
                        return false;
                    // Filter by maximum ping
                    if (server.Ping > filter.MaxPing)
                        return false;
                }

                if (filter.AntiCheat && !server.Server.BattleyeEnabled)
                    return false;

                return true;
            }).ToList();
        }

        /// <summary>
        /// Uses the same rebuild-then-search step as text filtering, but matches on a workshop id
        /// and returns the servers in input order.
        /// </summary>
        public List<ServerRow> FindServersByMod(IEnumerable<ServerRow> allServers, ulong workshopId)
        {
            var serverList = allServers.ToList();
            List<string> foundIds;
            lock (_serverIndexLock)
            {
                _luceneServerService.IndexServers(serverList);
                foundIds = _luceneServerService.FindServersByMod(workshopId);
            }
            var foundIdsSet = new HashSet<string>(foundIds);
            
            return serverList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
        }

        /// <summary>
        /// Works like FindServersByMod but matches on a mod name.
        /// </summary>
        public List<ServerRow> FindServersByModName(IEnumerable<ServerRow> allServers, string modName)
        {
            var serverList = allServers.ToList();
            List<string> foundIds;
            lock (_serverIndexLock)
            {
                _luceneServerService.IndexServers(serverList);
                foundIds = _luceneServerService.FindServersByModName(modName);
            }
            var foundIdsSet = new HashSet<string>(foundIds);
            
            return serverList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
        }

        /// <summary>
        /// Without search text every mod is returned. With text, up to 1000 hits are used, and mods
        /// lacking a WorkshopId are dropped.
        /// </summary>
        public List<ModInfo> FilterMods(IEnumerable<ModInfo> allMods, string? searchText, bool? showOnlyInstalled = null, bool? showOnlyNotInstalled = null)
        {
            var modList = allMods.ToList();

            HashSet<ulong>? foundIds = null;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                lock (_modIndexLock)
                {
                    _luceneModService.IndexMods(modList);
                    var foundWorkshopIds = _luceneModService.Search(searchText, limit: 1000);
                    foundIds = new HashSet<ulong>(foundWorkshopIds);
                }
            }

            return modList.Where(mod =>
            {
                if (foundIds is not null)
                {
                    if (!mod.WorkshopId.HasValue || !foundIds.Contains(mod.WorkshopId.Value))
                        return false;
                }

                return true;
            }).ToList();
        }

        // Async versions
        public async Task<List<ServerRow>> FilterServersAsync(IEnumerable<ServerRow> allServers, Filter filter)
        {
            // allServers is enumerated on the pool thread inside FilterServers, not at the call,
            // so a lazy sequence runs there.
            return await Task.Run(() => FilterServers(allServers, filter));
        }

        public async Task<List<ServerRow>> FindServersByModAsync(IEnumerable<ServerRow> allServers, ulong workshopId)
        {
            return await Task.Run(() => FindServersByMod(allServers, workshopId));
        }

        public async Task<List<ServerRow>> FindServersByModNameAsync(IEnumerable<ServerRow> allServers, string modName)
        {
            return await Task.Run(() => FindServersByModName(allServers, modName));
        }

        public async Task<List<ModInfo>> FilterModsAsync(IEnumerable<ModInfo> allMods, string? searchText, bool? showOnlyInstalled = null, bool? showOnlyNotInstalled = null)
        {
            return await Task.Run(() => FilterMods(allMods, searchText, showOnlyInstalled, showOnlyNotInstalled));
        }
    }
}
