/*
 * Drives the server browser panel: the Load and Refresh commands hand off to the loading manager,
 * and messenger handlers registered in the constructor keep IsLoading, the status text and the
 * loaded-server count current. Loading-state messages start or stop a one-second timer that
 * animates trailing dots on the status line. Server batch messages only mark the filter options
 * dirty, and a separate 300 ms timer rebuilds them at most once per tick. Command availability is
 * re-queried whenever IsLoading changes, and Dispose stops both timers and unregisters this
 * instance from the messenger.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Managers;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.Server;
using DraneLix.utils.UI;
using Microsoft.Extensions.Logging;

namespace DraneLix.ViewModels.MainWindow;

/// <summary>
/// ViewModel for the server browser with async load/refresh commands and filter state.
/// </summary>
public partial class ServerBrowserViewModel : ObservableObject
{
    /// <summary>
    /// The retry, delay and timeout values are reported in the constructor's startup log line.
    /// </summary>
    private const int MaxRetryAttempts = 3;
    private const int RetryDelayMs = 2000; // 2 seconds
    private const int TimeoutSeconds = 30;
    /// <summary>
    /// Upper bound of the status-line dot cycle, so the suffix runs ".", "..", "..." and then back
    /// to ".".
    /// </summary>
    private const int MaxLoadingDots = 3;

    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Uses the dispatcher of the thread that constructs the view model, and its interval sets how
    /// often pending filter rebuilds are flushed.
    /// </summary>
    private readonly DispatcherTimer _filtersTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly IUiDispatcherTimer _loadingDotsTimer;
    private readonly IServerLoadingManager _loadingManager;
    private readonly ILogger<ServerBrowserViewModel> _logger;
    private readonly WeakReferenceMessenger _messenger;
    private readonly IServerRefresher _serverRefresher;
    private readonly IUpdateServersContentService _updateServersContentService;

    /// <summary>
    /// Set by OnServersUpdated and cleared by the filters timer tick, so many batches between two
    /// ticks collapse into one rebuild.
    /// </summary>
    private bool _filtersDirty;

    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Reset to 0 on start and stop; UpdateLoadingDots keeps it in the range 1 to MaxLoadingDots.
    /// </summary>
    private int _loadingDotsCount;
    private string _loadingDotsBaseText = "Loading servers";

    [ObservableProperty] private string _statusMessage = "Ready";

    [ObservableProperty] private int _totalServersLoaded;


    public ServerBrowserViewModel(IUpdateServersContentService updateServersContentService,
        ILogger<ServerBrowserViewModel> logger,
        IUiDispatcher dispatcher,
        ServerRefresher serverRefresher,
        IServersLoaderService loader,
        IServerLoadingManager loadingManager)
    {
        _logger = logger;
        _updateServersContentService = updateServersContentService;
        _dispatcher = dispatcher;
        _serverRefresher = serverRefresher;
        _loadingManager = loadingManager;

        // Subscribe to refresh messages
        _messenger = WeakReferenceMessenger.Default;
        // Handlers are keyed to this instance in the weak-reference messenger, and Dispose removes
        // them all with UnregisterAll.
        _messenger.Register<RefreshServersMessage>(this, OnRefreshServers);
        _messenger.Register<RefreshServerPingMessage>(this, OnRefreshPing);
        _messenger.Register<ServerLoadingStateMessage>(this, OnServerLoadingStateChanged);
        _messenger.Register<ServerFetchingErrorMessage>(this, OnServerFetchingError);
        _messenger.Register<ServersUpdatedMessage>(this, OnServersUpdated);
        _messenger.Register<StatusUpdatedMessage>(this, (_, m) => StatusMessage = m.Value);

        ConfigureFiltersTimer();

        // Runs only between StartLoadingDots and StopLoadingDots, and Background priority keeps
        // the ticks behind normal UI work.
        _loadingDotsTimer = new UiDispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background);
        _loadingDotsTimer.Tick += (_, _) => UpdateLoadingDots();

        _logger.LogInformation("ServerBrowserViewModel initialized:, MaxRetries={MaxRetries}, RetryDelay={RetryDelay}ms, Timeout={Timeout}s",
            MaxRetryAttempts, RetryDelayMs, TimeoutSeconds);
    }


    /// <summary>
    /// CanLoadOrRefresh is re-read only when NotifyCanExecuteChanged is called, which the
    /// loading-state handler and OnPropertyChanged both do.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    public async Task Load() => await _loadingManager.LoadServers(false);

    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    private async Task Refresh()
    {
        // Clears the manager's current results before asking for a full reload flagged as a
        // refresh.
        _loadingManager.Clear();
        await _loadingManager.LoadServers(isRefresh: true);
    }

    [RelayCommand]
    private async Task CancelLoad() => await _loadingManager.CancelLoad();

    /// <summary>
    /// Computed on demand rather than stored, so bound buttons see a change only after the commands
    /// are notified.
    /// </summary>
    public bool CanLoadOrRefresh => !IsLoading && !_loadingManager.IsPolling;

    private void OnRefreshPing(object recipient, RefreshServerPingMessage message)
    {
        // A null message or a message without a server is logged and dropped.
        if (message?.Server == null)
        {
            _logger.LogWarning("[RefreshServerPing] Received null server in message");
            return;
        }

        _logger.LogInformation("[RefreshServerPing] Received manual ping request for server: {Server} ({IP}:{Port})",
            message.Server.Name, message.Server.Ip, message.Server.QueryPort);
        
        // Queue ping on background thread to avoid blocking UI
        if (_serverRefresher.TryRefresh(message.Server))
        {
            // TryRefresh's result only picks the log level; the status line is not changed either
            // way.
            _logger.LogDebug("[RefreshServerPing] Server queued for manual ping.");
        }
        else
        {
            _logger.LogWarning("[RefreshServerPing] Failed to queue server for manual ping");
        }
    }

    private void OnRefreshServers(object recipient, RefreshServersMessage message)
    {
        // The task is discarded, so the handler returns at once without waiting for the reload.
        _logger.LogInformation("Received RefreshServersMessage, triggering server refresh");
        // Execute refresh asynchronously to avoid blocking
        _ = Task.Run(async () => await Refresh());
    }

    /// <summary>
    /// Every batch of servers makes the filter options stale for the next timer tick.
    /// </summary>
    private void OnServersUpdated(object recipient, ServersUpdatedMessage message)
    {
        _filtersDirty = true;
        // Re-read from the content service on each batch, so it shows the running total rather
        // than the size of this batch.
        TotalServersLoaded = _updateServersContentService.GetTotalServersCount();
    }

    private void OnServerFetchingError(object recipient, ServerFetchingErrorMessage message)
    {
        // Blank error text clears the status line instead of showing the bare "Error loading
        // servers:" prefix.
        if (!string.IsNullOrWhiteSpace(message.ErrorText))
            StatusMessage = $"Error loading servers: {message.ErrorText}";
        else
            StatusMessage = "";
    }

    private void OnServerLoadingStateChanged(object recipient, ServerLoadingStateMessage message)
    {
        // Setting IsLoading also runs the OnPropertyChanged override below, and the dot text is
        // chosen by the manager's IsRefreshing flag.
        IsLoading = message.IsLoading;

        if (IsLoading)
            StartLoadingDots(_loadingManager.IsRefreshing);
        else
            StopLoadingDots();

        // Update can-execute state for commands
        LoadCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    private void ConfigureFiltersTimer()
    {
        _filtersTimer.Tick += (_, __) =>
        {
            // Clearing the flag before dispatching lets a batch that arrives during the rebuild
            // mark it dirty again; for example, five batches within 300 ms produce a single
            // UpdateFilterOptions call.
            if (!_filtersDirty) return;
            _filtersDirty = false;
            _dispatcher.Run(() => _updateServersContentService.UpdateFilterOptions(), DispatcherPriority.Background);
        };
        // Kept separate from the loading-dots UiDispatcherTimer so disposing the loading-dots
        // timer (end of every load sequence) does not silently kill the filters debounce.
        _filtersTimer.Start();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first, so bindings receive the new IsLoading value before the
        // commands re-query CanExecute.
        base.OnPropertyChanged(e);

        // If IsLoading changes, refresh commands to respect the flag
        if (e.PropertyName == nameof(IsLoading))
            _ = _dispatcher.RunAsync(() =>
            {
                // Queued through the UI dispatcher at Normal priority, so the notifications run on
                // the UI thread.
                LoadCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }, DispatcherPriority.Normal);
    }

    public void Dispose()
    {
        // Stops the debounce timer and the dot animation before unregistering the messenger
        // handlers.
        _filtersTimer?.Stop();
        StopLoadingDots();

        _messenger.UnregisterAll(this);
        _logger.LogInformation("ServerBrowserViewModel disposed");
    }

    private void StartLoadingDots(bool isRefresh)
    {
        // Because the count is reset and UpdateLoadingDots runs at once, a new load shows "Loading
        // servers." right away instead of waiting a second.
        _loadingDotsBaseText = isRefresh ? "Refreshing servers" : "Loading servers";
        _loadingDotsCount = 0;
        UpdateLoadingDots();
        // Skips Start when the timer is already running, for example when two loading messages
        // arrive in a row.
        if (!_loadingDotsTimer.IsEnabled)
            _loadingDotsTimer.Start();
    }

    private void StopLoadingDots()
    {
        if (_loadingDotsTimer.IsEnabled)
            _loadingDotsTimer.Stop();
        // Status text is left as it is, so the last message set elsewhere stays visible after
        // loading ends.
        _loadingDotsCount = 0;
    }

    private void UpdateLoadingDots()
    {
        // Stale timer callback may land after the load has been cancelled — never overwrite
        // the cancel branch's "Cancelled" status with a dangling "Loading servers..." line.
        if (!_loadingManager.IsPolling) return;
        // Trace: count 0 becomes 1 ("Loading servers."), then 2 and 3, and the fourth tick wraps 4
        // back to 1.
        _loadingDotsCount++;
        if (_loadingDotsCount > MaxLoadingDots)
            _loadingDotsCount = 1;
        StatusMessage = _loadingDotsBaseText + new string('.', _loadingDotsCount);
    }
}
