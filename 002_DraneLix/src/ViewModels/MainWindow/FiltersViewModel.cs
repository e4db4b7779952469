/*
 * Runs the main window's filter panel. It shares the filter object held by the filter store,
 * counts how many servers passing that filter fall into each category, map and region, and sends a
 * FilterChangedMessage whenever the filter changes. Changes to the server collection, favorites
 * and history only set dirty flags, and a 300 ms dispatcher timer folds them into one recount.
 * Filter edits recount right away, except search text, which waits for typing to pause.
 * Loading-state messages turn the refresh command on and off. ApplyFilter is a separate match test
 * for single ServerRow items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.stores;
using DraneLix.Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.ViewModels.MainWindow
{
    public partial class FiltersViewModel : ObservableObject
    {
        private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;

        // === OBSERVABLE PROPERTIES ===
        [ObservableProperty] private int _favoriteServersCount;
        [ObservableProperty] private int _previouslyPlayedCount;
        [ObservableProperty] private int _noPasswordCount;
        [ObservableProperty] private int _moddedCount;
        [ObservableProperty] private int _officialCount;
        [ObservableProperty] private int _firstPersonCount;
        [ObservableProperty] private int _thirdPersonCount;
        [ObservableProperty] private int _notFullCount;
        [ObservableProperty] private int _lowPingCount;
        [ObservableProperty] private int _antiCheatCount;
        [ObservableProperty] private int _onlineCount;
        /// <summary>
        /// Set in the constructor to the same instance as _filterStore.CurrentFilter, so edits made
        /// through the store are the ones seen and sent on here.
        /// </summary>
        [ObservableProperty] private Filter _filter;
        /// <summary>
        /// Set by each recount and also by UpdateServerStats; whichever writes last wins.
        /// </summary>
        [ObservableProperty] private int _filteredServersCount;
        [ObservableProperty] private bool _hasActiveFilters;
        [ObservableProperty] private bool _isRefreshing;
        /// <summary>
        /// Holds the pending search delay. Each text change cancels it and replaces it, and
        /// ResetFilters cancels it too.
        /// </summary>
        private CancellationTokenSource? _searchCancellationTokenSource;
        [ObservableProperty] private int _totalServersCount;
        [ObservableProperty] private bool _isCategoriesExpanded = true;

        // Filter Category expansion states
        [ObservableProperty] private bool _isMapExpanded;
        [ObservableProperty] private bool _isVersionExpanded;
        [ObservableProperty] private bool _isRegionExpanded;

        // "All Maps" expander state
        [ObservableProperty] private bool _isAllMapsExpanded;

        // Service dependencies via constructor injection
        private readonly FilterStore _filterStore;
        private readonly ServerStore _serverStore;
        private readonly FavoriteServersStore _favoriteServersStore;
        private readonly ServerHistoryStore _historyStore;
        private readonly IFavoriteServersService _favoriteServersService;
        private readonly ServerHistoryService _historyService;
        
        // === LIVE FACET DATA ===
        private List<FilterItem> _popularMaps = new();
        /// <summary>
        /// Both map lists are replaced with new lists on every regroup rather than changed in
        /// place. The UI sees new contents only through the PropertyChanged notifications raised in
        /// RecomputeMapGroups.
        /// </summary>
        private List<FilterItem> _otherMaps = new();

        // Exposed read-only lists for UI binding
        public IReadOnlyList<FilterItem> PopularMaps => _popularMaps;
        public IReadOnlyList<FilterItem> OtherMaps => _otherMaps;

        // Popular maps limit
        private const int PopularMapsTake = 10;

        /// <summary>
        /// Delay after the last search-text change before the lists are recomputed and the change
        /// is sent.
        /// </summary>
        private const int SearchDebounceMilliseconds = 300;

        // Map / Region facets
        private bool _mapsDirty = true;
        /// <summary>
        /// Read and cleared only by the timer tick. Both start true, so the first tick does a full
        /// pass.
        /// </summary>
        private bool _statsDirty = true;

        // Throttled timer for counts/facets
        private readonly DispatcherTimer _statsTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        /// <summary>
        /// Derived from _otherMaps. It has no setter, so RecomputeMapGroups raises its change
        /// notice by hand.
        /// </summary>
        public int OtherMapsCount => _otherMaps.Count;

        public FiltersViewModel(
            FilterStore filterStore,
            ServerStore serverStore,
            FavoriteServersStore favoriteServersStore,
            IFavoriteServersService favoriteServersService,
            ServerHistoryStore historyStore,
            ServerHistoryService historyService)
        {
            _filterStore = filterStore;
            _serverStore = serverStore;
            _favoriteServersStore = favoriteServersStore;
            _favoriteServersService = favoriteServersService;
            _historyStore = historyStore;
            _historyService = historyService;

            _filter = _filterStore.CurrentFilter;
            _filterStore.CurrentFilter.PropertyChanged += OnFilterPropertyChanged;
            // Changes to the map list only regroup the maps. They do not recount servers.
            _filterStore.CurrentFilter.AvailableMaps.CollectionChanged += (_, _) => MarkMapsDirty();

            // Listen to server loading state changes
            _messenger.Register<ServerLoadingStateMessage>(this, OnServerLoadingStateChanged);

            // Subscribe to server collection changes for efficient recalculation
            _serverStore.Servers.CollectionChanged += ServersOnCollectionChanged;

            // Recalculate counts when favorites / history change
            _favoriteServersService.Changed += (_, _) => MarkCountsDirty();
            _historyService.Changed += (_, _) => MarkCountsDirty();

            // Start the stats timer (throttled updates)
            _statsTimer.Tick += (_, _) =>
            {
                // Counts must run before regrouping, because RecomputeCategoryCounts writes each
                // map's Count, which RecomputeMapGroups then sorts and splits on.
                if (_statsDirty) { _statsDirty = false; RecomputeCategoryCounts(); }
                if (_mapsDirty) { _mapsDirty = false; RecomputeMapGroups(); }
            };
            // A DispatcherTimer ticks on the dispatcher it was created on, so the recounts here
            // set bound properties from that thread.
            _statsTimer.Start();

            // Marks both flags so the first tick recomputes everything, even if no collection
            // event ever arrives.
            MarkCountsDirty();
        }

        public bool CanRefreshServers => !IsRefreshing;

        private void OnServerLoadingStateChanged(object recipient, ServerLoadingStateMessage message)
        {
            IsRefreshing = message.IsLoading;
            // Tells the bound button to query CanRefreshServers again now that the loading state
            // has flipped.
            RefreshServersCommand.NotifyCanExecuteChanged();
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Catches every change to IsRefreshing, including ones not made through the message
            // handler, so the command's enabled state keeps in step.
            if (e.PropertyName == nameof(IsRefreshing))
            {
                RefreshServersCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Task.Delay cancellation arrives as TaskCanceledException, which ends only the superseded
        /// run.
        /// </summary>
        private async void OnFilterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Filter.FilterText))
            {
                // Search text is typed — debounce so every keystroke doesn't
                // trigger a re-filter of the full server list and a map-facet
                // recompute. Only the final state after typing pauses matters.
                _searchCancellationTokenSource?.Cancel();
                // Example: typing three characters 100 ms apart starts three delays. The first two
                // are cancelled, and only the third reaches the recount, 300 ms after the last
                // key.
                _searchCancellationTokenSource = new CancellationTokenSource();

                try
                {
                    await Task.Delay(SearchDebounceMilliseconds, _searchCancellationTokenSource.Token);

                    // Moves the recount onto the UI dispatcher, because it sets bound properties
                    // and map item counts.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateFilterStatus();
                        RecomputeCategoryCounts();
                        RecomputeMapGroups();
                        // Sent last, so anyone receiving the message finds the counts and map
                        // groups already refreshed.
                        _messenger.Send(new FilterChangedMessage(_filter));
                    });
                }
                catch (TaskCanceledException)
                {
                    // Debounce timer was reset by a new keystroke.
                }
            }
            else
            {
                // Non-text filters (toggles, sliders, selections) are discrete user
                // actions, so they update the lists immediately.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Same order as the search path: status, counts, map groups, then the message.
                    UpdateFilterStatus();
                    RecomputeCategoryCounts();
                    RecomputeMapGroups();
                    _messenger.Send(new FilterChangedMessage(_filter));
                });
            }
        }

        private void UpdateFilterStatus()
        {
            HasActiveFilters = _filter.HasActiveFilters();
        }

        private void ServersOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Mark counts dirty and let the throttled stats timer fold many
            // collection events into a single recalculation pass.
            MarkCountsDirty();
        }

        /// <summary>
        /// Flags both, because a server recount also rewrites map counts, so map groups must be
        /// rebuilt afterwards.
        /// </summary>
        private void MarkCountsDirty()
        {
            _statsDirty = true;
            _mapsDirty = true;
        }

        /// <summary>
        /// Regroups only; it leaves server counts alone.
        /// </summary>
        private void MarkMapsDirty() => _mapsDirty = true;

        // === MAP FACET ROLLUP WITH TOP-N  ===
        private void RecomputeMapGroups()
        {
            try
            {
                // Map entries that are null or have blank names are left out of both groups.
                var allMaps = _filter.AvailableMaps
                    .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Name))
                    .ToList();

                // Popular = Top 10 by count (ties: alphabetical), excluding zero-count.
                var popular = allMaps
                    .OrderByDescending(m => m.Count)
                    .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Where(m => m.Count > 0)
                    .Take(PopularMapsTake)
                    .ToList();

                // Popular holds maps with a count above zero, sorted by count and then by name
                // ignoring case, capped at PopularMapsTake. Example: twelve maps with counts above
                // zero put ten in popular and two in others. A map with count 0 always goes to
                // others. This set makes sure each map appears in only one list.
                var popularSet = new HashSet<FilterItem>(popular);

                // Others = everything not in popular, alphabetical
                var others = allMaps
                    .Where(m => !popularSet.Contains(m))
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The lists are swapped in and then announced. If nothing is left in others, the
                // All Maps expander is closed.
                _popularMaps = popular;
                _otherMaps = others;

                // Keep expander default: closed
                if (_otherMaps.Count == 0)
                    IsAllMapsExpanded = false;

                OnPropertyChanged(nameof(PopularMaps));
                OnPropertyChanged(nameof(OtherMaps));
                OnPropertyChanged(nameof(OtherMapsCount));
            }
            catch
            {
            }
        }

        private void RecomputeCategoryCounts()
        {
            try
            {
                // Copies the live collection so counting runs over a fixed list, even if the
                // store's collection changes during the pass.
                List<DayZServer> servers = _serverStore.Servers.ToList();
                HashSet<string> favorites = _favoriteServersStore.Favorites;
                HashSet<string> history = _historyStore.Adresses;

                // The facet test runs once. Every count below is taken over this filtered subset,
                // so each number says how many currently matching servers also have that trait.
                List<DayZServer> filtered = servers.Where(s => MatchesCurrentFilterForFacets(s, favorites, history)).ToList();

                TotalServersCount = servers.Count;
                FilteredServersCount = filtered.Count;

                FavoriteServersCount = filtered.Count(s => favorites.Contains(s.Address));
                PreviouslyPlayedCount = filtered.Count(s => history.Contains(s.Address));
                NoPasswordCount = filtered.Count(s => !s.PasswordRequired);
                ModdedCount = filtered.Count(s => s.Mods is { Count: > 0 });
                OfficialCount = filtered.Count(s => s.Official);
                FirstPersonCount = filtered.Count(s => s.FirstPerson == true);
                // A FirstPerson value of null counts as third-person here, so the two counts
                // always add up to FilteredServersCount.
                ThirdPersonCount = filtered.Count(s => s.FirstPerson != true);
                NotFullCount = filtered.Count(s => s.Players < s.MaxPlayers);
                // Only known, non-negative pings up to MaxPing count. Example: with MaxPing 100,
                // pings of 80 and 100 count, while -1 or no value does not.
                LowPingCount = filtered.Count(s => s.Ping is { } ping && ping >= 0 && ping <= _filterStore.CurrentFilter.MaxPing);
                AntiCheatCount = filtered.Count(s => s.BattleyeEnabled);
                OnlineCount = filtered.Count(s => s.Players > 0);

                // Writes Count onto the filter's map and region items. RecomputeMapGroups later
                // reads these values.
                UpdateMapAndRegionFacetCounts(filtered);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tests one server against the current filter for the facet counts. Text, map, region and
        /// every enabled toggle must all pass. Map and region values are trimmed and compared
        /// ignoring case.
        /// </summary>
        private bool MatchesCurrentFilterForFacets(DayZServer server, HashSet<string> favorites, HashSet<string> history)
        {
            string filterText = _filter.FilterText;
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                // A null name gives null, which also fails. So when search text is set, a server
                // with no name never matches.
                if (server.Name?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) is null or < 0)
                {
                    return false;
                }
            }

            List<string> selectedMaps = _filter.GetSelectedMaps();
            if (selectedMaps.Count > 0)
            {
                // A null map becomes an empty string, so it passes only if an empty name is among
                // the selected maps.
                string map = server.Map?.Trim() ?? string.Empty;
                if (!selectedMaps.Contains(map, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            List<string> selectedRegions = _filter.GetSelectedRegions();
            if (selectedRegions.Count > 0)
            {
                string region = server.Region?.Trim() ?? string.Empty;
                if (!selectedRegions.Contains(region, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Favorites and history are the sets passed in, so one recount uses the same sets for
            // every server.
            if (_filter.Favourite && !favorites.Contains(server.Address))
            {
                return false;
            }

            if (_filter.Joined && !history.Contains(server.Address))
            {
                return false;
            }

            if (_filter.Online && server.Players <= 0)
            {
                return false;
            }

            if (_filter.Password && server.PasswordRequired)
            {
                return false;
            }

            if (_filter.Modded && (server.Mods?.Count ?? 0) <= 0)
            {
                return false;
            }

            if (_filter.Official && !server.Official)
            {
                return false;
            }

            if (_filter.FirstPerson && server.FirstPerson != true)
            {
                return false;
            }

            // With both perspective toggles on, no server can pass, since FirstPerson cannot be
            // both true and not true.
            if (_filter.ThirdPerson && server.FirstPerson == true)
            {
                return false;
            }

            // A server whose player count has reached or passed its maximum is treated as full.
            if (_filter.NotFull && server.Players >= server.MaxPlayers)
            {
                return false;
            }

            if (_filter.LowPing)
            {
                // Same ping rule as LowPingCount, so the toggle and its count agree.
                bool passesPing = server.Ping is { } ping && ping >= 0 && ping <= _filterStore.CurrentFilter.MaxPing;
                if (!passesPing)
                {
                    return false;
                }
            }

            if (_filter.AntiCheat && !server.BattleyeEnabled)
            {
                return false;
            }

            return true;
        }

        // ==========================
        // Map/Region facet counts
        // ==========================
        private void UpdateMapAndRegionFacetCounts(List<DayZServer> filtered)
        {
            try
            {
                // Groups trimmed map names ignoring case. Example: "Chernarus " and "chernarus"
                // add up to one entry with count 2. Blank or null maps are not counted.
                Dictionary<string, int> mapCounts = filtered
                    .Select(s => s.Map?.Trim())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .GroupBy(m => m!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                foreach (FilterItem item in _filter.AvailableMaps)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Name))
                    {
                        continue;
                    }

                    // Maps missing from the filtered servers get 0, so counts left over from an
                    // earlier pass are cleared.
                    item.Count = mapCounts.TryGetValue(item.Name.Trim(), out int c) ? c : 0;
                }

                Dictionary<string, int> regionCounts = filtered
                    .Select(s => s.Region?.Trim())
                    .Where(r => !string.IsNullOrWhiteSpace(r))
                    .GroupBy(r => r!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                // Regions follow the same rules as maps: trimmed, compared ignoring case, and
                // missing ones set to 0.
                foreach (FilterItem item in _filter.AvailableRegions)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Name))
                    {
                        continue;
                    }

                    item.Count = regionCounts.TryGetValue(item.Name.Trim(), out int c) ? c : 0;
                }
            }
            catch
            {
            }
        }

        // Commands
        [RelayCommand]
        private void ToggleCategories()
        {
            IsCategoriesExpanded = !IsCategoriesExpanded;
        }

        [RelayCommand]
        private void ToggleMap()
        {
            IsMapExpanded = !IsMapExpanded;
        }

        [RelayCommand]
        private void ToggleAllMaps()
        {
            // RecomputeMapGroups also forces this to false whenever the others list is empty.
            IsAllMapsExpanded = !IsAllMapsExpanded;
        }

        [RelayCommand]
        private void ToggleVersion()
        {
            IsVersionExpanded = !IsVersionExpanded;
        }

        [RelayCommand]
        private void ToggleRegion()
        {
            IsRegionExpanded = !IsRegionExpanded;
        }

        [RelayCommand(CanExecute = nameof(CanRefreshServers))]
        private void RefreshServers()
        {
            // Checks again inside the method, so a call that skips CanExecute still does nothing
            // while loading.
            if (!CanRefreshServers) return;
            // This only asks for a reload. IsRefreshing changes only when a
            // ServerLoadingStateMessage arrives.
            _messenger.Send(new RefreshServersMessage());

        }

        [RelayCommand]
        private void ResetFilters()
        {
            // Cancels any pending search delay, so earlier typed text does not trigger a late
            // recount after the reset.
            _searchCancellationTokenSource?.Cancel();
            _filter.Reset();
            UpdateFilterStatus();
        }

        // === PUBLIC API METHODS ===
        public void UpdateServerStats(int total, int filtered, int favorite)
        {
            // These values last only until the next recount, which overwrites all three.
            TotalServersCount = total;
            FilteredServersCount = filtered;
            FavoriteServersCount = favorite;
        }

        /// <summary>
        /// Match test for one ServerRow, separate from the facet test. Map and region are compared
        /// with List.Contains, without trimming and with default string equality. Favourite uses
        /// the row's own flag. LowPing drops only rows whose Ping is greater than the filter's
        /// MaxPing, so a row at exactly MaxPing passes.
        /// </summary>
        public bool ApplyFilter(ServerRow server)
        {
            // Text search (case-insensitive)
            if (!string.IsNullOrWhiteSpace(_filter.FilterText))
            {
                if (!server.Name.Contains(_filter.FilterText, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Map selection
            var selectedMaps = _filter.GetSelectedMaps();
            if (selectedMaps.Any() && !selectedMaps.Contains(server.Map))
                return false;

            // Region selection
            var selectedRegions = _filter.GetSelectedRegions();
            if (selectedRegions.Any() && !selectedRegions.Contains(server.Region))
                return false;

            // Category toggles - server must match ALL enabled filters
            if (_filter.Favourite && !server.Favorite)
                return false;

            // Joined is checked against the history store's address set at the time of the call.
            if (_filter.Joined && !_historyStore.Adresses.Contains(server.Server.Address))
                return false;

            if (_filter.Official && !server.Server.Official)
                return false;

            if (_filter.Online && server.Server.Players <= 0)
                return false;

            if (_filter.Password && server.Server.PasswordRequired)
                return false;

            if (_filter.Modded && (server.Server.Mods?.Count ?? 0) <= 0)
                return false;

            // Perspective checks match the facet test: with both toggles on, every row is
            // rejected.
            if (_filter.FirstPerson)
            {
                if (server.Server.FirstPerson != true) return false;
            }

            if (_filter.ThirdPerson)
            {
                if (server.Server.FirstPerson == true) return false;
            }

            if (_filter.NotFull && server.Server.Players >= server.Server.MaxPlayers)
                return false;

            if (_filter.LowPing && server.Ping > _filter.MaxPing)
                return false;

            if (_filter.AntiCheat && !server.Server.BattleyeEnabled)
                return false;

            return true;
        }

        /// <summary>
        /// Gives the same answer that UpdateFilterStatus stores in HasActiveFilters, but asks the
        /// filter directly at the time of the call.
        /// </summary>
        public bool CheckHasActiveFilters()
        {
            return _filter.HasActiveFilters();
        }
    }
}
