/*
 * Builds the short server list shown for the favorites, history or popular mode from a snapshot of
 * the shared ServerStore. It publishes that list, with totals of servers and players, as a
 * PopularServersUpdatedMessage. Favorites and history filter the snapshot by address sets copied
 * from their stores. Popular mode fetches promoted servers once, pushes them into the main list
 * and queues them for ping. It then fills the pick up to eight with shuffled busy servers.
 * Initialize relays the Changed events of the favorites and history services as this manager's own
 * events, and ToggleFavoriteAsync updates the local store and the favorites service together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.API;
using DraneLix.Services.stores;
using DraneLix.ViewModels.MainWindow;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers
{
    public sealed class PromotedServersManager : IPromotedServersManager
    {
        private readonly FavoriteServersStore _favoriteServersStore;
        private readonly IFavoriteServersService _favoriteServersService;
        private readonly ServerHistoryStore _historyStore;
        private readonly ServerHistoryService _historyService;
        private readonly IUpdateServersContentService _updateServersContentService;
        private readonly ServerStore _serverStore;
        private readonly Services.Server.ServerPingRefresher _pingRefresher;
        private readonly IPromotedServersService _promotedServersService;
        private readonly ILogger<PromotedServersManager> _logger;
        private readonly IMessenger _messenger;
        /// <summary>
        /// Cache of the promoted servers fetched in popular mode. While it is empty, each popular
        /// load fetches again, so an empty fetch result is retried on the next load.
        /// </summary>
        private List<DayZServer> _promotedServers;

        /// <summary>
        /// Set on the first Initialize call so that later calls do not subscribe the relays again,
        /// which would raise each event more than once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Upper bound on the popular pick: promoted matches beyond it are cut, and shortfalls are
        /// filled from the busy-server pool.
        /// </summary>
        private const int PopularServersCount = 8;

        public event EventHandler? FavoritesChanged;
        public event EventHandler? HistoryChanged;

        public PromotedServersManager(
            FavoriteServersStore favoriteServersStore,
            IFavoriteServersService favoriteServersService,
            ServerHistoryStore historyStore,
            ServerHistoryService historyService,
            ServerStore serverStore,
            IPromotedServersService promotedServers,
            ILogger<PromotedServersManager> logger,
            IMessenger messenger,
            IUpdateServersContentService updateServersContentService,
            Services.Server.ServerPingRefresher pingRefresher)
        {
            _favoriteServersStore = favoriteServersStore;
            _favoriteServersService = favoriteServersService;
            _historyStore = historyStore;
            _historyService = historyService;
            _serverStore = serverStore;
            _promotedServersService = promotedServers;
            _logger = logger;
            _messenger = messenger;
            _updateServersContentService = updateServersContentService;
            _pingRefresher = pingRefresher;
            _promotedServers = new List<DayZServer>();
        }

        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            // Re-raised with this manager as the sender, so listeners need only this manager and
            // not the service.
            _favoriteServersService.Changed += (_, __) =>
            {
                FavoritesChanged?.Invoke(this, EventArgs.Empty);
            };

            _historyService.Changed += (_, __) =>
            {
                HistoryChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public async Task LoadPopularServers(MainViewModel.ServerListMode mode)
        {
            List<DayZServer> snapshot;
            try
            {
                // ToList copies the store's server references into a fixed list, so the background
                // filtering below works on one set even if the store changes. A read failure is
                // treated as an empty store.
                snapshot = _serverStore.Servers.ToList();
            }
            catch
            {
                snapshot = new List<DayZServer>();
            }

            // No return follows, so on an empty store the rest still runs and a second message
            // follows this one.
            if (snapshot.Count == 0)
            {
                _messenger.Send(new PopularServersUpdatedMessage(new List<DayZServer>(), 0, 0));
            }

            HashSet<string> favoritesSnapshot;
            HashSet<string> historySnapshot;
            try
            {
                // Copied into hash sets for quick Contains checks inside the background work; a
                // failure reading either store counts as no favorites or no history.
                favoritesSnapshot = new HashSet<string>(_favoriteServersStore.Favorites);
            }
            catch
            {
                favoritesSnapshot = new HashSet<string>();
            }

            try
            {
                historySnapshot = new HashSet<string>(_historyStore.Adresses);
            }
            catch
            {
                historySnapshot = new HashSet<string>();
            }

            // The filtering, the promoted fetch and the message send all run on a thread-pool
            // thread, not the caller's.
            await Task.Run(async () =>
            {
                List<DayZServer> filteredServers;
                switch (mode)
                {
                    case MainViewModel.ServerListMode.Favorites:
                        // Busiest first, with ties going to the lowest ping; a null ping counts as
                        // int.MaxValue, so unmeasured servers sort last among equals. At most 20
                        // are kept.
                        filteredServers = snapshot
                            .Where(s => favoritesSnapshot.Contains(s.Address))
                            .OrderByDescending(s => s.Players)
                            .ThenBy(s => s.Ping ?? int.MaxValue)
                            .Take(20) // Take initial batch large enough to display
                            .ToList();
                        break;

                    case MainViewModel.ServerListMode.History:
                        filteredServers = snapshot
                            .Where(s => historySnapshot.Contains(s.Address))
                            .OrderByDescending(s => s.Players)
                            .ThenBy(s => s.Ping ?? int.MaxValue)
                            .Take(20)
                            .ToList();
                        break;

                    case MainViewModel.ServerListMode.Popular:
                    default:
                        // The service is asked only while the cache is empty; after a non-empty
                        // fetch, later popular loads reuse the cache.
                        if (_promotedServers.Count == 0)
                        {
                            var promotedServers = await _promotedServersService.GetPromotedServers();
                            _promotedServers = promotedServers;
                            await PushPromotedServers(_promotedServers);
                        }

                        filteredServers = SelectPromotedServersWithSpread(snapshot, _promotedServers);
                        break;
                }

                // Sets the flag on the shared server objects from the snapshot, so the change is
                // seen wherever those objects are shown.
                foreach (var server in filteredServers)
                {
                    server.IsFavorite = favoritesSnapshot.Contains(server.Address);
                }

                // The totals cover the whole snapshot, whatever the mode, not just the filtered
                // list.
                int totalServers = snapshot.Count;
                int totalPlayers = 0;
                foreach (var s in snapshot)
                {
                    totalPlayers += s.Players;
                }

                _messenger.Send(new PopularServersUpdatedMessage(filteredServers, totalServers, totalPlayers));
            });
        }

        /// <summary>
        /// The local store changes first, so the handlers of the service's Changed read it. A
        /// failed service call is logged and not rethrown.
        /// </summary>
        public async Task ToggleFavoriteAsync(DayZServer server)
        {
            if (server == null)
            {
                return;
            }

            try
            {
                // The store decides the direction, and the store is changed before the await so it
                // already holds the new state when the service raises Changed.
                if (_favoriteServersStore.Favorites.Contains(server.Address))
                {
                    _favoriteServersStore.Favorites.Remove(server.Address);
                    await _favoriteServersService.RemoveAsync(server.Address);
                }
                else
                {
                    _favoriteServersStore.Favorites.Add(server.Address);
                    await _favoriteServersService.AddAsync(server.Address);
                }
            }
            catch (Exception ex)
            {
                // The store change made above is not undone here.
                _logger.LogError(ex, "Failed to toggle favorite for server {Address}", server.Address);
            }
        }

        public bool IsServerFavorite(string address)
        {
            // A null or empty address returns false without reading the store.
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }

            return _favoriteServersStore.Favorites.Contains(address);
        }

        /// <summary>
        /// Keeps the snapshot's own object for each promoted address found, in fetch order, then
        /// trims or fills to PopularServersCount. Example: with 3 matches, up to 5 random servers
        /// with 80 to 127 players are added. If only 2 qualify, 5 servers are returned. With 10
        /// matches, only the first 8 are kept.
        /// </summary>
        private static List<DayZServer> SelectPromotedServersWithSpread(List<DayZServer> snapshot, List<DayZServer> promotedServers = null)
        {
            var promotedSelection = new List<DayZServer>();
            if (promotedServers != null)
            {
                foreach (var promotedServer in promotedServers)
                {
                    var match = snapshot.Find(x => x.Address == promotedServer.Address);
                    if (match != null)
                    {
                        promotedSelection.Add(match);
                    }
                }
            }

            if (promotedSelection.Count < PopularServersCount)
            {
                var random = new Random();
                int count = PopularServersCount - promotedSelection.Count;
                // promotedSelection holds snapshot objects, so Contains leaves promoted servers
                // out of the fill pool.
                var booster = snapshot.Where(x => x.Players >= 80 && x.Players <= 127 && !promotedSelection.Contains(x)).ToList();
                // An inside-out shuffle: each position i swaps with a random index from 0 to i,
                // which randomizes the order before Take picks the fill.
                for (int i = 0; i < booster.Count; i++)
                {
                    int j = random.Next(i + 1);
                    (booster[i], booster[j]) = (booster[j], booster[i]);
                }
                promotedSelection.AddRange(booster.Take(count));
            }
            else if (promotedSelection.Count > PopularServersCount)
            {
                promotedSelection = promotedSelection.Take(PopularServersCount).ToList();
            }

            return promotedSelection;
        }

        /// <summary>
        /// Publishes the newly added promoted servers to the main list, then queues ping refreshes
        /// for them.
        /// </summary>
        private async Task PushPromotedServers(List<DayZServer> servers)
        {
            // Only the servers added now, so a second fetch adds no second row.
            _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Add, _updateServersContentService.AddUniqueServers(servers)));

            // Every fetched server is queued, including ones the main list already held, one
            // awaited call at a time.
            foreach (var server in servers)
            {
                await _pingRefresher.QueueRefresh(server).ConfigureAwait(false);
            }
        }
    }
}
