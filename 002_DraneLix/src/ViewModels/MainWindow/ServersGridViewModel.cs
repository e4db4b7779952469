/*
 * Maintains the rows of a server grid in three layers: AllRows holds a row for each server added
 * from the store, ServerRows holds the rows that pass the current filter in the current sort
 * order, and DisplayedRows holds the first ListSize of those. Store changes arrive as
 * ServersUpdatedMessage and run one at a time through RunSerializedAsync on the UI dispatcher.
 * Filter changes re-filter AllRows in versioned passes, and only the newest pass may write its
 * result. Ping updates find rows through an Ip:QueryPort dictionary, move rows in or out under the
 * LowPing filter, and batch the view refresh through a 200 ms timer. IsLoading and the progress
 * texts are recomputed from the update flag, the server-loading flag and the DisplayedRows count.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services.stores;
using DraneLix.Services;
using DraneLix.Services.Filter;
using DraneLix.Utils;
using DraneLix.utils;
using Microsoft.Extensions.Logging;
using System.Windows.Data;
using System.Windows.Threading;
using ExternalLink = DraneLix.utils.ExternalLink;

namespace DraneLix.ViewModels.MainWindow;

public partial class ServersGridViewModel : ObservableObject
{
    /// <summary>
    /// DisplayedRows holds at most this many rows. RebuildDisplayedRows takes them from the front
    /// of ServerRows, so with 9000 filtered rows only the first 7000 in sort order are shown.
    /// </summary>
    private const int ListSize = 7000;
    
    private readonly IFavoriteServersService  _favoriteServers;
    private readonly FavoriteServersStore     _favoriteServersStore;
    private readonly ServerFilterService      _filterService;
    private readonly FilterStore              _filterStore;
    private readonly ServerHistoryStore       _historyStore;
    private readonly ILogger<ServersGridViewModel> _logger;
    /// <summary>
    /// Set to WeakReferenceMessenger.Default in the constructor. Every registration uses this
    /// instance as recipient, so Dispose can remove them all with one call.
    /// </summary>
    private readonly WeakReferenceMessenger _messenger;
    private readonly ServerHistoryService     _serverHistory;
    private readonly ServerConnectionService  _serverConnectionService;
    private readonly ServerStore              _serverStore;
    
    /// <summary>
    /// Written by UpdateLoadingState and also directly by the update, filter and sort paths, which
    /// set it true at their start.
    /// </summary>
    [ObservableProperty]
        private bool _isLoading;
    /// <summary>
    /// Backing field for IsProcessingUpdate. It is read and written only under _processingLock.
    /// </summary>
    private bool _isProcessingUpdate;
    
    [ObservableProperty]
    private string _loadingMessage = "Loading...";
    
    [ObservableProperty]
    private string _progressMessage = "";
    
    /// <summary>
    /// Starts false, so the first sort by "Players" in the constructor's rebuild orders the most
    /// populated servers first.
    /// </summary>
    [ObservableProperty]
    private bool _isSortAscending;
    
    [ObservableProperty]
    private string _currentSortProperty = "Players";
    
    /// <summary>
    /// Percentage taken from progress messages. It is reset to 0 when loading ends and no row
    /// update is running.
    /// </summary>
    [ObservableProperty]
    private int _loadingProgress;
    
    /// <summary>
    /// True while the last progress message reported an active load. The finally blocks of updates
    /// leave IsLoading on while it is set.
    /// </summary>
    [ObservableProperty]
    private bool _isServerLoading;
    
    /// <summary>
    /// Unfiltered source for every filter pass and for UpdateRowFlags. Rows leave it only through
    /// RemoveRows or a full rebuild.
    /// </summary>
    public BulkObservableCollection<ServerRow> AllRows { get; } = new();
    /// <summary>
    /// Subset of AllRows that passed the filter, kept in the current sort order by Sort.
    /// </summary>
    public BulkObservableCollection<ServerRow> ServerRows { get; } = new();
    /// <summary>
    /// Each change to this collection reruns UpdateLoadingState through the CollectionChanged
    /// handler set in the constructor.
    /// </summary>
    public BulkObservableCollection<ServerRow> DisplayedRows { get; } = new();
    
    [ObservableProperty]
    private ServerRow? _selectedServer;
    
    /// <summary>
    /// Running total of ping updates that matched a cached row. A Reset sets it back to zero.
    /// </summary>
    [ObservableProperty]
    private int _totalPingsUpdated;

    /// <summary>
    /// Reads the store on every access, so it reflects live edits. Filtering works on a clone taken
    /// by CloneFilterForApply instead.
    /// </summary>
    public Filter CurrentFilter => _filterStore.CurrentFilter;

    // Object for reference locking during processing
    private readonly object _processingLock = new object();
    // Row updates and rebuilds run one at a time, so one never clears rows another is appending.
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    
    // Cache for quick server lookup by Ip:QueryPort
    private readonly Dictionary<string, ServerRow> _serverRowsByKey = new();
    /// <summary>
    /// Guards _serverRowsByKey. AddRowsAsync, RemoveRows, the Reset path and Dispose write the
    /// dictionary, and the ping handler reads it.
    /// </summary>
    private readonly object _rowCacheLock = new();

    /// <summary>
    /// Shows the overlay while an update runs, while the server list is loading, or while
    /// DisplayedRows is empty. A filter that hides every row therefore also shows it. IsLoading and
    /// the messages are written only when the computed value differs from the current one.
    /// </summary>
    private void UpdateLoadingState()
    {
        var shouldShow = IsProcessingUpdate || DisplayedRows.Count == 0 || IsServerLoading;
        if (IsLoading != shouldShow)
        {
            IsLoading = shouldShow;

            // The messages are replaced only when the overlay appears because the list is empty
            // and no update is running. A running update sets its own texts.
            if (shouldShow && !IsProcessingUpdate && DisplayedRows.Count == 0)
            {
                // Only set loading message if that was actual loading and not switching
                LoadingMessage = "Loading servers...";
                ProgressMessage = "Please wait";
            }
        }
    }

    /// <summary>
    /// The message can arrive on any thread, so every property change is posted to the dispatcher
    /// at Background priority.
    /// </summary>
    private void OnServerLoadingProgress(object recipient, ServerLoadingProgressMessage message)
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            IsServerLoading = message.IsActive;
            LoadingProgress = message.Percent;

            if (message.IsActive)
            {
                // A running row update keeps its own LoadingMessage, and only the progress line
                // changes.
                if (!IsProcessingUpdate)
                    LoadingMessage = message.IsRefresh ? "Refreshing servers..." : "Loading servers...";

                // With TotalPages 10, ProcessedPages 3 and ServersLoaded 1234 the text reads
                // "pages 3/10" followed by "1,234 servers", using the current culture's group
                // separator.
                if (message.TotalPages > 0)
                    ProgressMessage = $"• pages {message.ProcessedPages}/{message.TotalPages}  •  {message.ServersLoaded:N0} servers";
                else
                    ProgressMessage = $"• {message.ServersLoaded:N0} servers";
            }
            else if (!IsProcessingUpdate)
            {
                // The progress texts are cleared only when loading has stopped and no row update
                // is running. Otherwise that update's finally block clears them.
                ProgressMessage = "";
                LoadingProgress = 0;
            }

            // Runs after the flags above change, so the overlay follows the new IsServerLoading
            // value.
            UpdateLoadingState();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Ping is in the LowPing filter for displayed rows when it is positive and at most MaxPing.
    /// </summary>
    private static bool IsLowPingValue(int ping, int maxPing) => ping > 0 && ping <= maxPing;

    /// <summary>
    /// Coalesces ping-driven view updates through a short timer. A full Sort is only
    /// requested when sorting by Ping; otherwise only RebuildDisplayedRows runs.
    /// </summary>
    private void RequestPingDrivenViewUpdate(bool needsResort)
    {
        // Flags only accumulate until the flush. A resort request from any call inside the same
        // window survives, even if later calls pass false.
        _pingViewRefreshPending = true;
        if (needsResort)
            _pingViewResortPending = true;

        // Only an idle timer is started, so the flush runs one interval after the first request of
        // a burst rather than after the last.
        if (!_pingViewRefreshTimer.IsEnabled)
            _pingViewRefreshTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first makes each tick flush once. The flags are cleared before the work,
    /// so a request made during the sort starts a new window.
    /// </summary>
    private void FlushPingDrivenViewUpdate()
    {
        _pingViewRefreshTimer.Stop();

        // A tick with nothing pending does no work.
        if (!_pingViewRefreshPending)
            return;

        _pingViewRefreshPending = false;
        var doFullSort = _pingViewResortPending;
        _pingViewResortPending = false;

        try
        {
            // Sort contains no await, so it has re-sorted ServerRows and recopied DisplayedRows by
            // the time it returns. The else branch only recopies DisplayedRows in the existing
            // order.
            if (doFullSort)
                Sort(CurrentSortProperty, IsSortAscending);
            else
                RebuildDisplayedRows();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying ping-driven view update");
        }
    }

    /// <summary>
    /// Materialises the updated servers on the sender's thread. The rows are then changed on the
    /// dispatcher at Background priority.
    /// </summary>
    private void OnServerPingsUpdated(object recipient, ServersDataUpdatedMessage message)
    {
        var updatedServers = message.UpdatedServers.ToList();
        
        // An empty batch returns before anything is posted to the dispatcher.
        if (updatedServers.Count == 0)
        {
            _logger.LogTrace("No servers to update pings for");
            return;
        }
            
        _logger.LogDebug("Received ping updates for {Count} servers", updatedServers.Count);
            
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var updatedCount = 0;
                var notFound = 0;
                // Both filter values are read once, so every server in the batch is judged against
                // the same LowPing settings.
                var lowPingFilterActive = _filterStore.CurrentFilter.LowPing;
                var maxPing = _filterStore.CurrentFilter.MaxPing;
                List<ServerRow>? pingedOutRows = null;
                List<ServerRow>? poppedInRows = null;
                
                lock (_rowCacheLock)
                {
                    foreach (var updatedServer in updatedServers)
                    {
                        // Same Ip:QueryPort key format that AddRowsAsync writes and RemoveRows
                        // deletes. A different format would find no rows.
                        var key = $"{updatedServer.Ip}:{updatedServer.QueryPort}";
                        if (_serverRowsByKey.TryGetValue(key, out var row))
                        {
                            var oldPing = row.Ping;
                            // A missing ping is stored as -1. IsLowPingValue and the Ping sort
                            // both treat it as unmeasured.
                            var newPing = updatedServer.Ping ?? -1;
                            
                            row.Ping = newPing;
                            _logger.LogTrace("Updated ping for {ServerKey}: {OldPing} -> {NewPing}",
                                key, oldPing, newPing);
                            updatedCount++;

                            // Row's ping transition against the current LowPing filter:
                            // it either leaves the filtered rows or belongs in them again.
                            if (lowPingFilterActive)
                            {
                                // With maxPing 100: old 80 and new 150 adds the row to
                                // pingedOutRows, old -1 and new 60 adds it to poppedInRows, and
                                // old 150 and new 200 adds it to neither.
                                var wasVisible = IsLowPingValue(oldPing, maxPing);
                                var isVisible = IsLowPingValue(newPing, maxPing);
                                if (wasVisible && !isVisible)
                                {
                                    pingedOutRows ??= new List<ServerRow>();
                                    pingedOutRows.Add(row);
                                }
                                else if (!wasVisible && isVisible)
                                {
                                    poppedInRows ??= new List<ServerRow>();
                                    poppedInRows.Add(row);
                                }
                            }
                        }
                        else
                        {
                            // Servers without a row, for example ones removed meanwhile, are only
                            // counted and logged.
                            notFound++;
                            _logger.LogTrace("ServerRow not found for {ServerKey}", key);
                        }
                    }
                }
                
                if (updatedCount > 0)
                {
                    // The counter is updated after the lock is released, since the property setter
                    // raises change notification.
                    TotalPingsUpdated += updatedCount;
                    _logger.LogDebug("Updated {UpdatedCount} pings, {NotFound} not found, total: {Total}",
                        updatedCount, notFound, TotalPingsUpdated);

                }

                #region Ping filter
                // Rows move here only while LowPing is active. Without it, a ping change needs no
                // membership change.
                if (lowPingFilterActive &&
                    (pingedOutRows?.Count > 0 || poppedInRows?.Count > 0))
                {
                    var pingedOut = 0;
                    if (pingedOutRows?.Count > 0)
                    {
                        // Rows that ping out leave ServerRows and DisplayedRows directly but stay
                        // in AllRows. A later filter pass or ping update can bring them back.
                        ServerRows.RemoveRange(pingedOutRows);
                        DisplayedRows.RemoveRange(pingedOutRows);
                        pingedOut = pingedOutRows.Count;
                    }

                    var poppedIn = 0;
                    if (poppedInRows?.Count > 0)
                    {
                        // Rows that pop in are checked against the whole filter, because passing
                        // the ping test says nothing about the map, text or other criteria.
                        var filterSnapshot = CloneFilterForApply(_filterStore.CurrentFilter);
                        var reappend = _filterService.Filter(poppedInRows, filterSnapshot);
                        if (reappend.Count > 0)
                        {
                            // Rows that still pass are appended to the end of ServerRows. They
                            // reach DisplayedRows only when the timer flushes.
                            ServerRows.AddRange(reappend);
                            poppedIn = reappend.Count;
                        }
                    }

                    if (pingedOut > 0 || poppedIn > 0)
                    {
                        // A full resort is requested only when rows were added while sorting by
                        // Ping. In every other case the flush only recopies DisplayedRows from
                        // ServerRows.
                        var needsResort = poppedIn > 0 &&
                            string.Equals(CurrentSortProperty, "Ping", StringComparison.Ordinal);
                        RequestPingDrivenViewUpdate(needsResort);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing ping updates");
            }
        }, DispatcherPriority.Background);
    }
    
    private void UnsubscribeItems(IEnumerable<DayZServer> servers)
    {
        // The sequence is enumerated twice, once by Count() for the log and once by the loop.
        _logger.LogDebug("Unsubscribing property change events for {Count} servers", servers.Count());
        foreach (var server in servers)
        {
            server.PropertyChanged -= OnServerPropertyChanged;
        }
    }
    
    /// <summary>
    /// Acts only for servers that still have a row in ServerRows, found by a linear scan. The
    /// default view of ServerRows is then refreshed synchronously through Dispatcher.Invoke.
    /// </summary>
    private void OnServerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DayZServer server)
            return;
            
        // Check if server is in the current list
        var existingRow = ServerRows.FirstOrDefault(r => r.Server == server);
        if (existingRow == null)
            return;
            
        _logger.LogTrace("Server property changed: {Property} for {Address}", e.PropertyName, server.Address);
        
        // Update UI on the main thread
        Application.Current.Dispatcher.Invoke(() =>
        {
            var view = CollectionViewSource.GetDefaultView(ServerRows);
            view?.Refresh();
        });
    }
    
    // Batches ping-driven view refreshes.
    private readonly DispatcherTimer _pingViewRefreshTimer;
    /// <summary>
    /// Set by RequestPingDrivenViewUpdate and cleared by FlushPingDrivenViewUpdate.
    /// </summary>
    private bool _pingViewRefreshPending;
    /// <summary>
    /// When set at flush time, the flush runs a full Sort instead of only recopying DisplayedRows.
    /// </summary>
    private bool _pingViewResortPending;

    /// <summary>
    /// Needs Application.Current to exist, because the timer and the change handlers are bound to
    /// its dispatcher. It ends by queuing the first rebuild from the store's current servers.
    /// </summary>
    public ServersGridViewModel(
        IFavoriteServersService favoriteServers,
        FilterStore       filterStore,
        ServerStore       serverStore,
        ServerFilterService filterService,
        ServerHistoryService serverHistory,
        ServerConnectionService serverConnectionService,
        ILogger<ServersGridViewModel> logger,
        ServerHistoryStore historyStore,
        FavoriteServersStore favoriteServersStore)
    {
        _favoriteServers        = favoriteServers;
        _filterStore            = filterStore;
        _serverStore            = serverStore;
        _filterService          = filterService;
        _serverHistory          = serverHistory;
        _serverConnectionService = serverConnectionService;
        _logger                 = logger;
        _historyStore           = historyStore;
        _favoriteServersStore   = favoriteServersStore;
        _messenger              = WeakReferenceMessenger.Default;
        
        // Registration with the weak messenger does not keep this view model alive. Dispose
        // unregisters all four handlers.
        _messenger.Register<FilterChangedMessage>(this, CurrentFilterOnPropertyChanged);
        _messenger.Register<ServersUpdatedMessage>(this, OnServersChanged);
        _messenger.Register<ServersDataUpdatedMessage>(this, OnServerPingsUpdated);
        _messenger.Register<ServerLoadingProgressMessage>(this, OnServerLoadingProgress);
        // A star clicked anywhere (grid or Home) and a join reach the rows' flags.
        _favoriteServers.Changed += (_, _) => Application.Current.Dispatcher.InvokeAsync(UpdateRowFlags);
        // Changed can be raised off the UI thread, so both handlers post UpdateRowFlags to the
        // dispatcher instead of touching the rows directly.
        _serverHistory.Changed += (_, _) => Application.Current.Dispatcher.InvokeAsync(UpdateRowFlags);
        
        DisplayedRows.CollectionChanged += (_, _) => UpdateLoadingState();

         // The tick runs at Background priority on the application dispatcher, so the flush runs
         // on the UI thread like the rest of the row changes.
         _pingViewRefreshTimer = new DispatcherTimer(
             DispatcherPriority.Background,
             Application.Current.Dispatcher)
         {
             Interval = TimeSpan.FromMilliseconds(200)
         };
         _pingViewRefreshTimer.Tick += (_, _) => FlushPingDrivenViewUpdate();
        
        _logger.LogInformation("ServersGridViewModel initialized");
        // The task is discarded. RunSerializedAsync logs any failure, and a Reset that arrives
        // meanwhile waits on the same semaphore.
        _ = RunSerializedAsync(() => RebuildRowsAsync(_serverStore.Servers));
    }
    
    /// <summary>
    /// The field is guarded by a lock, but the setter calls UpdateLoadingState outside it. The
    /// property raises no change notification of its own.
    /// </summary>
    public bool IsProcessingUpdate
    {
        get
        {
            lock (_processingLock)
            {
                return _isProcessingUpdate;
            }
        }
        
        private set
        {
            lock (_processingLock)
            {
                _isProcessingUpdate = value;
            }
            UpdateLoadingState();
        }
    }
    
    /// <summary>
    /// Copies the grid selection into the store. Clearing the selection, or selecting a row without
    /// a server, clears the store's selection.
    /// </summary>
    partial void OnSelectedServerChanged(ServerRow? value)
    {
        if (value?.Server == null)
        {
            _serverStore.SelectedServer = null;
            return;
        }
        
        _logger.LogDebug("Selected server changed: {Address}", value.Server.Address);
        _serverStore.SelectedServer = value.Server;
    }

    # region Message 
    /// <summary>
    /// Add and Remove use the servers carried by the message. A Reset ignores them and rebuilds
    /// from a copy of the store taken when the message arrives.
    /// </summary>
    private void OnServersChanged(object recipient, ServersUpdatedMessage message)
    {
        var (type, servers) = message.Value;
        var serversList = servers.ToList();
        // A Reset rebuilds from the store as it is now, though it may wait behind an earlier update;
        // servers stored after this message come in their own Add.
        var storeServers = type == ServerUpdateType.Reset ? _serverStore.Servers.ToList() : [];
        
        _logger.LogInformation("Servers update received: {Type} ({Count} servers)", type, serversList.Count);
        
        // Invoke returns when the update first awaits, not when it completes; a later update
        // waits in RunSerializedAsync until this one is done.
        Application.Current.Dispatcher.Invoke(() => RunSerializedAsync(async () =>
        {
            // Set inside the serialized action, so an update still waiting behind another does not
            // change the overlay.
            IsProcessingUpdate = true;
            IsLoading = true;
            
            try
            {
                switch (type)
                {
                    case ServerUpdateType.Reset:
                    {
                        _logger.LogDebug("Resetting server rows");
                        LoadingMessage = "Resetting servers...";
                        
                        // Detaches OnServerPropertyChanged from the store's current servers before
                        // their rows are rebuilt.
                        UnsubscribeItems(storeServers);
                        
                        // Clear rows cache
                        lock (_rowCacheLock)
                        {
                            // The same cache is cleared again by RebuildRowsAsync. Clearing it
                            // here first makes ping updates that arrive during the rebuild miss
                            // rather than hit old rows.
                            _serverRowsByKey.Clear();
                        }
                        
                        TotalPingsUpdated = 0;
                        // RebuildRowsAsync sets and clears IsProcessingUpdate itself, so the flag
                        // is already false when this case finishes.
                        await RebuildRowsAsync(storeServers);
                        break;
                    }
                    
                    case ServerUpdateType.Remove:
                    {
                        _logger.LogDebug("Removing {Count} server rows", servers.Count());
                        LoadingMessage = "Removing servers...";
                        ProgressMessage = $"{serversList.Count} servers";
                        
                        // Removal is synchronous. The following Sort recopies DisplayedRows, which
                        // fills the freed places with rows that were beyond ListSize.
                        RemoveRows(serversList);
                        
                        await Sort(CurrentSortProperty, IsSortAscending);
                        break;
                    }

                    case ServerUpdateType.Add:
                    {
                        _logger.LogDebug("Adding {Count} server rows", servers.Count());
                        LoadingMessage = "Adding servers...";
                        ProgressMessage = $"{serversList.Count} servers";
                        
                        // New rows are appended unsorted to ServerRows, so the Sort after it
                        // places them.
                        await AddRowsAsync(serversList);
                        await Sort(CurrentSortProperty, IsSortAscending);
                        break;
                    }
                }
            }
            finally
            {
                // The overlay and the progress texts stay while the server list is still loading,
                // and the progress handler clears them when loading stops.
                IsProcessingUpdate = false;
                if (!IsServerLoading)
                {
                    IsLoading = false;
                    ProgressMessage = "";
                    LoadingProgress = 0;
                }
            }
        }));
    }

    /// <summary>
    /// The semaphore admits one action at a time across the constructor's rebuild and every store
    /// update. Exceptions are logged and swallowed, and the finally block always releases the
    /// semaphore, so one failed update does not block the ones waiting behind it.
    /// </summary>
    private async Task RunSerializedAsync(Func<Task> action)
    {
        await _updateLock.WaitAsync();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Server rows update failed");
        }
        finally
        {
            _updateLock.Release();
        }
    }

    #endregion
    
    #region Update Rows
    
    /// <summary>
    /// Rows are matched to servers with the HashSet's default equality for the server type.
    /// Matching rows are removed from the key cache and from all three collections.
    /// </summary>
    private void RemoveRows(IEnumerable<DayZServer> servers)
    {
        // Use HashSet for faster lookup
        var serversSet = new HashSet<DayZServer>(servers);
        
        // Find all rows to be removed
        var rowsToRemove = AllRows.Where(r => serversSet.Contains(r.Server)).ToList();
        _logger.LogDebug("RemoveRows: {Count} items scheduled for removal", rowsToRemove.Count);
        
        // An update with no matching rows changes nothing.
        if (rowsToRemove.Count > 0)
        {
            // Remove from cache
            lock (_rowCacheLock)
            {
                foreach (var row in rowsToRemove)
                {
                    var key = $"{row.Server.Ip}:{row.Server.QueryPort}";
                    _serverRowsByKey.Remove(key);
                }
            }
            
            // Remove range of rows at once
            AllRows.RemoveRange(rowsToRemove);
            ServerRows.RemoveRange(rowsToRemove);
            DisplayedRows.RemoveRange(rowsToRemove);
            
            _logger.LogInformation("Removed {Count} server rows", rowsToRemove.Count);
        }
    }
    
    /// <summary>
    /// The filter snapshot is taken before any row is built, so the whole batch is judged by one
    /// filter. A filter change meanwhile reaches these rows through its own pass over AllRows.
    /// </summary>
    private async Task AddRowsAsync(IEnumerable<DayZServer> servers)
    {
        var serversList = servers.ToList();
        _logger.LogDebug("AddRowsAsync: creating rows for {Count} servers", serversList.Count);
        var filterSnapshot = CloneFilterForApply(_filterStore.CurrentFilter);
        // Favourite and joined flags are set from these sets when a row is created and again by
        // UpdateRowFlags when favourites or history change.
        var favorites = _favoriteServersStore.Favorites;
        // Both sets are read once, and each row's flags come from them at creation. Later changes
        // reach existing rows through UpdateRowFlags.
        var joinedSet = _historyStore.Adresses;
        
        var rows = new List<ServerRow>(serversList.Count);
        var processed = 0;
        
        foreach (var server in serversList)
        {
            var isFavorite = favorites.Contains(server.Address);
            var isJoined = joinedSet.Contains(server.Address);

            var row = new ServerRow();
            // Rows are initialised one at a time, each awaited before the next, which keeps
            // progress reporting in order.
            await row.InitAsync(server, isFavorite, isJoined);

            rows.Add(row);

            // Add to cache
            var key = $"{server.Ip}:{server.QueryPort}";
            lock (_rowCacheLock)
            {
                // The indexer overwrites an existing entry, so when two servers share an
                // Ip:QueryPort key the later row is the one ping updates reach.
                _serverRowsByKey[key] = row;
            }

            processed++;
            // With 250 servers the progress text changes at 100 and 200. The last partial hundred
            // is not reported.
            if (processed % 100 == 0)
            {
                ProgressMessage = $"Processing {processed}/{serversList.Count} servers... ";
            }
        }
        
        // Add all new rows to collections
        AllRows.AddRange(rows);

        // Apply the current filter to the new rows in chunks.
        var addVersion = Volatile.Read(ref _applyFilterVersion);

        // Rows are already in AllRows, so a filter pass started during this loop sees them. The
        // chunks of 300 split 700 rows into 300, 300 and 100, and each await lets the UI run
        // between them.
        foreach (var chunk in rows.Chunk(300))
        {
            var visibleInChunk = await _filterService.FilterServersAsync(chunk, filterSnapshot);
            // A filter pass started meanwhile rebuilds ServerRows from AllRows, new rows included.
            if (addVersion != Volatile.Read(ref _applyFilterVersion))
                break;
            // Only rows that passed the snapshot filter are appended. Their order is set by the
            // Sort the caller runs afterwards.
            ServerRows.AddRange(visibleInChunk);
            _logger.LogInformation(
                "Added {Count} new rows",
                visibleInChunk.Count());
        }
    }

    /// <summary>
    /// Clears all three collections and the key cache, then adds every server and sorts. The
    /// constructor and the Reset case both use it.
    /// </summary>
    private async Task RebuildRowsAsync(IEnumerable<DayZServer> servers)
    {
        _logger.LogInformation("Rebuilding all server rows ({Count} servers)", servers.Count());
        IsProcessingUpdate = true;
        IsLoading = true;
        LoadingMessage = "Rebuilding server list...";
        
        try
        {
            // Clear cache
            AllRows.Clear();
            ServerRows.Clear();
            DisplayedRows.Clear();
            lock (_rowCacheLock)
            {
                _serverRowsByKey.Clear();
            }
            
            // Add servers
            await AddRowsAsync(servers);
            
            // Sorting
            LoadingMessage = "Sorting... ";
            await Sort(CurrentSortProperty, IsSortAscending);
        }
        finally
        {
            IsProcessingUpdate = false;
            if (!IsServerLoading)
            {
                IsLoading = false;
                ProgressMessage = "";
                LoadingProgress = 0;
            }
        }
    }
    
    /// <summary>
    /// Compares the first ListSize rows of ServerRows with DisplayedRows by reference. If both hold
    /// the same rows in the same order, DisplayedRows is left untouched and raises no change
    /// events.
    /// </summary>
    private void RebuildDisplayedRows()
    {
        _logger.LogTrace("Rebuilding displayed rows (limit {ListSize})", ListSize);
        var maxRows = ServerRows.Take(ListSize).ToList();
        
        // Check if DisplayedRows needs updating
        var needsUpdate = false;
        if (maxRows.Count != DisplayedRows.Count)
        {
            needsUpdate = true;
        }
        else
        {
            // Compare element by element
            for (var i = 0; i < maxRows.Count; i++)
            {
                if (DisplayedRows[i] != maxRows[i])
                {
                    needsUpdate = true;
                    break;
                }
            }
        }
        
        if (!needsUpdate)
        {
            _logger.LogTrace("DisplayedRows unchanged, skipping rebuild");
            return;
        }

        // Clearing and refilling raises change events only when the contents or their order really
        // differ.
        DisplayedRows.Clear();
        DisplayedRows.AddRange(ServerRows.Take(ListSize));
        UpdateLoadingState();
    }

    #endregion
    #region Sorting & Filtering
    
    /// <summary>
    /// Incremented by each BeginApplyFilters. Filter passes and AddRowsAsync compare the value they
    /// captured with it to detect that a newer pass has started.
    /// </summary>
    private int _applyFilterVersion;
    private CancellationTokenSource? _applyFilterCts;
    private readonly object _applyFilterLock = new();

    /// <summary>
    /// Cancels and disposes the previous pass's token source and creates a new one under the lock.
    /// The returned version and token identify the new pass.
    /// </summary>
    private (int Version, CancellationToken Token) BeginApplyFilters()
    {
        var version = Interlocked.Increment(ref _applyFilterVersion);
        CancellationToken token;
        lock (_applyFilterLock)
        {
            // The older pass checks its token only after its filtering finishes, so it still
            // completes the filtering but then discards the result.
            _applyFilterCts?.Cancel();
            _applyFilterCts?.Dispose();
            _applyFilterCts = new CancellationTokenSource();
            token = _applyFilterCts.Token;
        }

        return (version, token);
    }

    /// <summary>
    /// Copies the scalar settings and only the selected map, region and version items into a new
    /// Filter. Background filtering therefore works on values that later UI edits cannot change
    /// mid-pass, and a null FilterText becomes an empty string.
    /// </summary>
    private static Filter CloneFilterForApply(Filter source)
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

        foreach (var m in source.AvailableMaps.Where(x => x.IsSelected))
            clone.AvailableMaps.Add(new FilterItem(m.Name, true, m.Count));

        foreach (var r in source.AvailableRegions.Where(x => x.IsSelected))
            clone.AvailableRegions.Add(new FilterItem(r.Name, true, r.Count));

        foreach (var v in source.AvailableVersions.Where(x => x.IsSelected))
            clone.AvailableVersions.Add(new FilterItem(v.Name, true, v.Count));

        return clone;
    }
    
    /// <summary>Re-filters <see cref="AllRows"/> with the current filter.</summary>
    private async Task ApplyFiltersFromAllRowsAsync(int version, CancellationToken token)
    {
        try
        {
            IsProcessingUpdate = true;
            IsLoading = true;
            LoadingMessage = "Applying filters...";

            // AllRows is copied before the first await, so rows added or removed during filtering
            // do not affect this pass.
            var rows = AllRows.ToList();
            var filterSnapshot = CloneFilterForApply(_filterStore.CurrentFilter);

            var filteredRows = await _filterService.FilterServersAsync(rows, filterSnapshot);

            // A stale pass returns without writing ServerRows. For example, passes with versions 5
            // and 6 run together: version 5 finishes second, sees 6, and leaves the result of pass
            // 6 in place.
            if (token.IsCancellationRequested || version != Volatile.Read(ref _applyFilterVersion))
                return;

            ServerRows.Clear();
            ServerRows.AddRange(filteredRows);

            // Sort also recopies DisplayedRows from the refiltered ServerRows.
            await Sort(CurrentSortProperty, IsSortAscending);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying filters");
        }
        finally
        {
            // Only the newest pass clears the update flag, so an older pass finishing first cannot
            // hide the overlay of a newer one that is still running.
            if (version == Volatile.Read(ref _applyFilterVersion))
            {
                IsProcessingUpdate = false;
                if (!IsServerLoading)
                    IsLoading = false;
            }
        }
    }
    
    [RelayCommand]
    private async Task ToggleFavorite(ServerRow? row)
    {
        // A null argument falls back to the selected row. Without a server or address the command
        // does nothing.
        row ??= SelectedServer;
        if (row?.Server == null) return;

        var address = row.Server.Address;
        if (string.IsNullOrWhiteSpace(address)) return;

        // The flag flips before the service call. If the call throws, the row keeps its new flag.
        row.Favorite = !row.Favorite; // optimistic UI
        _logger.LogInformation("Toggling favorite for {Address} → {Favorite}", address, row.Favorite);

        if (row.Favorite)
        {
            // The store set is what AddRowsAsync reads when creating rows, so later rebuilds keep
            // the flag. It changes before the service, whose Changed handlers read it.
            _favoriteServersStore.Favorites.Add(address);
            await _favoriteServers.AddAsync(address);
        }
        else
        {
            _favoriteServersStore.Favorites.Remove(address);
            await _favoriteServers.RemoveAsync(address);
        }

        // With the favourites filter on, a new pass re-filters AllRows so an unstarred row leaves
        // the list and a starred one can enter it.
        if (_filterStore.CurrentFilter.Favourite)
        {
            var (v, ct) = BeginApplyFilters();
            _ = ApplyFiltersFromAllRowsAsync(v, ct);
        }
    }

    /// <summary>
    /// Sets every row's favourite and played-before flags from the stores, which change before
    /// the services raise Changed.
    /// </summary>
    private void UpdateRowFlags()
    {
        // Covers every row in AllRows, including rows hidden by the filter, so their flags are
        // already correct when a later pass brings them back.
        foreach (var row in AllRows)
        {
            row.Favorite = _favoriteServersStore.Favorites.Contains(row.Address);
            row.Joined = _historyStore.Adresses.Contains(row.Address);
        }
    }

    /// <summary>
    /// Only flips the filter property. Rows are re-filtered when a FilterChangedMessage reaches
    /// CurrentFilterOnPropertyChanged.
    /// </summary>
    [RelayCommand]
    private void ToggleFavoritesFilter()
        => _filterStore.CurrentFilter.Favourite = !_filterStore.CurrentFilter.Favourite;

    /// <summary>
    /// The store's selection is set to this server before connecting. Connection failures are
    /// logged and not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task JoinServer(ServerRow? row)
    {
        row ??= SelectedServer;
        var server = row?.Server;
        if (server == null) return;

        try
        {
            _serverStore.SelectedServer = server;
            await _serverConnectionService.ConnectToServer(server);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to join server {Address}", server.Address);
        }
    }

    [RelayCommand]
    private void ToggleModsExpanded(ServerRow? row)
    {
        // A null row is ignored, and each call toggles the expansion state.
        if (row == null) return;
        row.IsModsExpanded = !row.IsModsExpanded;
    }

    [RelayCommand]
    private void CopyAddress(string? address)
    {
        // Blank input is ignored. A clipboard failure is logged as a warning and not rethrown.
        if (string.IsNullOrWhiteSpace(address)) return;
        try { Clipboard.SetText(address); }
        catch (Exception ex) { _logger.LogWarning(ex, "Clipboard copy failed"); }
    }

    [RelayCommand]
    private void OpenModInSteam(ModInfo? mod)
    {
        // Returns for a null mod, a null WorkshopId or an id of 0. Otherwise it opens the mod's
        // workshop page, and any exception from opening it is swallowed.
        if (mod?.WorkshopId is not (ulong id and > 0)) return;
        try { ExternalLink.TryOpen($"https://steamcommunity.com/sharedfiles/filedetails/?id={id}"); }
        catch { }
    }
    
    /// <summary>
    /// Each filter change starts a new pass that supersedes any running one. The pass's task is
    /// discarded, and its errors are logged inside it.
    /// </summary>
    private void CurrentFilterOnPropertyChanged(object recipient, FilterChangedMessage message)
    {
        _logger.LogInformation("Filter changed, applying filters to existing rows");
        var (v, ct) = BeginApplyFilters();
        _ = ApplyFiltersFromAllRowsAsync(v, ct);
    }
    
    /// <summary>
    /// The generated command cannot start again while a sort is running. Clicking the current
    /// column reverses the direction, and clicking a new column starts ascending. For example, a
    /// Players descending grid goes to Players ascending, and a click on Name then gives Name
    /// ascending. A null or unknown name is stored as the column, and Sort then leaves the order
    /// unchanged with a warning.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task GridSort(string? propertyName)
    {
        _logger.LogDebug("GridSort: sorting by {Property} (ascending={Ascending})",
            propertyName, CurrentSortProperty == propertyName ? !IsSortAscending : true);
        IsProcessingUpdate = true;
        IsLoading = true;
        LoadingMessage = $"Sorting by {propertyName}...";
        
        try
        {
            if (CurrentSortProperty == propertyName)
                IsSortAscending = !IsSortAscending;
            else
            {
                CurrentSortProperty = propertyName;
                IsSortAscending = true;
            }

            await Sort(CurrentSortProperty, IsSortAscending);
        }
        finally
        {
            IsProcessingUpdate = false;
            if (!IsServerLoading)
                IsLoading = false;
        }
    }
    
    [RelayCommand]
    private async Task RefreshPing(ServerRow? row)
    {
        // A null row is ignored. The message carries only the server.
        if (row == null)
            return;
            
        _messenger.Send(new RefreshServerPingMessage(row.Server));
    }
    
    /// <summary>
    /// Builds a lazy ordering over ServerRows for the named column, replaces the collection with
    /// the result, then recopies DisplayedRows. An unknown name returns before any collection is
    /// touched. OrderBy is stable, so rows with equal keys keep their previous order.
    /// </summary>
    private async Task Sort(string propertyName, bool isSortAscending)
    {
        _logger.LogDebug("Sorting by {Property} (ascending={Ascending})", propertyName, isSortAscending);
        
        Func<IEnumerable<ServerRow>, IEnumerable<ServerRow>> sortFunc = rows => rows; // default: no sorting
            switch (propertyName)
            {
            case "Name":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Name)
                    : rows.OrderByDescending(s => s.Name);
                    break;
            case "Map":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Map)
                    : rows.OrderByDescending(s => s.Map);
                    break;
            case "Region":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Region)
                    : rows.OrderByDescending(s => s.Region);
                    break;
            // The first key is Unknown, where false sorts before true, so unparseable times come
            // last in both directions. Only band and delta are reversed for descending.
            case "Time":
                sortFunc = rows => isSortAscending
                    ? rows.Select(r => new { Row = r, TimeKey = GetServerRowTimeOfDayKey(r) })
                        .OrderBy(x => x.TimeKey.Unknown)
                        .ThenBy(x => x.TimeKey.Band)
                        .ThenBy(x => x.TimeKey.Delta).Select(x => x.Row)
                    : rows.Select(r => new { Row = r, TimeKey = GetServerRowTimeOfDayKey(r) })
                        .OrderBy(x => x.TimeKey.Unknown)
                        .ThenByDescending(x => x.TimeKey.Band)
                        .ThenByDescending(x => x.TimeKey.Delta)
                        .Select(x => x.Row);
                    break;
            case "Players":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Server!.Players)
                    : rows.OrderByDescending(s => s.Server!.Players);
                    break;
            // Ascending pings 40, -1, 25 become 25, 40, -1, and descending they become 40, 25, -1.
            // Unmeasured rows are separated by the first key, so the sentinel Key values never
            // decide their position.
            case "Ping":
                sortFunc = rows =>
                {
                    // Ping <= 0 means "not measured", not a real 0 ms; such rows are
                    // placed last in either direction.
                    var pingKeyed = rows.Select(r =>
                    {
                        var unmeasured = r.Ping <= 0;
                        var key = unmeasured
                            ? (isSortAscending ? int.MaxValue : int.MinValue)
                            : r.Ping;
                        return new { Row = r, Unmeasured = unmeasured, Key = key };
                    });

                    return isSortAscending
                        ? pingKeyed
                            .OrderBy(x => x.Unmeasured)
                            .ThenBy(x => x.Key)
                            .Select(x => x.Row)
                        : pingKeyed
                            .OrderBy(x => x.Unmeasured)
                            .ThenByDescending(x => x.Key)
                            .Select(x => x.Row);
                };
                break;
            case "Version":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Version)
                    : rows.OrderByDescending(s => s.Version);
                    break;
            case "HasPassword":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Server!.PasswordRequired)
                    : rows.OrderByDescending(s => s.Server!.PasswordRequired);
                    break;
            // Ascending puts non-favourites first, because false sorts before true.
            case "Favorite":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Favorite)
                    : rows.OrderByDescending(s => s.Favorite);
                    break;
                default:
                    _logger.LogWarning("Unknown sort property: {Property}", propertyName);
                    return;
            }
            
        // ToList runs the lazy ordering before Clear empties the source it reads from.
        var sorted = sortFunc(ServerRows).ToList();
        ServerRows.Clear();
        ServerRows.AddRange(sorted);
        _logger.LogInformation("Sorted {Count} rows by {Property}", sorted.Count, propertyName);

        // Recopy DisplayedRows only when the first ListSize rows actually changed.
        RebuildDisplayedRows();
    }
    #endregion
        
    /// <summary>
    /// Sort key for the time column: day-band times first, then night-band times, each ordered
    /// by time elapsed since the band's start. Unparseable times sort last in either direction.
    /// </summary>
    private static (bool Unknown, int Band, TimeSpan Delta) GetServerRowTimeOfDayKey(ServerRow row)
    {
        // A row without a server or with an unparseable time gets the key (true, 0, Zero), which
        // sorts last.
        if (row.Server is null || !ServerTimeOfDay.TryParseServerTime(row.Server.Time, out var t))
            return (true, 0, TimeSpan.Zero);

        var d0 = ServerTimeOfDay.DayStart;
        var n0 = ServerTimeOfDay.NightStart;
        bool inDayBroadNight;
        // The else branch handles a day band that runs past midnight, when DayStart is later than
        // NightStart.
        if (d0 <= n0)
            inDayBroadNight = t >= d0 && t < n0;
        else
            inDayBroadNight = t >= d0 || t < n0;

        var order = inDayBroadNight ? d0 : n0;
        var delta = t - order;
        // A time before its band's start wraps around the day. If the night band began at 21:00, a
        // time of 02:00 gives -19 hours plus 24, that is 5 hours.
        if (delta < TimeSpan.Zero)
            delta += TimeSpan.FromHours(24);

        // Day-band times get band 0 and night-band times get band 1, so ascending order lists the
        // day band first.
        return (false, inDayBroadNight ? 0 : 1, delta);
    }
    
    /// <summary>
    /// Unregisters from messages, stops pending work and clears the row cache.
    /// </summary>
    public void Dispose()
    {
        // Unregistering first stops new messages from queuing more row or filter work.
        _messenger.UnregisterAll(this);
        _pingViewRefreshTimer.Stop();
        
        lock (_applyFilterLock)
        {
            // Cancelling makes a running filter pass discard its result. The field is set to null
            // so no later call touches the disposed source.
            _applyFilterCts?.Cancel();
            _applyFilterCts?.Dispose();
            _applyFilterCts = null;
        }
        
        lock (_rowCacheLock)
        {
            // Cleared under the same lock the ping handler uses, so a ping update already queued
            // finds no rows to change.
            _serverRowsByKey.Clear();
        }
        
        _logger.LogInformation("ServersGridViewModel disposed");
    }
}
