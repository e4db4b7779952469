/*
 * Filters server rows and mods. Each call rebuilds a Lucene index from the given list, searches it
 * for matching ids and then applies checks in memory. Server index rebuild and search share one
 * lock, so a concurrent server filter cannot search an index rebuilt by another call. The Async
 * methods run the same synchronous work on the thread pool.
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

        public FilterService(
            LuceneModIndexService luceneModService,
            LuceneServerIndexService luceneServerService)
        {
            _luceneModService = luceneModService;
            _luceneServerService = luceneServerService;
        }

        public List<ServerRow> FilterServers(IEnumerable<ServerRow> allServers, Filter filter)
        {
            // Materialized once because the list is indexed and then enumerated again.
            var allServersList = allServers.ToList();
            HashSet<string>? foundIds = null;
            lock (_serverIndexLock)
            {
                // The index is rebuilt from this exact list so search hits match the rows being
                // filtered.
                _luceneServerService.IndexServers(allServersList);

                // Blank text leaves foundIds null, which turns text filtering off. Hits are
                // matched against Address as a string.
                if (!string.IsNullOrWhiteSpace(filter.FilterText))
                {
                    var searchResults = _luceneServerService.SearchServers(filter.FilterText);
                    foundIds = new HashSet<string>(searchResults);
                }
            }

            HashSet<string>? selectedMaps = null;
            var mapsList = filter.GetSelectedMaps();
            // No selected maps, or no selected regions, means no filter on that field.
            if (mapsList.Any())
            {
                selectedMaps = new HashSet<string>(mapsList);
            }

            HashSet<string>? selectedRegions = null;
            var regionsList = filter.GetSelectedRegions();
            if (regionsList.Any())
            {
                selectedRegions = new HashSet<string>(regionsList);
            }

            var filtered = allServersList.Where(server =>
            {
                if (foundIds != null && !foundIds.Contains(server.Address.ToString()))
                    return false;

                if (selectedMaps != null && !selectedMaps.Contains(server.Map))
                    return false;

                // Region is formatted with interpolation so it can be compared with the selected
                // region strings.
                if (selectedRegions != null && !selectedRegions.Contains($"{server.Region}"))
                    return false;

                if (filter.Favourite && !server.Favorite)
                    return false;

                if (filter.Joined && !server.Joined)
                    return false;

                // Online keeps only servers with at least one player.
                if (filter.Online && server.Server.Players <= 0)
                    return false;

                if (filter.Official && !server.Server.Official)
                    return false;

                // Joined servers bypass every filter that follows (password, mods, perspective,
                // capacity, ping, anti-cheat). The text, map, region, favourite, joined, online and
                // official filters above still apply to them.
                if (server.Joined)
                    return true;

                if (filter.Password && server.Server.PasswordRequired)
                    return false;

                if (filter.Modded && server.Server.Mods.Count == 0)
                    return false;

                // A null FirstPerson counts as false. So the first-person filter drops servers of
                // unknown perspective, while the third-person filter keeps them.
                if (filter.FirstPerson && !(server.Server.FirstPerson ?? false))
                    return false;

                if (filter.ThirdPerson && (server.Server.FirstPerson ?? false))
                    return false;

                // A server with 60 of 60 players is dropped, and so is one that reports more
                // players than slots.
                if (filter.NotFull && server.Server.Players >= server.Server.MaxPlayers)
                    return false;

                // A ping equal to MaxPing is kept; only higher pings are dropped.
                if (filter.LowPing && server.Ping > filter.MaxPing)
                    return false;

                if (filter.AntiCheat && !server.Server.BattleyeEnabled)
                    return false;

                return true;
            });

            // ToList runs the predicates here, so all filtering happens inside this call,
            // including on the Async path.
            return filtered.ToList();
        }

        /// <summary>
        /// Returns the rows the index lists for the Workshop id, in input order.
        /// </summary>
        public List<ServerRow> FindServersByMod(IEnumerable<ServerRow> allServers, ulong workshopId)
        {
            var allServersList = allServers.ToList();
            HashSet<string> foundIdsSet;
            lock (_serverIndexLock)
            {
                _luceneServerService.IndexServers(allServersList);
                var foundIds = _luceneServerService.FindServersByMod(workshopId);
                foundIdsSet = new HashSet<string>(foundIds);
            }
            return allServersList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
        }

        /// <summary>
        /// Same steps as FindServersByMod, but the index is searched by mod name.
        /// </summary>
        public List<ServerRow> FindServersByModName(IEnumerable<ServerRow> allServers, string modName)
        {
            var allServersList = allServers.ToList();
            HashSet<string> foundIdsSet;
            lock (_serverIndexLock)
            {
                _luceneServerService.IndexServers(allServersList);
                var foundIds = _luceneServerService.FindServersByModName(modName);
                foundIdsSet = new HashSet<string>(foundIds);
            }
            return allServersList.Where(s => foundIdsSet.Contains(s.Address.ToString())).ToList();
        }

        /// <summary>
        /// With blank text every mod is returned. Otherwise only mods whose Workshop id is among at
        /// most 1000 hits remain. The mod index is rebuilt outside the server lock.
        /// </summary>
        public List<ModInfo> FilterMods(IEnumerable<ModInfo> allMods, string searchText, bool? showOnlyInstalled = null, bool? showOnlyNotInstalled = null)
        {
            var allModsList = allMods.ToList();

            _luceneModService.IndexMods(allModsList);

            HashSet<ulong>? foundIdsSet = null;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var foundIds = _luceneModService.Search(searchText, maxResults: 1000);
                foundIdsSet = new HashSet<ulong>(foundIds);
            }

            var filtered = allModsList.Where(mod =>
            {
                // Lucene поиск
                if (foundIdsSet != null)
                {
                    // Mods without a Workshop id can never match a text search.
                    if (!mod.WorkshopId.HasValue || !foundIdsSet.Contains(mod.WorkshopId.Value))
                        return false;
                }

                return true;
            });

            return filtered.ToList();
        }

        /// <summary>
        /// allServers is enumerated on the pool thread, so a lazy sequence is evaluated there too.
        /// </summary>
        public async Task<List<ServerRow>> FilterServersAsync(IEnumerable<ServerRow> allServers, Filter filter)
        {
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

        public async Task<List<ModInfo>> FilterModsAsync(IEnumerable<ModInfo> allMods, string searchText, bool? showOnlyInstalled = null, bool? showOnlyNotInstalled = null)
        {
            return await Task.Run(() => FilterMods(allMods, searchText, showOnlyInstalled, showOnlyNotInstalled));
        }
    }
}
