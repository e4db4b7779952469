using System.ComponentModel;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Servers;
using DraneLix.Services;
using Microsoft.Extensions.Logging;

namespace DraneLix.ViewModels;

public partial class ServerBrowserViewModel : ObservableObject, IRecipient<RefreshServersMessage>
{
    // Optimized constants for better performance and stability
    private const int PageSize = 2000; // API page size - this is what we're getting
    private const int DelayBetweenPages =
        1500; // 1.5 seconds between pages to avoid rate limiting
    private const int MaxAutoLoadPages = 1000; // Safety limit to prevent infinite loops
    
    // Retry configuration
    private const int MaxRetryAttempts = 3; // Number of retry attempts for failed requests
    private const int RetryDelayMs = 2000; // Initial retry delay in milliseconds
    private const int TimeoutSeconds = 30; // HTTP request timeout

    private readonly ServersFetcher _fetcher;
    private readonly ILogger<ServerBrowserViewModel> _logger;
    private readonly WeakReferenceMessenger _messenger;
    private readonly IUpdateServersContentService _updateServersContentService;

    [ObservableProperty] private int _currentPage;

    // Debounced UI updates
    private readonly DispatcherTimer _filtersTimer = new DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(300) };

    private bool _filtersDirty;
    [ObservableProperty] private bool _hasMoreServers = true;

    [ObservableProperty] private bool _isAutoLoading;

    [ObservableProperty] private bool _isLoading;

    [ObservableProperty] private bool _isLoadingMore;

    // Thread safety controls
    private readonly SemaphoreSlim _loadSemaphore = new SemaphoreSlim(1, 1);
    private CancellationTokenSource? _loadCts;

    [ObservableProperty] private int _loadingProgress;

    /// <summary>
    /// Holds at most 100 pending batches; with Wait, a writer waits for space instead of dropping
    /// batches.
    /// </summary>
    private readonly Channel<List<DayZServer>> _serverUpdateChannel = Channel.CreateBounded<List<DayZServer>>(new BoundedChannelOptions(100)
    {
        FullMode = BoundedChannelFullMode.Wait
    });

    [ObservableProperty] private string _statusMessage = "Ready";

    /// <summary>
    /// Captured at construction, so this view model must be created while Application.Current is
    /// set; otherwise reading Dispatcher throws NullReferenceException.
    /// </summary>
    private readonly Dispatcher _ui = Application.Current.Dispatcher;
    private readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1, 1);

    [ObservableProperty] private int _totalServersLoaded;
    private bool _isRefreshing = false; // True during refresh, false during initial load

    public ServerBrowserViewModel(
        IUpdateServersContentService updateServersContentService,
        ILogger<ServerBrowserViewModel> logger,
        ServersFetcher fetcher)
    {
        _updateServersContentService = updateServersContentService;
        _logger = logger;
        _fetcher = fetcher;
        _messenger = WeakReferenceMessenger.Default;

        // Register to receive refresh messages from MainWindowViewModel (auto-refresh)
        _messenger.Register<RefreshServersMessage>(this);

        // Configure the fetcher with optimal settings
        ConfigureFetcher();

        // Set up debounced UI updates
        ConfigureFiltersTimer();

        // Start update processor
        StartUpdateProcessor();

        // Subscribe to fetcher events
        SubscribeToFetcherEvents();

        _logger.LogInformation(
            "ServerBrowserViewModel initialized: PageSize={PageSize}, MaxRetries={MaxRetries}, RetryDelay={RetryDelay}ms, Timeout={Timeout}s",
            PageSize, MaxRetryAttempts, RetryDelayMs, TimeoutSeconds);
    }

    /// <summary>
    /// Both flags are checked because the fetcher can be polling while IsLoading is false.
    /// </summary>
    public bool CanLoadOrRefresh => !IsLoading && !_fetcher.IsPolling;
    /// <summary>
    /// Configures the ServersFetcher with optimal settings for DayWired API
    /// </summary>
    private void ConfigureFetcher()
    {
        _fetcher.OnServiceUpdate += FetcherOnServiceUpdate; // Subscribe to service updates

        _fetcher.pageSize = PageSize;
        _fetcher.delay = DelayBetweenPages;
        _fetcher.numberOfParallel = 3;
        _fetcher.ContinuousPolling = false; // Single-fetch for manual loads
    }

    /// <summary>
    /// Subscribes to polling-related events from ServersFetcher
    /// </summary>
    private void SubscribeToFetcherEvents()
    {
        _fetcher.OnPollingStateChanged += OnPollingStateChanged;
        _fetcher.OnPauseStateChanged += OnPauseStateChanged;
        _logger.LogDebug("Subscribed to ServersFetcher events");
    }
    
    /// <summary>
    /// Unsubscribes from polling-related events from ServersFetcher
    /// </summary>
    private void UnsubscribeFromFetcherEvents()
    {
        _fetcher.OnPollingStateChanged -= OnPollingStateChanged;
        _fetcher.OnPauseStateChanged -= OnPauseStateChanged;
        _logger.LogDebug("Unsubscribed from ServersFetcher events");
    }
    
    /// <summary>
    /// Handles polling state changes from ServersFetcher.
    /// Tracks polling completion so the loading state is cleared when polling stops.
    /// </summary>
    /// <param name="isPolling">True when polling starts, false when polling stops</param>
    private void OnPollingStateChanged(bool isPolling)
    {
        _logger.LogInformation("Polling state changed: {IsPolling}", isPolling);
        
        // Ensure we dispatch to UI thread for any UI state changes
        if (_ui.CheckAccess())
        {
            UpdatePollingState(isPolling);
        }
        else
        {
            // Not awaited, so the fetcher's event call returns without waiting for the UI update.
            _ui.InvokeAsync(() => UpdatePollingState(isPolling), DispatcherPriority.Normal);
        }
    }
    
    /// <summary>
    /// Updates the UI state based on polling state changes.
    /// This method runs on the UI thread to ensure proper coordination with UI updates.
    /// </summary>
    /// <param name="isPolling">True when polling is active, false when idle</param>
    private void UpdatePollingState(bool isPolling)
    {
        try
        {
            // Update server loading state in MainWindowViewModel
            _messenger.Send(new ServerLoadingStateMessage(isPolling));
            
            // Update command execution state
            LoadCommand.NotifyCanExecuteChanged();
            LoadServersCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
            
            // Update status message based on polling state
            if (isPolling)
            {
                // _isRefreshing is set before polling starts, so this wording matches the
                // operation in progress.
                StatusMessage = _isRefreshing ? "Refreshing servers..." : "Loading servers...";
            }
            else
            {
                // Only set to completed if we're not in the middle of cancellation
                if (_loadCts?.IsCancellationRequested != true)
                {
                    StatusMessage = _isRefreshing ? "Servers refreshed successfully" : "Servers loaded successfully";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating polling state in UI");
        }
    }
    
    /// <summary>
    /// Handles pause state changes from ServersFetcher
    /// Implements graceful pause handling for server fetching operations
    /// </summary>
    /// <param name="isPaused">True when polling is paused, false when resumed</param>
    private void OnPauseStateChanged(bool isPaused)
    {
        _logger.LogInformation("Pause state changed: {IsPaused}", isPaused);
        
        // Ensure we dispatch to UI thread for any UI state changes
        if (_ui.CheckAccess())
        {
            UpdatePauseState(isPaused);
        }
        else
        {
            _ui.InvokeAsync(() => UpdatePauseState(isPaused), DispatcherPriority.Normal);
        }
    }
    
    /// <summary>
    /// Updates the UI state based on pause state changes
    /// This method runs on the UI thread to ensure proper coordination with UI updates
    /// </summary>
    /// <param name="isPaused">True when polling is paused, false when resumed</param>
    private void UpdatePauseState(bool isPaused)
    {
        try
        {
            // Update status message based on pause state
            StatusMessage = isPaused ? "Paused - server updates suspended" : "Resumed - server updates continuing";
            
            // Update command execution state for pause changes
            LoadCommand.NotifyCanExecuteChanged();
            LoadServersCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating pause state in UI");
        }
    }

    private void ConfigureFiltersTimer()
    {
        _filtersTimer.Tick += (_, __) =>
        {
            if (!_filtersDirty)
            {
                return;
            }

            // The flag is cleared before dispatching, so a chunk arriving while filters rebuild
            // sets it again for the next tick. At most one filter rebuild runs per 300 ms however
            // many chunks arrive.
            _filtersDirty = false;
            // Update filters on UI thread
            _ui.BeginInvoke(() => { _updateServersContentService.UpdateFilterOptions(); }, DispatcherPriority.Background);
        };
        _filtersTimer.Start();
    }

    /// <summary>
    /// Receives refresh messages from MainWindowViewModel (e.g., auto-refresh)
    /// </summary>
    public void Receive(RefreshServersMessage message)
    {
        _logger.LogInformation("Received RefreshServersMessage, triggering server refresh");

        // Trigger refresh on background thread to avoid deadlocks
        Task.Run(async () => { await Refresh(); });
    }

    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    public async Task Load()
    {
        await LoadServers();
    }

    /// <summary>
    ///     Loads servers from the DayWired API
    ///     This method delegates to ServersFetcher and waits until polling has finished
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    public async Task LoadServers(bool isRefresh = false)
    {
        // Repeated here because LoadServers is also reached without its command's CanExecute, from
        // Load and Refresh.
        if (!CanLoadOrRefresh)
        {
            _logger.LogWarning(
                "Cannot start loading - another operation is in progress (IsLoading={IsLoading}, IsPolling={IsPolling})",
                IsLoading, _fetcher.IsPolling);
            return;
        }

        // Acquire load semaphore to prevent concurrent operations
        await _loadSemaphore.WaitAsync();

        // Create new cancellation token for this operation
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();

        try
        {
            IsLoading = true;
            _isRefreshing = isRefresh;

            // Clear old servers first if this is a refresh
            if (isRefresh)
            {
                _logger.LogInformation("Clearing old servers before refresh");
                // Emptying the store makes GetTotalServersCount return 0, so the first chunk with
                // new servers afterwards is sent as Reset.
                _updateServersContentService.ClearServers();
                // Dispatch UI updates to the UI thread
                await DispatchToUIThreadAsync(() =>
                {
                    // A Reset with no servers tells the view to empty its list before new data
                    // arrives.
                    _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Reset, Enumerable.Empty<DayZServer>()));
                    TotalServersLoaded = 0;
                    _filtersDirty = true;
                });
            }
            
               // The returned task is discarded; completion is tracked through the fetcher's
               // IsPolling flag in WaitForPollingCompletion instead, so the cancel and the
               // 30-minute limit can stop it.
               _ = _fetcher.StartServersPolling();
                // Wait for polling to complete by monitoring the IsPolling property
                await WaitForPollingCompletion(_loadCts.Token);
             }
             catch (OperationCanceledException)
             {
                 _logger.LogWarning("Server load cancelled");
                 await DispatchToUIThreadAsync(() =>
                 {
                     StatusMessage = "Load cancelled";
                     _messenger.Send(new ServerLoadingStateMessage(false));
                 });
             }
        catch (TimeoutException tex)
        {
            // Reached when WaitForPollingCompletion passes its 30-minute limit; the fetcher has
            // already been told to stop.
            _logger.LogError(tex, "Server load timed out");
            await DispatchToUIThreadAsync(() =>
            {
                StatusMessage = "Load timed out";
                _messenger.Send(new ServerLoadingStateMessage(false));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading servers");
            await DispatchToUIThreadAsync(() =>
            {
                StatusMessage = "Error loading servers";
                _messenger.Send(new ServerLoadingStateMessage(false));
            });
        }
        finally
        {
            // Setting IsLoading here raises OnPropertyChanged, which re-evaluates the three
            // commands.
            IsLoading = false;
            _isRefreshing = false;
            _loadSemaphore.Release();
        }
    }

    /// <summary>
    /// Waits for the ServersFetcher polling to complete
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to monitor</param>
    private async Task WaitForPollingCompletion(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Waiting for polling to complete...");
        
        var pollStartTime = DateTime.UtcNow;
        var maxWaitTime = TimeSpan.FromMinutes(30); // Safety timeout
        
        while (_fetcher.IsPolling)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Polling wait cancelled");
                await _fetcher.StopServersPolling();
                // Caught in LoadServers, which reports "Load cancelled" and clears the loading
                // state.
                throw new OperationCanceledException();
            }
            
            // Checked once per 500 ms loop, so the stop can come up to about half a second after
            // the 30 minutes.
            if (DateTime.UtcNow - pollStartTime > maxWaitTime)
            {
                _logger.LogError("Polling timeout - forcing stop after {Minutes} minutes", maxWaitTime.TotalMinutes);
                await _fetcher.StopServersPolling();
                throw new TimeoutException($"Server polling exceeded maximum wait time of {maxWaitTime.TotalMinutes} minutes");
            }
            
            // Poll the IsPolling state every 500ms to reduce CPU usage
            await Task.Delay(500, cancellationToken);
        }
        
        var elapsed = DateTime.UtcNow - pollStartTime;
        _logger.LogInformation("Polling completed successfully in {Elapsed}", elapsed);
    }

    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    private async Task Refresh()
    {
        // Additional safety check for manual refresh operations
        if (!CanLoadOrRefresh)
        {
            _logger.LogWarning("Cannot refresh - another operation is in progress");
            return;
        }

        _logger.LogInformation("Refreshing servers - clearing old data");
        // LoadServers will handle clearing old servers and resetting state
        await LoadServers(isRefresh: true);
    }

    [RelayCommand]
    private void CancelLoad()
    {
        _logger.LogInformation("Cancelling server load");
        _loadCts?.Cancel();
        // Requests the stop without waiting; a running wait loop sees the cancelled token on its
        // next pass, within about 500 ms.
        _fetcher.StopServersPolling();
    }
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        
        // IsLoading is also set off the UI thread, for example when a refresh starts from Receive,
        // so command state changes are routed to the dispatcher.
        if (e.PropertyName == nameof(IsLoading))
        {
            // Dispatch command state updates to UI thread
            if (_ui.CheckAccess())
            {
                LoadCommand.NotifyCanExecuteChanged();
                LoadServersCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }
            else
            {
                _ui.InvokeAsync(() =>
                {
                    LoadCommand.NotifyCanExecuteChanged();
                    LoadServersCommand.NotifyCanExecuteChanged();
                    RefreshCommand.NotifyCanExecuteChanged();
                }, DispatcherPriority.Normal);
            }
        }
    }

    #region Server Update Handling

    /// <summary>
    /// Optimized server update handler using channel-based throttling
    /// </summary>
    private void StartUpdateProcessor()
    {
        // Start a dedicated task to process server updates with minimal UI thread disruption
        Task.Run(async () =>
        {
            // Batches are read one at a time in the order they were written.
            await foreach (var serversBatch in _serverUpdateChannel.Reader.ReadAllAsync())
            {
                await ProcessServerBatchAsync(serversBatch).ConfigureAwait(false);
            }
        });
    }

    // Handles server batches delivered by the fetcher
    private void FetcherOnServiceUpdate(List<DayZServer> serversBatch)
    {
        if (serversBatch == null || serversBatch.Count == 0)
        {
            return;
        }
        
        // Process the batch in the background and return immediately
        Task.Run(async () =>
        {
            // Batches are handled one at a time, so the empty-store check and the adds of one
            // batch do not interleave with another's.
            await _updateSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
            // Check if we have existing servers by getting the unique servers count
            var existingServerCount = _updateServersContentService.GetTotalServersCount();
            var isFirstBatch = existingServerCount == 0;
            
            // A 2000-server page becomes 10 messages of 200 rather than 2000 single-server
            // updates.
            foreach (var chunk in serversBatch.Chunk(200)) // Larger chunks for better performance
            {
                var chunkList = chunk.ToList();
                // AddUniqueServers reports how many servers were new; a chunk of only duplicates
                // sends nothing but still clears isFirstBatch, so a later chunk cannot go out as
                // Reset.
                if (_updateServersContentService.AddUniqueServers(chunkList) <= 0)
                {
                    // No new servers were added, so skip this chunk
                    isFirstBatch = false;
                    continue;
                }

                // Only the first chunk that adds anything to an empty store goes out as Reset, so
                // the view replaces its contents once; every later chunk is an Add.
                var updateType = isFirstBatch ? ServerUpdateType.Reset : ServerUpdateType.Add;

                // Send single lightweight message per batch (not per server)
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _messenger.Send(new ServersUpdatedMessage(updateType, chunkList));
                    _filtersDirty = true;
                    // The total is read back from the service rather than counted here, because
                    // other batch tasks add to the same store.
                    TotalServersLoaded = _updateServersContentService.GetTotalServersCount();
                }, DispatcherPriority.Background);

                // After the first Reset message is sent, all subsequent messages in this batch are Add messages
                isFirstBatch = false;
                
            }
            }
            finally
            {
                _updateSemaphore.Release();
            }
        });
        
        return;
    }

    /// <summary>
    /// Processes server batches without blocking the UI thread
    /// </summary>
    private async Task ProcessServerBatchAsync(List<DayZServer> serversBatch)
    {
        try
        {
            // Batches are processed one at a time, so the empty-store check and the adds of one
            // batch do not interleave with another's.
            await _updateSemaphore.WaitAsync().ConfigureAwait(false);

            // Determine if this is the first batch (should clear all servers)
            var isFirstBatch = _updateServersContentService.GetTotalServersCount() == 0;

            // A 2000-server batch gives 40 chunks, each followed by a 10 ms pause, so at least 400
            // ms of pauses.
            var chunks = serversBatch.Chunk(50).ToList();

            foreach (var chunk in chunks)
            {
                var chunkList = chunk.ToList();
                if (_updateServersContentService.AddUniqueServers(chunkList) <= 0)
                {
                    // No new servers were added, so skip this chunk
                    isFirstBatch = false;
                    continue;
                }
                
                var updateType = isFirstBatch ? ServerUpdateType.Reset : ServerUpdateType.Add;

                // Send the chunk update to the UI thread
                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServersUpdatedMessage(updateType, chunkList));
                    _filtersDirty = true;
                    TotalServersLoaded = _updateServersContentService.GetTotalServersCount();
                }).ConfigureAwait(false);

                isFirstBatch = false; // All subsequent messages are Add messages
                // Small delay between chunks to prevent overwhelming the UI thread
                await Task.Delay(10).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error processing server batch");
        }
        finally
        {
            _updateSemaphore.Release();
        }
    }

    /// <summary>
    /// Dispatches UI updates to the UI thread without blocking
    /// </summary>
    private Task DispatchToUIThreadAsync(Action action)
    {
        // With no Application, the action runs inline on the calling thread.
        if (Application.Current?.Dispatcher is { } dispatcher)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            else
            {
                // The returned task completes after the action has run, so awaiting callers do not
                // send the next chunk before the view has the current one.
                return dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task;
            }
        }

        // Fallback for non-UI contexts (testing)
        action();
        return Task.CompletedTask;
    }

    #endregion

    #region Disposal

    public void Dispose()
    {
        _filtersTimer?.Stop();
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadSemaphore?.Dispose();
        _updateSemaphore?.Dispose();

        // Unsubscribe from fetcher events
        UnsubscribeFromFetcherEvents();
        // Event subscriptions let the fetcher hold a reference to this instance, so they are
        // removed here alongside the messenger registration.
        _fetcher.OnServiceUpdate -= FetcherOnServiceUpdate; // Unsubscribe from service updates
        
        // Cleanup messenger registration
        _messenger.UnregisterAll(this);

        _logger.LogInformation("ServerBrowserViewModel disposed");
    }

    #endregion
}
