/*
 * Keeps a filtered, sorted list of server rows (ServerRows) and a view of its first ListSize rows
 * (DisplayedRows) for the grid. Messenger notifications start the updates: a filter change or a
 * Reset rebuilds everything from a snapshot of the server store, while Add and Remove patch the
 * rows and then sort them again. Each of these updates goes through RunSerializedAsync, so only
 * one holds _updateLock at a time. Sort always finishes by calling RebuildDisplayedRows, so the
 * visible list follows the current order. Selection and favorite toggles are written back to the
 * server store and the favorites store.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Servers;
using DraneLix.Services;
using DraneLix.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace DraneLix.ViewModels.MainWindow;

public partial class ServersGridViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on DisplayedRows; with 9000 filtered rows, only the first 7000 in sort order are
    /// shown.
    /// </summary>
    private const int ListSize = 7000;
    private readonly IFavoriteServersService _favoriteServers;
    private readonly FavoriteServersStore _favoriteServersStore;
    private readonly FilterService _filterService;
    private readonly FilterStore _filterStore;
    private readonly ServerHistoryStore _historyStore;
    private readonly ILogger<ServersGridViewModel> _logger;
    private readonly WeakReferenceMessenger _messenger;
    private readonly ServerHistoryService _serverHistory;
    private readonly ServersFetcher _serversFetcher;
    /// <summary>
    /// Guards only _isProcessingUpdate, so the flag can be read from any thread.
    /// </summary>
    private readonly object _processingLock = new();
    /// <summary>
    /// Allows one row update at a time; RunSerializedAsync waits on it and always releases it.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly ServerStore _serverStore;

    /// <summary>
    /// Together with _isSortAscending = false, the starting order puts the servers with the most
    /// players first.
    /// </summary>
    private string currentSortProperty = "Players";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadingMessage = "Loading...";

    [ObservableProperty]
    private string _progressMessage = "";


    private bool _isProcessingUpdate;

    private bool _isSortAscending = false;

    [ObservableProperty] private ServerRow? _selectedServer;

    public ServersGridViewModel(
        IFavoriteServersService favoriteServers,
        FilterStore filterStore,
        ServerStore serverStore,
        FilterService filterService,
        ServerHistoryService serverHistory,
        ILogger<ServersGridViewModel> logger,
        ServerHistoryStore historyStore,
        FavoriteServersStore favoriteServersStore,
        ServersFetcher serversFetcher)
    {
        _favoriteServers = favoriteServers;
        _filterStore = filterStore;
        _serverStore = serverStore;
        _filterService = filterService;
        _serverHistory = serverHistory;
        _logger = logger;
        _historyStore = historyStore;
        _favoriteServersStore = favoriteServersStore;
        _serversFetcher = serversFetcher;

        // WeakReferenceMessenger holds recipients weakly, so these registrations do not keep the
        // view model alive.
        _messenger = WeakReferenceMessenger.Default;
        _messenger.Register<FilterChangedMessage>(this, CurrentFilterOnPropertyChanged);

        _messenger.Register<ServersUpdatedMessage>(this, OnServersChanged);
        // Any change to the visible rows, including each Clear and AddRange, recomputes IsLoading.
        DisplayedRows.CollectionChanged += (s, e) => { UpdateLoadingState(); };
        
        _logger.LogInformation("ServersGridViewModel initialized");
        // The task is discarded; RunSerializedAsync logs any failure instead of throwing it.
        _ = RunSerializedAsync(() => RebuildRowsAsync(_serverStore.Servers));
    }

    /// <summary>
    /// Holds every row that passed the current filter, in the current sort order; rows rejected by
    /// the filter never enter it.
    /// </summary>
    public BulkObservableCollection<ServerRow> ServerRows { get; } = new();
    public BulkObservableCollection<ServerRow> DisplayedRows { get; } = new();

    /// <summary>
    /// Setting the flag recomputes IsLoading after the lock is released.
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
    /// Shows loading while an update runs or while nothing is visible; IsLoading is written only
    /// when its value differs, which avoids extra change notifications.
    /// </summary>
    private void UpdateLoadingState()
    {
        var shouldBeLoading = IsProcessingUpdate || DisplayedRows.Count == 0;
        // The inner condition holds only when the visible list is empty and no update is running,
        // so the messages are set back to their defaults.
        if (IsLoading != shouldBeLoading)
        {
            IsLoading = shouldBeLoading;

            // Сбрасываем сообщения если загрузка завершена и данных нет
            if (shouldBeLoading && !IsProcessingUpdate && DisplayedRows.Count == 0)
            {
                LoadingMessage = "Loading servers...";
                ProgressMessage = "Please wait";
            }
        }
    }

    /// <summary>
    /// Counting and then looping enumerates servers twice, so a lazy sequence runs twice.
    /// </summary>
    private void UnsubscribeItems(IEnumerable<DayZServer> servers)
    {
        _logger.LogDebug("Unsubscribing property change events for {Count} servers", servers.Count());
        foreach (var server in servers)
        {
            server.PropertyChanged -= OnServerPropertyChanged;
        }
    }

    /// <summary>
    /// Finds the row by a linear scan comparing Server with ==, then refreshes the default view of
    /// ServerRows on the UI thread, since the change may be raised off it.
    /// </summary>
    private void OnServerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not DayZServer server) return;

        var row = ServerRows.FirstOrDefault(r => r.Server == server);
        if (row == null) return;

        _logger.LogTrace("Server property changed: {Property} for {Address}", e.PropertyName, server.Address);

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Для производительности можно обновлять только конкретные свойства,
            // но для простоты обновляем всю строку
            var view = CollectionViewSource.GetDefaultView(ServerRows);
            view?.Refresh();
        });
    }

    /// <summary>
    /// Handles Reset, Remove and Add notifications; any other type does nothing beyond resetting
    /// the flags in finally.
    /// </summary>
    private void OnServersChanged(object recipient, ServersUpdatedMessage message)
    {
        var (type, servers) = message.Value;

        _logger.LogInformation("Servers update received: {Type} ({Count} servers)", type, servers.Count());
        // A Reset rebuilds from the store as it is now, though it may wait behind an earlier update;
        // servers stored after this message come in their own Add.
        var storeServers = type == ServerUpdateType.Reset ? _serverStore.Servers.ToList() : [];

        // Invoke returns once RunSerializedAsync reaches its first unfinished await; the returned
        // task is not awaited, so the messenger call does not wait for the update to finish.
        Application.Current.Dispatcher.Invoke(() => RunSerializedAsync(async () =>
        {
            IsProcessingUpdate = true;
            IsLoading = true;

            try
            {
                switch (type)
                {
                    case ServerUpdateType.Reset:
                        _logger.LogDebug("Resetting server rows");
                        LoadingMessage = "Resetting servers...";
                        // Detaches the row handler from the snapshot servers before their rows are
                        // rebuilt.
                        UnsubscribeItems(storeServers);
                        await RebuildRowsAsync(storeServers);
                        break;

                    case ServerUpdateType.Remove:
                        _logger.LogDebug("Removing {Count} server rows", servers.Count());
                        LoadingMessage = "Removing servers...";
                        ProgressMessage = $"{servers.Count()} servers";

                        // The order is restored after the removal so that the visible rows shift
                        // up correctly.
                        RemoveRows(servers);
                        await Sort(currentSortProperty, _isSortAscending);
                        break;

                    case ServerUpdateType.Add:
                        _logger.LogDebug("Adding {Count} server rows", servers.Count());
                        LoadingMessage = "Adding servers...";
                        ProgressMessage = $"{servers.Count()} servers";

                        // Rows are appended unsorted, so the Sort call after it is needed to put
                        // them in place.
                        await AddRowsAsync(servers);
                        await Sort(currentSortProperty, _isSortAscending);
                        break;
                }
            }
            finally
            {
                // These reset the flags even if the update threw; RebuildRowsAsync also sets them
                // in its own finally.
                IsProcessingUpdate = false;
                IsLoading = false;
                ProgressMessage = "";
            }
        }));
    }

    /// <summary>
    /// Runs action under _updateLock. An exception is logged and swallowed, so callers that discard
    /// the task lose nothing unobserved, and the next waiter is still let in.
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

    /// <summary>
    /// Rows are matched by the HashSet's equality for DayZServer, which gives a constant-time check
    /// per row.
    /// </summary>
    private void RemoveRows(IEnumerable<DayZServer> servers)
    {
        var serverSet = new HashSet<DayZServer>(servers);
        // ToList finishes the query before RemoveRange changes the collection it reads.
        var rowsToRemove = ServerRows
            .Where(r => serverSet.Contains(r.Server))
            .ToList();

        _logger.LogDebug("RemoveRows: {Count} items scheduled for removal", rowsToRemove.Count);

        if (rowsToRemove.Count > 0)
        {
            ServerRows.RemoveRange(rowsToRemove);
            _logger.LogInformation("Removed {Count} server rows", rowsToRemove.Count);
        }
    }

    /// <summary>
    /// Rows are created one by one, then filtered in chunks and appended; favorite and joined flags
    /// are looked up by address in the stores as they are at this call.
    /// </summary>
    private async Task AddRowsAsync(IEnumerable<DayZServer> servers)
    {
        var serversList = servers.ToList();
        _logger.LogDebug("AddRowsAsync: creating rows for {Count} servers", serversList.Count);

        var favorites = _favoriteServersStore.Favorites;
        var joinedSet = _historyStore.Adresses;

        var rows = new List<ServerRow>(serversList.Count);

        int processed = 0;
        foreach (var server in serversList)
        {
            var isFav = favorites.Contains(server.Address);
            var isJoined = joinedSet.Contains(server.Address);

            var row = new ServerRow();
            await row.InitAsync(server, isFav, isJoined);

            rows.Add(row);

            processed++;
            // For 250 servers, progress is reported at 100 and 200.
            if (processed % 100 == 0)
            {
                ProgressMessage = $"Processing {processed}/{serversList.Count} servers...";
            }
        }

        // For 650 rows, the chunks are 300, 300 and 50; only rows that pass the current filter are
        // appended.
        foreach (var chunk in rows.Chunk(300))
        {
            var f = await _filterService.FilterServersAsync(chunk, _filterStore.CurrentFilter);
            ServerRows.AddRange(f);
            _logger.LogInformation("Added {Count} new rows", f.Count());
        }
    }

    /// <summary>
    /// Clears ServerRows and builds it again from servers; DisplayedRows keeps its old rows until
    /// Sort calls RebuildDisplayedRows.
    /// </summary>
    private async Task RebuildRowsAsync(IEnumerable<DayZServer> servers)
    {
        _logger.LogInformation("Rebuilding all server rows ({Count} servers)", servers.Count());

        // Устанавливаем флаг сразу
        IsProcessingUpdate = true;
        IsLoading = true;
        LoadingMessage = "Rebuilding server list...";

        try
        {
            ServerRows.Clear();
            await AddRowsAsync(servers);

            LoadingMessage = "Sorting...";

            await Sort(currentSortProperty, _isSortAscending);
        }
        finally
        {
            IsProcessingUpdate = false;
            IsLoading = false;
            ProgressMessage = "";
        }
    }

    private void RebuildDisplayedRows()
    {
        _logger.LogTrace("Rebuilding displayed rows (limit {ListSize})", ListSize);
        // The first ListSize rows in the current order; fewer if ServerRows is shorter.
        var newDisplayed = ServerRows.Take(ListSize).ToList();

        // Проверяем, действительно ли нужно обновлять
        bool needsUpdate = true;
        // When the count matches and every position holds the same row (by !=), the rebuild is
        // skipped, so the grid is not cleared and refilled for nothing.
        if (newDisplayed.Count == DisplayedRows.Count)
        {
            needsUpdate = false;
            for (int i = 0; i < DisplayedRows.Count; i++)
            {
                if (DisplayedRows[i] != newDisplayed[i])
                {
                    needsUpdate = true;
                    break;
                }
            }

            if (!needsUpdate)
            {
                _logger.LogTrace("DisplayedRows unchanged, skipping rebuild");
                return;
            }
        }
        // The order matters: the rows are cleared and then refilled, and each step fires
        // CollectionChanged and UpdateLoadingState.
        DisplayedRows.Clear();
        DisplayedRows.AddRange(ServerRows.Take(ListSize));
        UpdateLoadingState();
    }

    /// <summary>
    /// Acts only when both the store's selectedServer and the grid selection are set; the address
    /// used is the one from the store.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavorite()
    {
        if (_serverStore.selectedServer != null && SelectedServer != null)
        {
            // The row flag is flipped before it is saved, so the following branch follows the new
            // value.
            SelectedServer!.Favorite = !SelectedServer.Favorite;
            _logger.LogInformation("Toggling favorite for {Address} → {Favorite}", 
                _serverStore.selectedServer.Address, 
                SelectedServer.Favorite);
            
            if (SelectedServer.Favorite)
            {
                await _favoriteServers.AddAsync(_serverStore.selectedServer.Address);
                // Keeps the in-memory favorites in step, so rows built later in AddRowsAsync get
                // the right flag.
                _favoriteServersStore.Favorites.Add(_serverStore.selectedServer.Address);
            }
            else
            {
                await _favoriteServers.RemoveAsync(_serverStore.selectedServer.Address);
                _favoriteServersStore.Favorites.Remove(_serverStore.selectedServer.Address);
            }
        }
    }

    partial void OnSelectedServerChanged(ServerRow? value)
    {
        // Clearing the selection leaves the store's SelectedServer as it was.
        if (value == null)
            return;
        
        _logger.LogDebug("Selected server changed: {Address}", value.Server.Address);
        _serverStore.SelectedServer = value.Server;
    }

    /// <summary>
    /// Called for every FilterChangedMessage; the rows are rebuilt from scratch because rows
    /// rejected by the old filter are not kept anywhere.
    /// </summary>
    private void CurrentFilterOnPropertyChanged(object recipient, FilterChangedMessage message)
    {
        _logger.LogInformation("Filter changed, rebuilding rows");
        LoadingMessage = "Applying filters...";
        // Emptying the visible rows fires UpdateLoadingState; if IsLoading was false, that resets
        // LoadingMessage to the default "Loading servers..." text.
        DisplayedRows.Clear();

        // The store is read now, so a rebuild that waits does not take in servers whose Add follows.
        var storeServers = _serverStore.Servers.ToList();
        _ = RunSerializedAsync(() => RebuildRowsAsync(storeServers));
    }

    /// <summary>
    /// Clicking the current column reverses the direction; a new column starts ascending, so
    /// clicking "Name" after the start state gives Name A–Z.
    /// </summary>
    [RelayCommand]
    private async Task GridSort(string propertyName)
    {
        _logger.LogDebug("GridSort: sorting by {Property} (ascending={Ascending})", 
            propertyName, 
            currentSortProperty == propertyName ? !_isSortAscending : true);
        
        IsProcessingUpdate = true;
        IsLoading = true;
        LoadingMessage = "Sorting by " + propertyName + "...";

        try
        {
            // The name is stored even if Sort does not recognise it; later sorts from Add and
            // Remove then log a warning and leave the order unchanged.
            if (currentSortProperty == propertyName)
            {
                _isSortAscending = !_isSortAscending;
            }
            else
            {
                currentSortProperty = propertyName;
                _isSortAscending = true;
            }

            await Sort(currentSortProperty, _isSortAscending);
        }
        finally
        {
            IsProcessingUpdate = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Chooses a key for propertyName; an unknown name returns before ServerRows is touched.
    /// OrderBy is stable, so rows with equal keys keep their previous relative order.
    /// </summary>
    private async Task Sort(string propertyName, bool isSortAscending)
    {
        _logger.LogDebug("Sorting by {Property} (ascending={Ascending})", propertyName, isSortAscending);
        
        // Identity function; every known case replaces it and the default case returns, so it is
        // never applied.
        Func<IEnumerable<ServerRow>, IEnumerable<ServerRow>> sortFunc = rows => rows;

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

            case "Players":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Server.Players)
                    : rows.OrderByDescending(s => s.Server.Players);
                break;

            case "Ping":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Ping)
                    : rows.OrderByDescending(s => s.Ping);
                break;

            case "Version":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Version)
                    : rows.OrderByDescending(s => s.Version);
                break;

            // Boolean keys order false before true, so ascending puts servers without a password
            // first.
            case "HasPassword":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Server.PasswordRequired)
                    : rows.OrderByDescending(s => s.Server.PasswordRequired);
                break;
            case "Favorite":
                sortFunc = rows => isSortAscending
                    ? rows.OrderBy(s => s.Favorite)
                    : rows.OrderByDescending(s => s.Favorite);
                break;
            default:
                _logger.LogWarning("Unknown sort property: {Property}", propertyName);
                return;
        }


        // ToList is needed: sortFunc is lazy over ServerRows, and clearing the collection first
        // would leave nothing to sort.
        var sortedRows = sortFunc(ServerRows).ToList();
        ServerRows.Clear();
        ServerRows.AddRange(sortedRows);
        
        _logger.LogInformation("Sorted {Count} rows by {Property}", sortedRows.Count, propertyName);
        // Обновляем видимые строки
        RebuildDisplayedRows();
    }
}
