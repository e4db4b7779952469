/*
 * Drives the server list: it starts paged fetching through the fetcher, merges each server batch
 * it receives into the shared content service, and relays progress, loading state and ping results
 * to the UI as messenger messages. Fetcher callbacks may arrive off the UI thread, so the code
 * keeps three separate paths. Server batches are chained one behind another through a task tail.
 * Ping results pass through a bounded channel into a batching loop. User ping requests pass
 * through an unbounded channel into a throttled worker. UI-bound sends go through the dispatcher.
 * A load holds a semaphore and polls the fetcher's IsPolling flag until it clears, while the
 * fetcher's polling-state event resets or finalizes progress, status text and the loading-dots
 * animation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Servers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DraneLix.ViewModels;

/// <summary>
/// ViewModel for server browser with filtering and refresh capabilities.
/// Handles server loading, filtering, progress reporting, and ping updates.
/// </summary>
public partial class ServerBrowserViewModel : ObservableObject,
    IRecipient<RefreshServersMessage>, IRecipient<RefreshServerPingMessage>
{
    /// <summary>
    /// Shared store of servers; every path here writes servers and pings into it and reads counts
    /// from it, and the server objects it returns are what gets sent to the UI.
    /// </summary>
    private readonly IUpdateServersContentService _updateServersContentService;
    private readonly ILogger<ServerBrowserViewModel> _logger;
    private readonly ServersFetcher _fetcher;
    private readonly WeakReferenceMessenger _messenger;
    private readonly PingService _pingService;

    private const int MaxLoadingDots = 3;
    /// <summary>
    /// Debounces filter rebuilds: ticks every 300 ms, and a rebuild happens only on ticks where a
    /// batch has set _filtersDirty since the last one.
    /// </summary>
    private readonly DispatcherTimer _filtersTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Created in the constructor on the captured UI dispatcher at Background priority, so its Tick
    /// handler runs on the UI thread and can set StatusMessage directly.
    /// </summary>
    private readonly DispatcherTimer _loadingDotsTimer;
    private int _loadingDotsCount;
    private string _loadingDotsBaseText = "Loading servers";
    /// <summary>
    /// Admits one LoadServers call at a time; a second caller that got past the CanLoadOrRefresh
    /// check waits here until the first call's finally block releases it.
    /// </summary>
    private readonly SemaphoreSlim _loadSemaphore = new(1, 1);
    /// <summary>
    /// Bounded at 100 batches in Wait mode, so a writer pauses while it is full; the loop started
    /// in StartUpdateProcessor drains it.
    /// </summary>
    private readonly Channel<List<DayZServer>> _serverUpdateChannel =
        Channel.CreateBounded<List<DayZServer>>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.Wait
        });
    /// <summary>
    /// Holds up to 1000 ping results from the fetcher; when full, the oldest queued result is
    /// discarded, so a write never waits on the fetcher's side.
    /// </summary>
    private readonly Channel<(string ServerKey, int Ping, int QueryPort)> _pingUpdateChannel =
        Channel.CreateBounded<(string, int, int)>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
    /// <summary>
    /// Unbounded queue of user ping requests; SingleReader matches the one worker loop, while
    /// messenger handlers on any thread may write.
    /// </summary>
    private readonly Channel<DayZServer> _manualPingRequestChannel =
        Channel.CreateUnbounded<DayZServer>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    /// <summary>
    /// Captured when the instance is built, so Application.Current must already exist at that
    /// point.
    /// </summary>
    private readonly Dispatcher _ui = Application.Current.Dispatcher;
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);
    /// <summary>
    /// Guards _serviceUpdateTail, the task of the most recently queued server batch; swapping it
    /// under this lock gives each new batch the previous batch's task to await.
    /// </summary>
    private readonly object _serviceUpdateLock = new();
    private Task _serviceUpdateTail = Task.CompletedTask;
    /// <summary>
    /// Set by batch handlers and by a refresh, and read and cleared by the filters timer tick.
    /// </summary>
    private bool _filtersDirty;

    // Observable properties
    [ObservableProperty] private int _currentPage;
    [ObservableProperty] private bool _hasMoreServers = true;
    [ObservableProperty] private bool _isAutoLoading;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingMore;
    /// <summary>
    /// Remembers whether the running load is a refresh, so the progress messages and the dots text
    /// can say so; LoadServers resets it in its finally block.
    /// </summary>
    private bool _isRefreshing = false;
    /// <summary>
    /// Token for the current LoadServers wait, replaced on each load and cancelled by CancelLoad or
    /// Dispose; UpdatePollingState reads it to leave the status untouched after a cancel.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    [ObservableProperty] private int _loadingProgress;
    [ObservableProperty] private string _statusMessage = "Ready";
    [ObservableProperty] private int _totalServersLoaded;
    [ObservableProperty] private int _totalPingsReceived = 0;
    [ObservableProperty] private int _totalPingsFailed = 0;
    [ObservableProperty] private int _manualPingsRequested = 0;
    /// <summary>
    /// Kept so Dispose can wait for the manual ping worker to finish.
    /// </summary>
    private Task? _manualPingProcessorTask;

    // Progress state
    private int _lastProgressPercent = -1;
    /// <summary>
    /// Last progress reported by the fetcher. _lastProgressPercent starts at -1, so the first
    /// computed percent, even 0, differs from it and is forwarded. UpdatePollingState derives the
    /// final percentage from these values when polling stops.
    /// </summary>
    private int _lastProcessedPages = 0;
    private int _lastTotalPages = 0;

    // Configuration constants
    private const int PageSize = 2000;
    private const int DelayBetweenPages = 1500;
    private const int MaxAutoLoadPages = 1000;
    private const int MaxRetryAttempts = 3;
    private const int RetryDelayMs = 2000;
    private const int TimeoutSeconds = 30;
    /// <summary>
    /// A ping batch is flushed once it holds 10 results or once 50 ms have passed since the last
    /// flush; the value 10 is also used as the per-chunk delay in ProcessServerBatchAsync.
    /// </summary>
    private const int PingUpdateBatchSize = 10;
    private const int PingUpdateDelayMs = 50;

    #region Constructor & Initialization

    public ServerBrowserViewModel(IUpdateServersContentService updateServersContentService,
        ILogger<ServerBrowserViewModel> logger, ServersFetcher fetcher, PingService pingService)
    {
        _updateServersContentService = updateServersContentService;
        _logger = logger;
        _fetcher = fetcher;
        _pingService = pingService;

        // Uses the shared default messenger, which holds recipients through weak references, so
        // registering does not by itself keep this instance alive.
        _messenger = WeakReferenceMessenger.Default;

        // Register for refresh messages
        _messenger.Register<RefreshServersMessage>(this);
        _messenger.Register<RefreshServerPingMessage>(this);

        // ConfigureFetcher attaches the batch and ping callbacks; SubscribeToFetcherEvents then
        // adds the polling, pause and progress events once the three consumer loops have been
        // started.
        ConfigureFetcher();
        ConfigureFiltersTimer();
        StartUpdateProcessor();
        StartPingUpdateProcessor();
        StartManualPingProcessor();
        SubscribeToFetcherEvents();

        _loadingDotsTimer = new DispatcherTimer(DispatcherPriority.Background, _ui)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _loadingDotsTimer.Tick += (_, _) => UpdateLoadingDots();

        _logger.LogInformation("ServerBrowserViewModel initialized:  PageSize={PageSize}, MaxRetries={MaxRetries}, RetryDelay={RetryDelay}ms, Timeout={Timeout}s",
            PageSize, MaxRetryAttempts, RetryDelayMs, TimeoutSeconds);
    }

    /// <summary>
    /// Load, LoadServers and Refresh are enabled only when no load is running here and the fetcher
    /// is not polling; IsPolling raises no property change, so the polling and pause handlers
    /// re-raise CanExecuteChanged by hand.
    /// </summary>
    public bool CanLoadOrRefresh => !IsLoading && !_fetcher.IsPolling;

    /// <summary>
    /// Configures ServersFetcher with callbacks and settings.
    /// </summary>
    private void ConfigureFetcher()
    {
        _fetcher.OnServiceUpdate += FetcherOnServiceUpdate;
        _fetcher.OnServerPingUpdate += FetcherOnServerPingUpdate;

        // Paging and ping settings are written onto the fetcher's public fields. ContinuousPolling
        // is set to false; WaitForPollingCompletion then loops until IsPolling turns false or its
        // 30-minute limit is hit.
        _fetcher.pageSize = PageSize;
        _fetcher.delay = DelayBetweenPages;
        _fetcher.numberOfParallel = 3;
        _fetcher.maxConcurrentPings = 25;
        _fetcher.PingDelayMs = 100;
        _fetcher.ContinuousPolling = false;
    }

    #endregion

    #region Ping Handling

    /// <summary>
    /// Handles ping updates from fetcher.
    /// </summary>
    private void FetcherOnServerPingUpdate(string serverKey, int ping, int queryPort)
    {
        // Hands the result to the batching loop instead of touching the UI from the fetcher's
        // thread; with DropOldest mode the write completes at once even when 1000 results are
        // waiting.
        _pingUpdateChannel.Writer.WriteAsync((serverKey, ping, queryPort));
    }

    /// <summary>
    /// Handles manual ping refresh requests from user.
    /// </summary>
    public void Receive(RefreshServerPingMessage message)
    {
        // A null message, or a message without a server, is logged and ignored.
        if (message?.Server is null)
        {
            _logger.LogWarning("[RefreshServerPing] Received null server in message");
            return;
        }

        _logger.LogInformation(
            "[RefreshServerPing] Received manual ping request for server: {Server} ({IP}:{Port})",
            message.Server.Name, message.Server.Ip, message.Server.QueryPort);

        // Queue for manual ping on thread pool
        if (_manualPingRequestChannel.Writer.TryWrite(message.Server))
        {
            ManualPingsRequested++;
            _logger.LogDebug(
                "[RefreshServerPing] Server queued for manual ping.  Total requests: {Total}",
                ManualPingsRequested);
        }
        else
        {
            _logger.LogWarning("[RefreshServerPing] Failed to queue server for manual ping");
        }
    }

    private void StartManualPingProcessor()
    {
        // One long-lived loop reads requests in order and starts each ping as its own task, with
        // up to five running at once. A sixth request is read but held at WaitAsync until a slot
        // frees, and later requests stay in the channel.
        _manualPingProcessorTask = Task.Run(async () =>
        {
            _logger.LogInformation("[ManualPingProcessor] Started");

            // Use a semaphore to limit concurrent pings (prevents thread starvation)
            var semaphore = new SemaphoreSlim(5, 5); // Max 5 concurrent pings
            // Tracks started pings so the loop can await them once the channel is completed;
            // finished tasks are pruned only when the list holds more than 20 entries.
            var activeTasks = new List<Task>();

            try
            {
                await foreach (var server in _manualPingRequestChannel.Reader.ReadAllAsync())
                {
                    await semaphore.WaitAsync();

                    // The slot is released in finally, so a ping task that throws still frees its
                    // place for the next request.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            await ProcessManualPingAsync(server);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    });

                    activeTasks.Add(task);

                    // Cleanup completed tasks
                    if (activeTasks.Count > 20)
                    {
                        // Only completed tasks are removed. With 21 entries of which 18 are still
                        // running, 18 remain, so the list can stay above 20.
                        activeTasks.RemoveAll(t => t.IsCompleted);
                    }
                }

                // Wait for remaining tasks
                if (activeTasks.Count > 0)
                {
                    _logger.LogInformation(
                        "[ManualPingProcessor] Waiting for {Count} remaining tasks",
                        activeTasks.Count);
                    await Task.WhenAll(activeTasks);
                }
            }
            catch (ChannelClosedException)
            {
                _logger.LogInformation("[ManualPingProcessor] Channel closed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ManualPingProcessor] Fatal error");
            }
            finally
            {
                semaphore?.Dispose();
            }

            _logger.LogInformation(
                "[ManualPingProcessor] Stopped.  Total manual pings:  {Total}",
                ManualPingsRequested);
        });
    }

    private async Task ProcessManualPingAsync(DayZServer server)
    {
        var serverKey = $"{server.Ip}:{server.QueryPort}";

        try
        {
            _logger.LogDebug(
                "[ManualPing] Starting manual ping for {ServerKey}",
                serverKey);

            // Set ping to -2 (pinging)
            await DispatchToUIThreadAsync(() =>
            {
                var updatedServer = _updateServersContentService.UpdateServerPing(serverKey, -2);
                if (updatedServer is not null)
                {
                    _messenger.Send(new ServerPingsUpdatedMessage([updatedServer]));
                }
            });

            // Perform actual ping
            var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            var ping = await _pingService.GetPingAsync(server.Ip, server.QueryPort, timeoutCts.Token);

            stopwatch.Stop();

            _logger.LogInformation(
                "[ManualPing] Manual ping completed for {ServerKey}:  {Ping}ms (took {Elapsed}ms)",
                serverKey, ping, stopwatch.ElapsedMilliseconds);

            // Update server (ping is int)
            var updatedServer = _updateServersContentService.UpdateServerPing(serverKey, ping);

            if (updatedServer is not null)
            {
                TotalPingsReceived++;

                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServerPingsUpdatedMessage([updatedServer]));
                    StatusMessage = $"Ping updated for {server.Name}:  {ping}ms";
                });
            }
        }
        catch (OperationCanceledException)
        {
            // A timeout stores -1, counts a failure and shows a timeout status; other exceptions
            // take the same steps with a different status text.
            _logger.LogWarning(
                "[ManualPing] Manual ping timeout for {ServerKey}",
                serverKey);

            TotalPingsFailed++;

            // Set ping to -1 (failed)
            var failedServer = _updateServersContentService.UpdateServerPing(serverKey, -1);
            if (failedServer is not null)
            {
                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServerPingsUpdatedMessage([failedServer]));
                    StatusMessage = $"Ping timeout for {server.Name}";
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[ManualPing] Failed to ping {ServerKey}",
                serverKey);

            TotalPingsFailed++;

            var failedServer = _updateServersContentService.UpdateServerPing(serverKey, -1);
            if (failedServer is not null)
            {
                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServerPingsUpdatedMessage([failedServer]));
                    StatusMessage = $"Ping failed for {server.Name}";
                });
            }
        }
    }

    private void StartPingUpdateProcessor()
    {
        // Collects fetcher ping results into batches, so the UI gets one message per batch instead
        // of one per server.
        _ = Task.Run(async () =>
        {
            _logger.LogInformation("[PingUpdateProcessor] Started");

            var batch = new List<(string ServerKey, int Ping, int QueryPort)>(PingUpdateBatchSize);
            var lastProcessTime = DateTime.UtcNow;

            try
            {
                await foreach (var update in _pingUpdateChannel.Reader.ReadAllAsync())
                {
                    batch.Add(update);

                    // Time is checked only when a result arrives, so a partial batch waits for the
                    // next arrival even past 50 ms. Example: 3 results arrive and then nothing
                    // does; they stay queued until a fourth arrives, which flushes all four if 50
                    // ms have passed.
                    var elapsed = DateTime.UtcNow - lastProcessTime;

                    if (batch.Count >= PingUpdateBatchSize || elapsed.TotalMilliseconds >= PingUpdateDelayMs)
                    {
                        // A copy is passed because the list is cleared on the next line; the batch
                        // method keeps its own list until the dispatched message has been sent.
                        await ProcessPingBatch(batch.ToList());
                        batch.Clear();
                        lastProcessTime = DateTime.UtcNow;
                    }
                }

                // Reached after Dispose completes the writer; leftover results are flushed once
                // before the loop exits.
                if (batch.Count > 0)
                {
                    _logger.LogInformation(
                        "[PingUpdateProcessor] Flushing {Count} remaining ping updates",
                        batch.Count);
                    await ProcessPingBatch(batch);
                }
            }
            catch (ChannelClosedException)
            {
                _logger.LogInformation("[PingUpdateProcessor] Channel closed");

                if (batch.Count > 0)
                {
                    await ProcessPingBatch(batch);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[PingUpdateProcessor] Fatal error");
            }

            _logger.LogInformation(
                "[PingUpdateProcessor] Stopped.  Total pings processed: {Total}",
                _totalPingsReceived);
        });
    }

    /// <summary>
    /// Writes each ping into the content service on the worker thread, counts non-negative pings as
    /// received and negative ones as failed, then sends every returned server in one message.
    /// Example: pings 40, -1 and 75, where the service returns null for the key of 75, add 2
    /// received and 1 failed and send a message with two servers.
    /// </summary>
    private async Task ProcessPingBatch(List<(string ServerKey, int Ping, int QueryPort)> batch)
    {
        if (batch.Count == 0)
            return;

        try
        {
            _logger.LogTrace(
                "[ProcessPingBatch] Processing {Count} ping updates",
                batch.Count);

            var successCount = 0;
            var failedCount = 0;
            var updatedServers = new List<DayZServer>();

            foreach (var (serverKey, ping, _) in batch)
            {
                // Track statistics
                if (ping >= 0)
                {
                    successCount++;
                }
                else
                {
                    failedCount++;
                }

                // Update server
                var updatedServer = _updateServersContentService.UpdateServerPing(serverKey, ping);

                if (updatedServer is not null)
                {
                    updatedServers.Add(updatedServer);
                }
            }

            // Update total counts
            TotalPingsReceived += successCount;
            TotalPingsFailed += failedCount;

            // Send batch update to UI
            if (updatedServers.Count > 0)
            {
                // Awaited, so the processing loop does not start the next batch until the UI has
                // sent this one.
                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServerPingsUpdatedMessage(updatedServers));

                    _logger.LogTrace(
                        "[ProcessPingBatch] Sent {Count} ping updates to UI",
                        updatedServers.Count);
                }).ConfigureAwait(false);
            }

            _logger.LogDebug(
                "[ProcessPingBatch] Completed:  {Success} successful, {Failed} failed, {Updated} servers updated",
                successCount, failedCount, updatedServers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[ProcessPingBatch] Error processing ping batch");
        }
    }

    #endregion

    #region Fetcher Event Handlers

    /// <summary>
    /// Subscribes to ServersFetcher events.
    /// </summary>
    private void SubscribeToFetcherEvents()
    {
        _fetcher.OnPollingStateChanged += OnPollingStateChanged;
        _fetcher.OnPauseStateChanged += OnPauseStateChanged;
        _fetcher.OnFetchProgress += OnFetchProgress;

        _logger.LogDebug("Subscribed to ServersFetcher events");
    }

    /// <summary>
    /// Unsubscribes from ServersFetcher events.
    /// </summary>
    private void UnsubscribeFromFetcherEvents()
    {
        // The ping callback attached in ConfigureFetcher is detached here along with these three
        // events; OnServiceUpdate is detached separately in Dispose.
        _fetcher.OnPollingStateChanged -= OnPollingStateChanged;
        _fetcher.OnPauseStateChanged -= OnPauseStateChanged;
        _fetcher.OnFetchProgress -= OnFetchProgress;
        _fetcher.OnServerPingUpdate -= FetcherOnServerPingUpdate;

        _logger.LogDebug("Unsubscribed from ServersFetcher events");
    }

    /// <summary>
    /// Handles polling state changes from ServersFetcher.
    /// </summary>
    private void OnPollingStateChanged(bool isPolling)
    {
        _logger.LogInformation("Polling state changed:  {IsPolling}", isPolling);

        // Runs inline when already on the dispatcher thread; otherwise the update is queued at
        // Normal priority and not awaited.
        if (_ui.CheckAccess())
        {
            UpdatePollingState(isPolling);
        }
        else
        {
            _ = _ui.InvokeAsync(() => UpdatePollingState(isPolling), DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// Updates polling state in UI thread.
    /// </summary>
    private void UpdatePollingState(bool isPolling)
    {
        try
        {
            // Sent on both transitions so other views can switch their loading state.
            _messenger.Send(new ServerLoadingStateMessage(isPolling));

            if (isPolling)
            {
                // A new poll starts the dots, resets progress tracking to the -1 value so the
                // first OnFetchProgress report is forwarded, and announces 0 percent.
                StartLoadingDots(_isRefreshing);
                _lastProgressPercent = -1;
                _lastProcessedPages = 0;
                _lastTotalPages = 0;
                LoadingProgress = 0;

                _messenger.Send(new ServerLoadingProgressMessage(
                    isPolling: true,
                    isRefreshing: _isRefreshing,
                    percent: 0,
                    processedPages: 0,
                    totalPages: 0,
                    serversLoaded: TotalServersLoaded));
            }

            // IsPolling feeds CanLoadOrRefresh but raises no change notification, so the commands
            // are re-evaluated here by hand.
            LoadCommand.NotifyCanExecuteChanged();
            LoadServersCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();

            if (isPolling)
            {
                TotalPingsReceived = 0;
                TotalPingsFailed = 0;
            }
            else
            {
                StopLoadingDots();

                // A cancelled load leaves StatusMessage as it is. Otherwise the fetcher's error
                // text is shown only when no servers were loaded at all, and any other finish
                // clears the text.
                if (_loadCts?.IsCancellationRequested != true)
                {
                    if (TotalServersLoaded == 0 && !string.IsNullOrWhiteSpace(_fetcher.LastErrorMessage))
                    {
                        StatusMessage = $"Error loading servers: {_fetcher.LastErrorMessage}";
                    }
                    else
                    {
                        StatusMessage = "";
                    }
                }

                // The last reported percent is used, raised to 100 when all known pages were
                // processed and to 0 if nothing was reported. Example: 49 of 50 pages gives 98 and
                // stays 98, 50 of 50 gives 100, and no reports leave -1, shown as 0.
                var finalPercent = _lastProgressPercent;

                if (_lastTotalPages > 0 && _lastProcessedPages >= _lastTotalPages)
                {
                    finalPercent = 100;
                }

                if (finalPercent < 0)
                {
                    finalPercent = 0;
                }

                LoadingProgress = finalPercent;

                _messenger.Send(new ServerLoadingProgressMessage(
                    isPolling: false,
                    isRefreshing: _isRefreshing,
                    percent: finalPercent,
                    processedPages: _lastProcessedPages,
                    totalPages: _lastTotalPages,
                    serversLoaded: TotalServersLoaded));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating polling state in UI");
        }
    }

    /// <summary>
    /// Handles fetch progress updates from ServersFetcher.
    /// </summary>
    private void OnFetchProgress(int processedPages, int totalPages)
    {
        // Reports without a known page total are ignored, which also avoids dividing by zero.
        if (totalPages <= 0)
        {
            return;
        }

        // Example: 7 of 30 pages is 23.33, which rounds to 23; 1 of 8 is 12.5, which Math.Round's
        // default round-to-even rule makes 12.
        var percent = (int)Math.Round(processedPages / (double)totalPages * 100d);
        percent = Math.Clamp(percent, 0, 100);

        // Repeated percentages are dropped, so the UI sees at most one update per whole percent,
        // and the page counts of a dropped report are not stored.
        if (percent == _lastProgressPercent)
        {
            return;
        }

        // Update BEFORE dispatching to UI thread
        _lastProgressPercent = percent;
        _lastProcessedPages = processedPages;
        _lastTotalPages = totalPages;

        if (_ui.CheckAccess())
        {
            UpdateFetchProgress(percent, processedPages, totalPages);
        }
        else
        {
            // Queued at Background priority, below the Normal priority of polling-state updates,
            // so a stop notification queued at the same time runs first.
            _ = _ui.InvokeAsync(
                () => UpdateFetchProgress(percent, processedPages, totalPages),
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// UI-thread handler that updates LoadingProgress and notifies the UI.
    /// </summary>
    private void UpdateFetchProgress(int percent, int processedPages, int totalPages)
    {
        try
        {
            // Observable property automatically notifies UI
            LoadingProgress = percent;

            _messenger.Send(new ServerLoadingProgressMessage(
                isPolling: true,
                isRefreshing: _isRefreshing,
                percent: percent,
                processedPages: processedPages,
                totalPages: totalPages,
                serversLoaded: TotalServersLoaded));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error updating fetch progress in UI");
        }
    }

    /// <summary>
    /// Handles pause state changes from ServersFetcher.
    /// </summary>
    private void OnPauseStateChanged(bool isPaused)
    {
        _logger.LogInformation("Pause state changed: {IsPaused}", isPaused);

        // Same dispatch pattern as the polling-state handler.
        if (_ui.CheckAccess())
        {
            UpdatePauseState(isPaused);
        }
        else
        {
            _ = _ui.InvokeAsync(() => UpdatePauseState(isPaused), DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// Updates pause state in UI thread.
    /// </summary>
    private void UpdatePauseState(bool isPaused)
    {
        try
        {
            StatusMessage = isPaused
                ? "Paused - server updates suspended"
                : "Resumed - server updates continuing";

            // Pause changes the fetcher's state, which CanLoadOrRefresh depends on, so the
            // commands are re-evaluated here as well.
            LoadCommand.NotifyCanExecuteChanged();
            LoadServersCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating pause state in UI");
        }
    }

    #endregion

    #region Filter Management

    /// <summary>
    /// Configures filter update timer.
    /// </summary>
    private void ConfigureFiltersTimer()
    {
        // Any number of batches within 300 ms cause a single rebuild on the next tick; the rebuild
        // itself is queued at Background priority instead of running inside the tick.
        _filtersTimer.Tick += (_, _) =>
        {
            if (!_filtersDirty)
            {
                return;
            }

            // Cleared before queuing the rebuild, so batches arriving while it waits mark the
            // filters dirty again.
            _filtersDirty = false;

            _ui.BeginInvoke(() =>
            {
                _updateServersContentService.UpdateFilterOptions();
            }, DispatcherPriority.Background);
        };

        _filtersTimer.Start();
    }

    #endregion

    #region Refresh Messages

    /// <summary>
    /// Receives refresh servers message.
    /// </summary>
    public void Receive(RefreshServersMessage message)
    {
        _logger.LogInformation("Received RefreshServersMessage, triggering server refresh");

        // Started on the thread pool and not awaited, so the sender returns at once; if a load is
        // already running, Refresh logs and returns.
        _ = Task.Run(async () =>
        {
            await Refresh();
        });
    }

    #endregion

    #region Load & Refresh Commands

    /// <summary>
    /// Loads servers (first page).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    public async Task Load()
    {
        // Loads without clearing the store first.
        await LoadServers(false);
    }

    /// <summary>
    /// Main method for loading servers from API with full error handling.
    /// </summary>
    /// <param name="isRefresh">If true, clears old servers and starts fresh load</param>
    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    public async Task LoadServers(bool isRefresh = false)
    {
        // The command's CanExecute guards only UI invocations; this check also covers calls that
        // come through Refresh from the message handler.
        if (!CanLoadOrRefresh)
        {
            _logger.LogWarning(
                "Cannot start loading - another operation is in progress (IsLoading={IsLoading}, IsPolling={IsPolling})",
                IsLoading, _fetcher.IsPolling);
            return;
        }

        await _loadSemaphore.WaitAsync();

        // Cancels any previous token before a new source replaces it for this load.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();

        try
        {
            // Changing IsLoading goes through OnPropertyChanged, which re-evaluates the three
            // commands on the UI thread.
            IsLoading = true;
            _isRefreshing = isRefresh;

            // Clear old servers if this is a refresh
            if (isRefresh)
            {
                _logger.LogInformation("Clearing old servers before refresh");
                // The store is cleared before the UI reset is sent, and the reset is awaited, so
                // the view is empty before polling starts adding batches.
                _updateServersContentService.ClearServers();

                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Reset, []));
                    TotalServersLoaded = 0;

                    // Reset ping stats on refresh
                    TotalPingsReceived = 0;
                    TotalPingsFailed = 0;
                    ManualPingsRequested = 0;

                    _filtersDirty = true;
                });
            }

            // Starts fetching and then waits until the fetcher stops polling; batches reach the
            // store through FetcherOnServiceUpdate during the wait, not through this method.
            _fetcher.StartServersPolling(1, default);
            await WaitForPollingCompletion(_loadCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Each failure path sets a status and sends a loading=false message on the UI thread.
            _logger.LogWarning("Server load cancelled");
            await DispatchToUIThreadAsync(() =>
            {
                StatusMessage = "Load cancelled";
                _messenger.Send(new ServerLoadingStateMessage(false));
            });
        }
        catch (TimeoutException ex)
        {
            _logger.LogError(ex, "Server load timed out");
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
            // Always release semaphore in finally block
            IsLoading = false;
            _isRefreshing = false;
            _loadSemaphore.Release();
        }
    }

    /// <summary>
    /// Waits for polling to complete with timeout protection.
    /// </summary>
    private async Task WaitForPollingCompletion(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Waiting for polling to complete.. .");

        var pollStartTime = DateTime.UtcNow;
        // Checked on each 500 ms pass; once more than 30 minutes have gone by, the fetcher is
        // stopped and TimeoutException is thrown, which LoadServers catches.
        var maxWaitTime = TimeSpan.FromMinutes(30); // Safety timeout

        while (_fetcher.IsPolling)
        {
            // Check for cancellation
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Polling wait cancelled");
                await _fetcher.StopServersPolling();
                throw new OperationCanceledException();
            }

            // Check for timeout
            if (DateTime.UtcNow - pollStartTime > maxWaitTime)
            {
                _logger.LogError("Polling timeout - forcing stop after {Minutes} minutes",
                    maxWaitTime.TotalMinutes);
                await _fetcher.StopServersPolling();
                throw new TimeoutException(
                    $"Server polling exceeded maximum wait time of {maxWaitTime.TotalMinutes} minutes");
            }

            // The delay also observes the token, so a cancel during the wait throws
            // TaskCanceledException, an OperationCanceledException, straight from here without
            // reaching the stop call above.
            await Task.Delay(500, cancellationToken);
        }

        var elapsed = DateTime.UtcNow - pollStartTime;
        _logger.LogInformation("Polling completed successfully in {Elapsed}", elapsed);
    }

    /// <summary>
    /// Refreshes server list by clearing old data and reloading all servers.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrRefresh))]
    private async Task Refresh()
    {
        // A refresh requested while a load runs is dropped with a warning instead of waiting
        // behind the load semaphore.
        if (!CanLoadOrRefresh)
        {
            _logger.LogWarning("Cannot refresh - another operation is in progress");
            return;
        }

        _logger.LogInformation("Refreshing servers - clearing old data");
        await LoadServers(isRefresh: true);
    }

    #endregion

    #region Cancel Command

    /// <summary>
    /// Cancels current server load operation.
    /// </summary>
    [RelayCommand]
    private void CancelLoad()
    {
        _logger.LogInformation("Cancelling server load");
        // Cancels the wait in LoadServers and asks the fetcher to stop; the stop call's task is
        // not awaited, so the command returns at once.
        _loadCts?.Cancel();
        _fetcher.StopServersPolling();
    }

    #endregion

    #region Property Change Notifications

    /// <summary>
    /// Handles property changes to notify command execution state.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only IsLoading changes re-evaluate the commands; they can come from a pool thread after
        // an await in LoadServers, hence the dispatch.
        if (e.PropertyName == nameof(IsLoading))
        {
            if (_ui.CheckAccess())
            {
                LoadCommand.NotifyCanExecuteChanged();
                LoadServersCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }
            else
            {
                _ = _ui.InvokeAsync(() =>
                {
                    LoadCommand.NotifyCanExecuteChanged();
                    LoadServersCommand.NotifyCanExecuteChanged();
                    RefreshCommand.NotifyCanExecuteChanged();
                }, DispatcherPriority.Normal);
            }
        }
    }

    #endregion

    #region Server Update Processing

    /// <summary>
    /// Starts background processor for server updates.
    /// </summary>
    private void StartUpdateProcessor()
    {
        // Drains _serverUpdateChannel one batch at a time, each awaited before the next is read.
        _ = Task.Run(async () =>
        {
            await foreach (var serversBatch in _serverUpdateChannel.Reader.ReadAllAsync())
            {
                await ProcessServerBatchAsync(serversBatch).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Handles server update callback from ServersFetcher.
    /// </summary>
    private void FetcherOnServiceUpdate(List<DayZServer> serversBatch)
    {
        // Null or empty batches are ignored before joining the chain, so they never delay the
        // batches behind them.
        if (serversBatch == null || serversBatch.Count == 0)
        {
            return;
        }

        // Batches are applied one after another in arrival order.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        // Under the lock each call takes the current tail and installs its own task, so batch N+1
        // awaits batch N even though each runs on its own pool task.
        lock (_serviceUpdateLock)
        {
            previous = _serviceUpdateTail;
            _serviceUpdateTail = done.Task;
        }

        _ = Task.Run(async () =>
        {
            await previous;
            try
            {
                // A batch counts as first only when the store is empty; its first chunk that adds
                // anything is sent as Reset so the view replaces its list, and later chunks are
                // sent as BatchAdded.
                var isFirstBatch = _updateServersContentService.GetTotalServersCount() == 0;

                // Example: 450 servers become chunks of 200, 200 and 50, each with its own UI
                // message; a chunk made up only of duplicates adds 0, sends nothing and ends
                // first-batch status.
                foreach (var chunk in serversBatch.Chunk(200))
                {
                    var chunkList = chunk.ToList();

                    if (_updateServersContentService.AddUniqueServers(chunkList) <= 0)
                    {
                        isFirstBatch = false;
                        continue;
                    }

                    var updateType = isFirstBatch ? ServerUpdateType.Reset : ServerUpdateType.BatchAdded;

                    // Awaited, so the next chunk is added only after the UI has received this one;
                    // TotalServersLoaded is read from the store at that moment.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _messenger.Send(new ServersUpdatedMessage(updateType, chunkList));
                        _filtersDirty = true;
                        TotalServersLoaded = _updateServersContentService.GetTotalServersCount();
                    }, DispatcherPriority.Background);

                    isFirstBatch = false;
                }
            }
            finally
            {
                // Completed in finally, so an exception in this batch still releases the batches
                // queued behind it.
                done.SetResult(true);
            }
        });
    }

    /// <summary>
    /// Processes batch of servers with chunking for UI updates.
    /// </summary>
    private async Task ProcessServerBatchAsync(List<DayZServer> serversBatch)
    {
        try
        {
            await _updateSemaphore.WaitAsync().ConfigureAwait(false);

            // Follows the same first-batch and duplicate-chunk rules as FetcherOnServiceUpdate,
            // but uses chunks of 50 and is serialized by _updateSemaphore.
            var isFirstBatch = _updateServersContentService.GetTotalServersCount() == 0;
            var chunks = serversBatch.Chunk(50).ToList();

            foreach (var chunk in chunks)
            {
                var chunkList = chunk.ToList();

                if (_updateServersContentService.AddUniqueServers(chunkList) <= 0)
                {
                    isFirstBatch = false;
                    continue;
                }

                var updateType = isFirstBatch ? ServerUpdateType.Reset : ServerUpdateType.BatchAdded;

                await DispatchToUIThreadAsync(() =>
                {
                    _messenger.Send(new ServersUpdatedMessage(updateType, chunkList));
                    _filtersDirty = true;
                    TotalServersLoaded = _updateServersContentService.GetTotalServersCount();
                }).ConfigureAwait(false);

                isFirstBatch = false;

                // Yield to UI thread
                await Task.Delay(PingUpdateBatchSize).ConfigureAwait(false);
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
    /// Dispatches action to UI thread if needed.
    /// </summary>
    private Task DispatchToUIThreadAsync(Action action)
    {
        // Runs the action inline when already on the dispatcher thread or when no Application
        // exists. Otherwise it queues the action at Background priority and returns a task that
        // completes after the action has run, so awaiting it orders later work after the UI
        // update.
        if (Application.Current?.Dispatcher != null)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            else
            {
                return Application.Current.Dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task;
            }
        }
        action();
        return Task.CompletedTask;
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Disposes all resources and unsubscribes from events.
    /// </summary>
    public void Dispose()
    {
        // Stops the timers, cancels the load and completes both channel writers, so the ping loops
        // leave their foreach, flush and exit; it then detaches events and messages and waits for
        // the manual ping worker.
        _filtersTimer?.Stop();
        StopLoadingDots();
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadSemaphore?.Dispose();
        _updateSemaphore?.Dispose();
        _pingUpdateChannel.Writer.Complete();
        _manualPingRequestChannel.Writer.Complete();

        UnsubscribeFromFetcherEvents();
        _fetcher.OnServiceUpdate -= FetcherOnServiceUpdate;
        _messenger.UnregisterAll(this);

        // Wait for manual ping processor to finish
        if (_manualPingProcessorTask != null)
        {
            try
            {
                // Blocks the caller for at most 5 seconds; a timeout does not throw, so the worker
                // may still be running afterwards.
                _manualPingProcessorTask.Wait(TimeSpan.FromSeconds(5));
                _logger?.LogDebug("Manual ping processor stopped");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error waiting for manual ping processor");
            }
        }

        _logger?.LogInformation("ServerBrowserViewModel disposed");
    }

    #endregion

    #region Helper:  Loading Dots Animation

    private void StartLoadingDots(bool isRefresh)
    {
        // The count is reset and the first frame written at once, so one dot shows immediately
        // instead of after the first one-second tick.
        _loadingDotsBaseText = isRefresh ? "Refreshing servers" : "Loading servers";
        _loadingDotsCount = 0;
        UpdateLoadingDots();

        if (!_loadingDotsTimer.IsEnabled)
        {
            _loadingDotsTimer.Start();
        }
    }

    private void StopLoadingDots()
    {
        if (_loadingDotsTimer.IsEnabled)
        {
            _loadingDotsTimer.Stop();
        }
        // Resetting the count makes the next start begin again at one dot.
        _loadingDotsCount = 0;
    }

    private void UpdateLoadingDots()
    {
        // Once the fetcher is no longer polling, a late tick leaves the final status text
        // unchanged.
        if (!_fetcher.IsPolling)
        {
            return;
        }

        _loadingDotsCount++;
        // The count cycles 1, 2, 3, 1: reaching 4 exceeds MaxLoadingDots and wraps back to 1.
        if (_loadingDotsCount > MaxLoadingDots)
        {
            _loadingDotsCount = 1;
        }

        StatusMessage = _loadingDotsBaseText + new string('.', _loadingDotsCount);
    }

    #endregion
}
