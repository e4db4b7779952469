/*
 * Pulls paged server lists from ApiServersService, pings the listed servers through PingService
 * and delivers both kinds of data to subscribers in batches. A polling loop splits page numbers
 * into groups of 15 and runs numberOfParallel workers per group. Each worker loads its pages,
 * which queues their servers for pinging, and then writes each page's list into a bounded channel.
 * A buffer loop, started by the constructor, merges those lists into OnServiceUpdate batches. A
 * ping loop drains two ping queues under a concurrency cap and feeds a callback loop that raises
 * the ping events. The processedPages set and the pause semaphore are shared by all loops.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using DraneLix.Servers;
using DraneLix.Steam;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services;

/// <summary>
/// Owns three channels of data and three background loops. The buffer loop lives from construction
/// until Dispose completes its channel, while the ping and callback loops are replaced on each
/// polling start and stop with that run's token. Dispose completes all channel writers and then
/// waits up to 10 s for each loop.
/// </summary>
public class ServersFetcher : IDisposable
{
    readonly ILogger<ServersFetcher> _logger;
    readonly PingService _pingService;
    readonly ApiServersService _serversService;

    // === ОСНОВНЫЕ КАНАЛЫ ===
    readonly Channel<List<DayZServer>> _serverUpdateChannel;
    /// <summary>
    /// Holds servers chosen by IsHighPriorityServer; ReadPriorityBatchAsync takes them first, up to
    /// 70% of each ping batch.
    /// </summary>
    readonly Channel<DayZServer> _priorityPingQueue;
    /// <summary>
    /// Holds servers not judged high priority; they fill whatever room a ping batch has left after
    /// the priority share.
    /// </summary>
    readonly Channel<DayZServer> _normalPingQueue;

    // === КАНАЛ РЕЗУЛЬТАТОВ ===
    readonly Channel<PingResult> _pingResultChannel;
    /// <summary>
    /// Set by StartPingProcessor on each polling start and cleared by StopServersPolling after a
    /// bounded wait, so a later start creates a fresh loop.
    /// </summary>
    Task? _pingProcessorTask;
    Task? _callbackProcessorTask;
    /// <summary>
    /// Created once in the constructor; this loop finishes when _serverUpdateChannel's writer is
    /// completed, which happens in Dispose.
    /// </summary>
    Task? _bufferProcessorTask;

    // === СОСТОЯНИЕ ===
    volatile bool _isPaused;
    /// <summary>
    /// Written only through SetPollingState, which skips both the write and the event when the
    /// value is unchanged.
    /// </summary>
    volatile bool _isPolling;
    /// <summary>
    /// Linked to _pollingCts and shared by the ping and callback loops; each polling start swaps in
    /// a new one and cancels the old one, so the loops of the previous run stop.
    /// </summary>
    CancellationTokenSource? _pingCts;
    CancellationTokenSource? _pollingBgCts;
    /// <summary>
    /// Cancellation source for the current polling run, linked to the caller's token;
    /// StopServersPolling cancels, disposes and clears it.
    /// </summary>
    CancellationTokenSource? _pollingCts;
    Task? _pollingTask;
    /// <summary>
    /// Worker tasks of the current page group, kept so StopServersPolling can wait for them; the
    /// polling loop locks on the list itself when adding and pruning.
    /// </summary>
    readonly List<Task> _activePollingTasks = new();

    // === НАСТРОЙКИ ===
    readonly int _batchSize = 50;
    /// <summary>
    /// Age limit for a partial buffer. It is checked only when another list arrives, so a partial
    /// buffer otherwise waits for the next arrival or for the channel to complete.
    /// </summary>
    readonly TimeSpan _batchTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Capacity of _serverUpdateChannel counted in page lists, not servers; once 1000 lists are
    /// waiting, workers' WriteAsync calls wait for room.
    /// </summary>
    readonly int _bufferCapacity = 1000;
    /// <summary>
    /// Serializes Pause, Resume and the IsPaused getter so a check-and-change of _isPaused is not
    /// interleaved with another.
    /// </summary>
    readonly object _pauseLock = new();
    /// <summary>
    /// Single slot that Pause holds for the whole pause. WaitIfPausedAsync acquires and immediately
    /// releases it, so loops block while Pause holds it and pass through once Resume frees it.
    /// </summary>
    readonly SemaphoreSlim _pauseSemaphore = new(1, 1);

    // === СТАТИСТИКА ===
    int _totalBatchesSent;
    /// <summary>
    /// The counters here are changed with Interlocked because pings and loops run on several
    /// threads; the shown code uses them only in log messages.
    /// </summary>
    int _totalServersBuffered;
    int _totalServersProcessed;
    int _totalPingsCompleted;
    int _totalPingsFailed;
    int _totalPriorityPings;
    int _totalCallbackBatchesSent;
    /// <summary>
    /// Page count of the current cycle, written by the polling loop and read by workers when they
    /// report progress; while it is zero the workers report nothing.
    /// </summary>
    volatile int _totalPagesInCurrentRun;

    // === НАСТРОЙКИ ПИНГА ===
    public int PingDelayMs { get; set; } = 5;
    /// <summary>
    /// Number of servers taken per ping round; (int)(PingBatchSize * 0.7) of them are reserved for
    /// the priority queue when priority pinging is on.
    /// </summary>
    public int PingBatchSize { get; set; } = 100;
    /// <summary>
    /// Pause after each non-empty ping round; empty rounds wait a fixed 50 ms instead.
    /// </summary>
    public int PingBatchDelayMs { get; set; } = 30;

    // === НАСТРОЙКИ CALLBACK ===
    public int CallbackBatchSize { get; set; } = 50;
    /// <summary>
    /// Serves twice: as the age that forces a partial callback batch out, and as a pause after each
    /// batch sent.
    /// </summary>
    public int CallbackBatchDelayMs { get; set; } = 100;

    // === ПРИОРИТИЗАЦИЯ ===
    public bool EnablePriorityPinging { get; set; } = true;
    /// <summary>
    /// Player count at or above which a server goes to the priority queue, regardless of its load
    /// ratio.
    /// </summary>
    public int PriorityServerThreshold { get; set; } = 10;
    /// <summary>
    /// Pause after each OnServiceUpdate batch, which holds the buffer loop to about 20 batches a
    /// second at most.
    /// </summary>
    readonly TimeSpan _throttleDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Milliseconds a worker waits after each loaded page, and the polling loop waits after each
    /// page group.
    /// </summary>
    public int delay { get; set; } = 3000;
    /// <summary>
    /// Number of workers started per group of 15 pages; it is also the divisor in the
    /// page-splitting helper below, so it must be above zero.
    /// </summary>
    public int numberOfParallel { get; set; } = 3;
    /// <summary>
    /// Size of the ping semaphore, read when the ping loop starts; twice this value is the size at
    /// which finished ping tasks are pruned.
    /// </summary>
    public int maxConcurrentPings { get; set; } = 100;

    /// <summary>
    /// Page numbers already handled. The set survives between cycles and between polling starts, so
    /// a later run skips these pages unless ReloadProcessedPages is set.
    /// </summary>
    readonly HashSet<int> processedPages = new();
    
    /// <summary>
    /// Guards processedPages, which workers on different threads add to.
    /// </summary>
    readonly object _processedPagesLock = new();

    public int currentPage { get; set; }
    /// <summary>
    /// Servers per API page; it also divides ServersCount to get the page count, so a value of zero
    /// makes the polling loop fail at its start.
    /// </summary>
    public int pageSize { get; set; }
    /// <summary>
    /// When true, the polling loop repeats the whole fetch after a 300 s wait until it is
    /// cancelled.
    /// </summary>
    public bool ContinuousPolling { get; set; }
    /// <summary>
    /// When true, each cycle clears processedPages and workers neither skip nor record pages, so
    /// pages are fetched again.
    /// </summary>
    public bool ReloadProcessedPages { get; set; }

    /// <summary>
    /// Reads under _pauseLock, so a caller waits for a Pause or Resume already in progress.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            lock (_pauseLock)
            {
                return _isPaused;
            }
        }
    }

    public bool IsPolling => _isPolling;
    /// <summary>
    /// Raised on a thread-pool task by SetPollingState, so handlers run off the polling thread.
    /// </summary>
    public event Action<bool>? OnPollingStateChanged;
    public event Action<bool>? OnPauseStateChanged;
    /// <summary>
    /// Arguments are the count of processed pages and the page total of the current cycle.
    /// </summary>
    public event Action<int, int>? OnFetchProgress;
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// The buffer loop starts here, so OnServiceUpdate batching is ready before any polling; the
    /// ping and callback loops start only with StartServersPolling.
    /// </summary>
    public ServersFetcher(
        ApiServersService serversService,
        PingService pingService,
        ILogger<ServersFetcher> logger)
    {
        _serversService = serversService;
        _pingService = pingService;
        _logger = logger;

        // Канал батчей серверов
        _serverUpdateChannel = Channel.CreateBounded<List<DayZServer>>(
            new BoundedChannelOptions(_bufferCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });

        // Очереди на пинг
        var unboundedOptions = new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        };
        // Unbounded queues do not make a writer wait, so queuing servers in LoadPageAsync does not
        // depend on how fast pings run. The result channel below is bounded at 5000 with
        // DropOldest, so a lagging callback loop loses its oldest results instead of stalling
        // pings.
        _priorityPingQueue = Channel.CreateUnbounded<DayZServer>(unboundedOptions);
        _normalPingQueue = Channel.CreateUnbounded<DayZServer>(unboundedOptions);

        // Канал результатов пинга
        _pingResultChannel = Channel.CreateBounded<PingResult>(
            new BoundedChannelOptions(5000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });

        // Запускаем буфер-процессор сразу
        StartBufferProcessor();

        // Properties set by an object initializer are applied after the constructor returns, so
        // this logs their default values.
        _logger.LogInformation(
            "[ServersFetcher] Initialized with pageSize={PageSize}, delay={Delay}ms, parallel={Parallel}, " +
            "maxPings={MaxPings}, pingDelay={PingDelay}ms, pingBatchSize={PingBatchSize}, " +
            "callbackBatchSize={CallbackBatchSize}, callbackDelay={CallbackDelay}ms, " +
            "priorityPinging={PriorityPinging}, priorityThreshold={Threshold}, " +
            "bufferCapacity={BufferCapacity}, batchSize={BatchSize}, throttleDelay={ThrottleMs}ms",
            pageSize, delay, numberOfParallel, maxConcurrentPings,
            PingDelayMs, PingBatchSize, CallbackBatchSize, CallbackBatchDelayMs,
            EnablePriorityPinging, PriorityServerThreshold,
            _bufferCapacity, _batchSize, _throttleDelay.TotalMilliseconds);
    }

    /// <summary>
    /// Receives up to CallbackBatchSize results at a time, keyed as ip:queryPort; a Ping of -1
    /// marks a failed ping.
    /// </summary>
    public event Action<List<(string ServerKey, int Ping, int QueryPort)>>? OnServerPingUpdateBatch;
    /// <summary>
    /// Raised once per result, after OnServerPingUpdateBatch for the same batch.
    /// </summary>
    public event Action<string, int, int>? OnServerPingUpdate;

    /// <summary>
    /// Resumes first so no loop is left blocked on the pause semaphore, stops the polling run, then
    /// completes every channel writer so the buffer loop drains its channel and flushes what it
    /// holds before the timed waits below.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("[Dispose] Disposing ServersFetcher.. .");

        if (IsPaused)
            Resume();

        // StopServersPolling runs synchronously up to its first incomplete await; the task it
        // returns is not awaited here.
        StopServersPolling();

        _pingCts?.Cancel();
        _pingCts?.Dispose();

        _serverUpdateChannel.Writer.Complete();
        _priorityPingQueue.Writer.Complete();
        _normalPingQueue.Writer.Complete();
        _pingResultChannel.Writer.Complete();

        if (_bufferProcessorTask != null)
        {
            try
            {
                // Each wait is capped at 10 s, so Dispose returns even if a loop does not stop.
                _bufferProcessorTask.Wait(TimeSpan.FromSeconds(10));
                _logger.LogDebug("[Dispose] Buffer processor stopped");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Dispose] Error waiting for buffer processor");
            }
        }

        if (_pingProcessorTask != null)
        {
            try
            {
                _pingProcessorTask.Wait(TimeSpan.FromSeconds(10));
                _logger.LogDebug("[Dispose] Ping processor stopped");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Dispose] Error waiting for ping processor");
            }
        }

        if (_callbackProcessorTask != null)
        {
            try
            {
                _callbackProcessorTask.Wait(TimeSpan.FromSeconds(10));
                _logger.LogDebug("[Dispose] Callback processor stopped");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Dispose] Error waiting for callback processor");
            }
        }

        // Sources are disposed last, after the loops have had their chance to observe
        // cancellation.
        _pollingCts?.Dispose();
        _pollingBgCts?.Dispose();
        _pauseSemaphore?.Dispose();

        _logger.LogInformation(
            "[Dispose] Disposed.  Total servers:  {Total}, Pings completed: {Pings} (Priority: {Priority}), Callback batches:  {Batches}",
            _totalServersProcessed, _totalPingsCompleted, _totalPriorityPings, _totalCallbackBatchesSent);
    }

    /// <summary>
    /// Receives merged server lists from the buffer loop; each list passed is a fresh copy or the
    /// final buffer, and the loop does not change it afterward.
    /// </summary>
    public event Action<List<DayZServer>>? OnServiceUpdate;

    #region Helper Methods

    /// <summary>
    /// Runs the handler on the calling worker's thread and logs its exceptions, so a failing
    /// subscriber does not abort page processing.
    /// </summary>
    private void RaiseFetchProgress(int processedPages, int totalPages)
    {
        try
        {
            OnFetchProgress?.Invoke(processedPages, totalPages);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[RaiseFetchProgress] Error invoking OnFetchProgress");
        }
    }

    /// <summary>
    /// Raising the event through Task.Run keeps handler code off the polling thread; two quick
    /// changes can reach handlers in either order because the tasks run independently.
    /// </summary>
    private void SetPollingState(bool isPolling)
    {
        if (_isPolling == isPolling) return;

        _isPolling = isPolling;
        _logger.LogInformation("[SetPollingState] IsPolling changed to {IsPolling}", isPolling);

        _ = Task.Run(() =>
        {
            try
            {
                OnPollingStateChanged?.Invoke(isPolling);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SetPollingState] Error invoking OnPollingStateChanged event");
            }
        });
    }

    /// <summary>
    /// Called inside _pauseLock by Pause and Resume; the event runs later on a pool task, so a
    /// handler does not execute while that lock is held.
    /// </summary>
    private void SetPauseState(bool isPaused)
    {
        if (_isPaused == isPaused) return;

        _isPaused = isPaused;
        _logger.LogInformation("[SetPauseState] IsPaused changed to {IsPaused}", isPaused);

        _ = Task.Run(() =>
        {
            try
            {
                OnPauseStateChanged?.Invoke(isPaused);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SetPauseState] Error invoking OnPauseStateChanged event");
            }
        });
    }

    /// <summary>
    /// Takes the semaphore slot so each loop stops at its next WaitIfPausedAsync check; work
    /// already past its check, such as a page download or a ping batch in flight, finishes first.
    /// </summary>
    public void Pause()
    {
        lock (_pauseLock)
        {
            if (_isPaused)
            {
                _logger.LogWarning("[Pause] Already paused");
                return;
            }

            _logger.LogInformation("[Pause] Pausing server updates...");
            // May wait briefly if a loop is between its WaitAsync and Release in
            // WaitIfPausedAsync.
            _pauseSemaphore.Wait();

            int cachedPages;
            lock (_processedPagesLock)
            {
                cachedPages = processedPages.Count;
            }

            SetPauseState(true);
            _logger.LogInformation("[Pause] ✓ Paused.  Cached pages: {CachedPages}, Buffered servers: {BufferedServers}",
                cachedPages,
                _totalServersBuffered);
        }
    }

    /// <summary>
    /// Releases the slot before clearing the flag, so loops already blocked in WaitIfPausedAsync
    /// can go on at once.
    /// </summary>
    public void Resume()
    {
        lock (_pauseLock)
        {
            if (!_isPaused)
            {
                _logger.LogWarning("[Resume] Not paused");
                return;
            }

            _logger.LogInformation("[Resume] Resuming server updates...");

            int cachedPages;
            lock (_processedPagesLock)
            {
                cachedPages = processedPages.Count;
            }

            _pauseSemaphore.Release();
            SetPauseState(false);
            _logger.LogInformation("[Resume] ✓ Resumed. Continuing from {CachedPages} cached pages",
                cachedPages);
        }
    }

    /// <summary>
    /// The fast path reads the volatile flag without locking; a loop that checks just before Pause
    /// sets it continues until its next check.
    /// </summary>
    private async Task WaitIfPausedAsync(CancellationToken ct)
    {
        if (!_isPaused) return;

        _logger.LogDebug("[WaitIfPaused] Waiting for resume...");
        try
        {
            // Acquire-then-release lets blocked loops pass one after another and leaves the slot
            // free for the next Pause; cancellation is rethrown so the caller's own cancellation
            // handling applies.
            await _pauseSemaphore.WaitAsync(ct).ConfigureAwait(false);
            _pauseSemaphore.Release();
            _logger.LogDebug("[WaitIfPaused] Resumed");
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("[WaitIfPaused] Cancelled while waiting");
            throw;
        }
    }

    #endregion

    #region Buffer Processor

    /// <summary>
    /// Runs for the object's lifetime, turning page-sized lists into OnServiceUpdate batches of at
    /// least _batchSize servers, or of whatever arrived before _batchTimeout passed.
    /// </summary>
    private void StartBufferProcessor()
    {
        _bufferProcessorTask = Task.Run(async () =>
        {
            _logger.LogInformation("[BufferProcessor] Started");
            var buffer = new List<DayZServer>(_batchSize * 2);
            var lastSendTime = DateTime.UtcNow;

            try
            {
                // No token is passed, so this loop ends when the writer is completed in Dispose,
                // not when polling stops.
                await foreach (var serverBatch in _serverUpdateChannel.Reader.ReadAllAsync())
                {
                    // Pausing here leaves new lists in the bounded channel; once 1000 are queued,
                    // workers wait in WriteAsync too.
                    await WaitIfPausedAsync(CancellationToken.None).ConfigureAwait(false);

                    buffer.AddRange(serverBatch);
                    Interlocked.Add(ref _totalServersBuffered, serverBatch.Count);

                    var timeSinceLastSend = DateTime.UtcNow - lastSendTime;
                    // Example with _batchSize 50: a 100-server page is sent at once; a 20-server
                    // page 200 ms after the last send stays buffered, and a second one at 600 ms
                    // sends 40 because 500 ms have passed. lastSendTime starts at construction, so
                    // the first list after a long idle spell is sent immediately.
                    if ((buffer.Count >= _batchSize || timeSinceLastSend >= _batchTimeout) && buffer.Count > 0)
                    {
                        // Copying lets buffer be cleared and reused while subscribers keep their
                        // own list.
                        var batchToSend = buffer.ToList();
                        buffer.Clear();

                        _logger.LogDebug("[BufferProcessor] Sending batch of {Count} servers (total buffered: {Total})",
                            batchToSend.Count, _totalServersBuffered);

                        try
                        {
                            OnServiceUpdate?.Invoke(batchToSend);
                            Interlocked.Increment(ref _totalBatchesSent);
                            Interlocked.Add(ref _totalServersProcessed, batchToSend.Count);
                            lastSendTime = DateTime.UtcNow;

                            // Sits inside the try, so a throwing handler also skips this pause and
                            // the lastSendTime update.
                            await Task.Delay(_throttleDelay);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[BufferProcessor] Error invoking OnServiceUpdate");
                        }
                    }
                }

                // Reached after the writer is completed and the channel drained; leftover servers
                // below the batch size are delivered as one last batch.
                if (buffer.Count > 0)
                {
                    _logger.LogInformation("[BufferProcessor] Flushing final {Count} servers", buffer.Count);
                    try
                    {
                        OnServiceUpdate?.Invoke(buffer);
                        Interlocked.Increment(ref _totalBatchesSent);
                        Interlocked.Add(ref _totalServersProcessed, buffer.Count);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[BufferProcessor] Error flushing final batch");
                    }
                }
            }
            catch (ChannelClosedException)
            {
                _logger.LogInformation("[BufferProcessor] Channel closed");
                if (buffer.Count > 0)
                {
                    _logger.LogInformation("[BufferProcessor] Flushing {Count} remaining servers after channel close",
                        buffer.Count);
                    try
                    {
                        OnServiceUpdate?.Invoke(buffer);
                        Interlocked.Add(ref _totalServersProcessed, buffer.Count);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[BufferProcessor] Error flushing after channel close");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[BufferProcessor] Fatal error");
            }

            _logger.LogInformation(
                "[BufferProcessor] Stopped.  Total servers: {Total}, Batches sent: {Batches}, Processed: {Processed}",
                _totalServersBuffered, _totalBatchesSent, _totalServersProcessed);
        });
    }

    #endregion

    #region Callback Processor

    /// <summary>
    /// Groups ping results into callback batches until the ping token is cancelled. With the
    /// defaults 50 and 100 ms, a fast stream yields batches of 50, each followed by a 100 ms pause,
    /// so at most about 500 results a second reach subscribers.
    /// </summary>
    private void StartCallbackProcessor(CancellationToken ct)
    {
        _callbackProcessorTask = Task.Run(async () =>
        {
            _logger.LogInformation("[CallbackProcessor] Started with batchSize={BatchSize}, delay={Delay}ms", 
                CallbackBatchSize, CallbackBatchDelayMs);
            
            var batch = new List<(string ServerKey, int Ping, int QueryPort)>(CallbackBatchSize);
            var lastSendTime = DateTime.UtcNow;

            try
            {
                // Cancellation ends this enumeration with OperationCanceledException, so a partial
                // batch is dropped; the flush after the loop runs only when the writer completes.
                await foreach (var pingResult in _pingResultChannel.Reader.ReadAllAsync(ct))
                {
                    batch.Add((pingResult.ServerKey, pingResult.Ping, pingResult.QueryPort));
                    var timeSinceLastSend = DateTime.UtcNow - lastSendTime;

                    // Age is measured only when a result arrives; after a quiet spell the first
                    // result is sent alone, since more than CallbackBatchDelayMs has passed.
                    if ((batch.Count >= CallbackBatchSize || timeSinceLastSend.TotalMilliseconds >= CallbackBatchDelayMs) && batch.Count > 0)
                    {
                        var batchToSend = batch.ToList();
                        batch.Clear();

                        _logger.LogTrace("[CallbackProcessor] Sending callback batch of {Count} results",
                            batchToSend.Count);

                        try
                        {
                            // The batch event goes first; if its handler throws, the per-result
                            // event, the counter and the lastSendTime update are skipped for this
                            // batch.
                            OnServerPingUpdateBatch?.Invoke(batchToSend);
                            
                            if (OnServerPingUpdate != null)
                            {
                                foreach (var (serverKey, ping, queryPort) in batchToSend)
                                {
                                    OnServerPingUpdate(serverKey, ping, queryPort);
                                }
                            }
                            
                            Interlocked.Increment(ref _totalCallbackBatchesSent);
                            lastSendTime = DateTime.UtcNow;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[CallbackProcessor] Error invoking callbacks");
                        }

                        // Applies after each sent batch, even one whose handlers threw.
                        if (CallbackBatchDelayMs > 0)
                        {
                            await Task.Delay(CallbackBatchDelayMs, ct).ConfigureAwait(false);
                        }
                    }
                }

                if (batch.Count > 0)
                {
                    _logger.LogInformation("[CallbackProcessor] Flushing final {Count} results", batch.Count);
                    try
                    {
                        OnServerPingUpdateBatch?.Invoke(batch);
                        if (OnServerPingUpdate != null)
                        {
                            foreach (var (serverKey, ping, queryPort) in batch)
                            {
                                OnServerPingUpdate(serverKey, ping, queryPort);
                            }
                        }
                        Interlocked.Increment(ref _totalCallbackBatchesSent);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[CallbackProcessor] Error flushing final batch");
                    }
                }
            }
            catch (ChannelClosedException)
            {
                _logger.LogInformation("[CallbackProcessor] Channel closed");
                if (batch.Count > 0)
                {
                    _logger.LogInformation("[CallbackProcessor] Flushing {Count} remaining results",
                        batch.Count);
                    try
                    {
                        OnServerPingUpdateBatch?.Invoke(batch);
                        if (OnServerPingUpdate != null)
                        {
                            foreach (var (serverKey, ping, queryPort) in batch)
                            {
                                OnServerPingUpdate(serverKey, ping, queryPort);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[CallbackProcessor] Error flushing after channel close");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("[CallbackProcessor] Cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CallbackProcessor] Fatal error");
            }

            _logger.LogInformation("[CallbackProcessor] Stopped. Total batches sent: {Batches}",
                _totalCallbackBatchesSent);
        }, ct);
    }

    #endregion

    #region Ping Processor

    /// <summary>
    /// Pulls mixed priority and normal batches and pings them until the ping token is cancelled.
    /// Each batch is awaited in full before the next is read, so running pings are bounded by the
    /// smaller of PingBatchSize and maxConcurrentPings, 100 with defaults.
    /// </summary>
    private void StartPingProcessor(CancellationToken ct)
    {
        _pingProcessorTask = Task.Run(async () =>
        {
            _logger.LogInformation(
                "[PingProcessor] Started with max concurrent pings:  {MaxConcurrent}, delay: {Delay}ms, " +
                "batchSize: {BatchSize}, batchDelay: {BatchDelay}ms, priorityPinging: {Priority}",
                maxConcurrentPings, PingDelayMs, PingBatchSize, PingBatchDelayMs, EnablePriorityPinging);

            // Local to this run, so a changed maxConcurrentPings takes effect with the next
            // polling start.
            var semaphore = new SemaphoreSlim(maxConcurrentPings, maxConcurrentPings);
            var activePingTasks = new List<Task>();

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Passing ct lets a stop cancel a loop that a pause is holding.
                    await WaitIfPausedAsync(ct).ConfigureAwait(false);

                    var batch = await ReadPriorityBatchAsync(ct);

                    if (batch.Count > 0)
                    {
                        await ProcessPingBatchParallel(batch, semaphore, activePingTasks, ct);

                        if (PingBatchDelayMs > 0)
                        {
                            await Task.Delay(PingBatchDelayMs, ct).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // ReadPriorityBatchAsync uses TryRead and does not wait for data, so empty
                        // queues are polled every 50 ms.
                        await Task.Delay(50, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("[PingProcessor] Cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PingProcessor] Fatal error");
            }

            // Since each batch is awaited, tasks remain here mainly when cancellation interrupted
            // a batch.
            if (activePingTasks.Count > 0)
            {
                _logger.LogInformation("[PingProcessor] Waiting for {Count} remaining ping tasks.. .",
                    activePingTasks.Count);
                try
                {
                    await Task.WhenAll(activePingTasks).ConfigureAwait(false);
                }
                catch
                {
                    /* ignore */
                }
            }

            semaphore?.Dispose();

            _logger.LogInformation(
                "[PingProcessor] Stopped. Total pings: {Completed} completed, {Failed} failed, {Priority} priority",
                _totalPingsCompleted, _totalPingsFailed, _totalPriorityPings);
        }, ct);
    }

    /// <summary>
    /// Fills a batch from the priority queue up to 70% first, then from the normal queue up to
    /// PingBatchSize. With 100: 200 priority and 500 normal queued gives 70 + 30; 10 priority gives
    /// 10 + 90; 200 priority with an empty normal queue gives only 70, since unused normal room is
    /// not handed back to priority.
    /// </summary>
    private async ValueTask<List<DayZServer>> ReadPriorityBatchAsync(CancellationToken ct)
    {
        var batch = new List<DayZServer>(PingBatchSize);

        // The cast truncates: PingBatchSize 5 reserves 3 slots.
        var priorityCount = EnablePriorityPinging ? (int)(PingBatchSize * 0.7) : 0;

        while (batch.Count < priorityCount && _priorityPingQueue.Reader.TryRead(out var server))
        {
            batch.Add(server);
            Interlocked.Increment(ref _totalPriorityPings);
        }

        while (batch.Count < PingBatchSize && _normalPingQueue.Reader.TryRead(out var server))
        {
            batch.Add(server);
        }

        return batch;
    }

    private async Task ProcessPingBatchParallel(
        List<DayZServer> batch,
        SemaphoreSlim semaphore,
        List<Task> activePingTasks,
        CancellationToken ct)
    {
        if (batch.Count == 0) return;

        _logger.LogTrace("[ProcessPingBatch] Processing batch of {Count} servers in parallel", batch.Count);

        // ToList starts all lambdas at once; each then waits on the shared semaphore, so the batch
        // size limits queued pings while the semaphore limits running ones.
        var tasks = batch.Select(async server =>
        {
            // Acquired outside the try so a cancelled wait does not release a slot it never took.
            await semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (PingDelayMs > 0)
                {
                    // Spreads pings out by waiting after the slot is taken; the slot stays held
                    // during this delay.
                    await Task.Delay(PingDelayMs, ct).ConfigureAwait(false);
                }

                await PingServerAsync(server, ct).ConfigureAwait(false);
            }
            finally
            {
                semaphore.Release();
            }
        }).ToList();

        activePingTasks.AddRange(tasks);

        // A cancelled wait makes WhenAll throw, which ends the ping loop through its
        // OperationCanceledException handler.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // activePingTasks gains the tasks of each batch and is pruned only once it holds more than
        // twice maxConcurrentPings, 200 with defaults.
        if (activePingTasks.Count > maxConcurrentPings * 2)
        {
            activePingTasks.RemoveAll(t => t.IsCompleted);
            _logger.LogTrace("[ProcessPingBatch] Cleaned up completed tasks, remaining: {Count}",
                activePingTasks.Count);
        }
    }

    /// <summary>
    /// Pings one server and posts its result; the key format ip:queryPort is what callback
    /// subscribers receive.
    /// </summary>
    private async Task PingServerAsync(DayZServer server, CancellationToken ct)
    {
        var serverKey = $"{server.Ip}:{server.QueryPort}";

        try
        {
            if (ct.IsCancellationRequested)
            {
                _logger.LogTrace("[PingServer] Cancelled before ping:  {Server}", serverKey);
                return;
            }

            var pingStart = Stopwatch.StartNew();

            var ping = await _pingService.GetPingAsync(server.Ip, server.QueryPort, ct).ConfigureAwait(false);
            pingStart.Stop();

            // The same DayZServer object is sent to OnServiceUpdate subscribers by its worker,
            // before or after this ping, so they see this value on objects they hold.
            server.Ping = ping;

            Interlocked.Increment(ref _totalPingsCompleted);

            _logger.LogTrace("[PingServer] Server {Server} ping: {Ping}ms (took {Elapsed}ms)",
                serverKey, ping, pingStart.ElapsedMilliseconds);

            // Отправляем результат в канал callback-обработчика
            var pingResult = new PingResult
            {
                ServerKey = serverKey,
                Ping = ping,
                QueryPort = server.QueryPort
            };

            // With DropOldest a full channel still accepts the write by evicting its oldest
            // result; TryWrite returns false after the writer has been completed.
            if (!_pingResultChannel.Writer.TryWrite(pingResult))
            {
                _logger.LogTrace("[PingServer] Callback channel full, result dropped (oldest removed)");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogTrace("[PingServer] Ping cancelled for {Server}", serverKey);
        }
        catch (Exception ex)
        {
            // Posting -1 tells subscribers the ping ended; server.Ping itself keeps the -2 set
            // when the server was queued.
            Interlocked.Increment(ref _totalPingsFailed);
            _logger.LogTrace("[PingServer] Failed to ping {Server}: {Error}", serverKey, ex.Message);

            // Отправляем ошибку тоже - чтобы UI знал что пинг завершён
            var errorResult = new PingResult
            {
                ServerKey = serverKey,
                Ping = -1,
                QueryPort = server.QueryPort
            };
            _pingResultChannel.Writer.TryWrite(errorResult);
        }
    }

    /// <summary>
    /// Example with threshold 10: 12 of 100 players qualifies by count; 5 of 10 qualifies by load
    /// 0.5, inside 0.3 to 0.8; 9 of 10 (0.9) and 2 of 60 (0.03) do not. With MaxPlayers 0, only the
    /// count rule applies.
    /// </summary>
    private bool IsHighPriorityServer(DayZServer server)
    {
        if (!EnablePriorityPinging)
            return false;

        var players = server.Players;
        var maxPlayers = server.MaxPlayers;

        if (players >= PriorityServerThreshold)
            return true;

        if (maxPlayers > 0)
        {
            var loadPercent = (double)players / maxPlayers;
            if (loadPercent >= 0.3 && loadPercent <= 0.8)
                return true;
        }

        return false;
    }

    #endregion

    #region Public API

    /// <summary>
    /// Returns as soon as the thread starts. The thread runs StartServersPollingInternal only until
    /// its first await (Task.Yield); the rest continues on the thread pool and the returned task is
    /// not observed, so callers learn of the end through OnPollingStateChanged.
    /// </summary>
    public void StartServersPolling(int startPage = 1, CancellationToken externalCt = default)
    {
        _logger.LogInformation(
            "[StartServersPolling] Starting servers polling from page {StartPage}, ContinuousPolling={Continuous}, ReloadProcessedPages={Reload}",
            startPage, ContinuousPolling, ReloadProcessedPages);

        var pollingThread = new Thread(() =>
        {
            StartServersPollingInternal(startPage, externalCt);
        })
        {
            IsBackground = true,
            Name = "ServersPollingThread"
        };
        pollingThread.Start();

        _logger.LogInformation("[StartServersPolling] Polling thread started");
    }

    private async Task StartServersPollingInternal(int startPage, CancellationToken externalCt)
    {
        await Task.Yield();
        
        // Linking to externalCt lets either the caller's token or StopServersPolling end this run.
        var internalCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _pollingCts = internalCts;
        SetPollingState(true);

        // The new ping token hangs off this run's source, so cancelling the run also stops the
        // ping and callback loops.
        var oldPingCts = _pingCts;
        _pingCts = CancellationTokenSource.CreateLinkedTokenSource(_pollingCts.Token);
        
        if (oldPingCts != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    oldPingCts.Cancel();
                    // The old source is cancelled first and disposed a second later, giving the
                    // old loops time to observe the token before its source is disposed.
                    await Task.Delay(1000);
                    oldPingCts.Dispose();
                }
                catch { }
            });
        }

        // Запускаем callback processor с отдельной задачей
        StartCallbackProcessor(_pingCts.Token);
        // Both starts overwrite the task fields left from any previous run.
        StartPingProcessor(_pingCts.Token);

        try
        {
            do
            {
                _logger.LogInformation("[StartServersPollingInternal] Starting fetch cycle from page {StartPage}", startPage);
                var fetchStopwatch = Stopwatch.StartNew();

                _ = await _serversService.GetServersAmountAsync();
                // Integer division: 1234 servers at pageSize 50 gives 24, and the range below adds
                // one page, so pages 1..25 cover servers 1201 to 1234.
                int totalPages = _serversService.ServersCount / pageSize;

                if (ReloadProcessedPages)
                {
                    lock (_processedPagesLock)
                    {
                        processedPages.Clear();
                    }
                }
                else
                {
                    lock (_processedPagesLock)
                    {
                        _logger.LogInformation("[StartServersPollingInternal] Loaded {Count} cached pages",
                            processedPages.Count);
                    }
                }

                var startedProcessedPages = processedPages.Count;

                _totalPagesInCurrentRun = totalPages;

                // ✅ Если nothing cached, отправляем 0/total перед началом
                if (!ReloadProcessedPages && startedProcessedPages == 0 && totalPages > 0)
                {
                    RaiseFetchProgress(0, totalPages);
                }
                else if (startedProcessedPages > 0)
                {
                    RaiseFetchProgress(startedProcessedPages, totalPages);
                }

                // Enumerable.Range(1, totalPages + 1) yields totalPages + 1 numbers starting at 1.
                var pages = Enumerable.Range(1, totalPages + 1)
                    .ToList();

                // Pages are handled in groups of 15; each group waits for all its workers and then
                // for delay ms before the next.
                const int batchSize = 15;
                int batchNumber = 0;

                for (int i = 0; i < pages.Count; i += batchSize)
                {
                    if (internalCts.Token.IsCancellationRequested)
                    {
                        _logger.LogWarning("[StartServersPollingInternal] Cancelled at batch #{BatchNum}", batchNumber);
                        break;
                    }

                    batchNumber++;

                    // Pages already in processedPages are dropped from the group before workers
                    // are assigned.
                    var batch = pages.Skip(i).Take(batchSize).Where(p => !processedPages.Contains(p)).ToList();
                    // A fully processed group is skipped without the per-group delay, so a resumed
                    // run moves quickly past finished pages.
                    if (batch.Count == 0)
                        continue;
                    _logger.LogInformation(
                        "[StartServersPollingInternal] Batch #{BatchNum}: Loading pages {StartPage}-{EndPage} (processed: {CachedCount})",
                        batchNumber, batch.First(), batch.Last(), processedPages.Count);

                    await WaitIfPausedAsync(internalCts.Token).ConfigureAwait(false);

                    var workerTasks = new List<Task>();
                    // Splits the group's count among the workers as 1-based offsets.
                    var ranges = DistributePagesSafe(batch.Count, numberOfParallel);

                    for (int worker = 0; worker < numberOfParallel; worker++)
                    {
                        var (rangeStart, rangeEnd) = ranges[worker];

                        // Offsets become page numbers relative to the group's first page: group
                        // 16-30 with 3 workers gets offsets (1,5), (6,10), (11,15) and pages
                        // 16-20, 21-25, 26-30.
                        var startPageIndex = batch.First() + rangeStart - 1;
                        var endPageIndex = batch.First() + rangeEnd - 1;

                        // An empty share such as offsets (3,2) for a 2-page group 16-17 maps to
                        // 18..17; it passes this check and its worker's loop exits at once.
                        if (startPageIndex < batch.First() || endPageIndex > batch.Last())
                            continue;

                        // The for variable is shared by all closures, so each lambda gets its own
                        // copy for its 1-based worker number.
                        var localWorker = worker + 1;

                        var task = Task.Run(async () =>
                        {
                            await LoadPagesInRange(startPageIndex, endPageIndex, localWorker, internalCts.Token);
                        }, internalCts.Token);

                        workerTasks.Add(task);
                    }

                    lock (_activePollingTasks)
                    {
                        _activePollingTasks.AddRange(workerTasks);
                    }

                    try
                    {
                        // Workers catch their own errors, so this catch mostly sees a worker task
                        // that ended through cancellation.
                        await Task.WhenAll(workerTasks).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[StartServersPollingInternal] Some workers failed");
                    }

                    lock (_activePollingTasks)
                    {
                        _activePollingTasks.RemoveAll(t => t.IsCompleted);
                    }

                    try
                    {
                        // A cancelled wait ends the group loop; the do-while condition then ends
                        // the cycle.
                        await Task.Delay(delay, internalCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                fetchStopwatch.Stop();
                _logger.LogInformation(
                    "[StartServersPollingInternal] Fetch completed in {Elapsed}ms, " +
                    "processed {Total} servers from {BatchCount} batches",
                    fetchStopwatch.ElapsedMilliseconds, _totalServersProcessed, _totalBatchesSent);

                // Between cycles processedPages is kept unless ReloadProcessedPages is set, so
                // without it a later cycle only fetches pages not yet recorded.
                if (ContinuousPolling)
                {
                    _logger.LogInformation("[StartServersPollingInternal] Waiting 300 seconds before next cycle...");
                    try
                    {
                        await Task.Delay(300000, internalCts.Token).ConfigureAwait(false);
                        _logger.LogInformation("[StartServersPollingInternal] Starting next cycle...");
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation(
                            "[StartServersPollingInternal] Waiting cancelled, stopping continuous polling");
                        break;
                    }
                }

                startPage = 1;
            } while (ContinuousPolling && !internalCts.Token.IsCancellationRequested);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("[StartServersPollingInternal] Cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[StartServersPollingInternal] Fatal error");
        }
        finally
        {
            // Runs on every exit path, waiting for leftover workers before reporting polling as
            // stopped.
            _logger.LogInformation("[StartServersPollingInternal] Cleaning up...");

            if (_activePollingTasks.Count > 0)
            {
                _logger.LogInformation("[StartServersPollingInternal] Waiting for {Count} tasks to complete...",
                    _activePollingTasks.Count);
                try
                {
                    await Task.WhenAll(_activePollingTasks).ConfigureAwait(false);
                }
                catch
                {
                    /* ignore */
                }

                _activePollingTasks.Clear();
            }

            SetPollingState(false);
            _logger.LogInformation("[StartServersPollingInternal] Cleanup completed");
        }
    }

    /// <summary>
    /// Splits totalPages as evenly as possible, giving the first remainder workers one extra page:
    /// 15 pages for 4 workers gives (1,4), (5,8), (9,12), (13,15). A worker with no pages gets
    /// (start, start-1), an empty range; workers must be above zero.
    /// </summary>
    private static (int start, int end)[] DistributePagesSafe(int totalPages, int workers)
    {
        var result = new (int start, int end)[workers];
        var basePagesPerWorker = totalPages / workers;
        var remainder = totalPages % workers;
        var currentStart = 1; // ← ВАЖНО: страницы начинаются с 1, не с 0!

        for (var i = 0; i < workers; i++)
        {
            var pagesForThisWorker = basePagesPerWorker + (i < remainder ? 1 : 0);

            if (pagesForThisWorker == 0)
            {
                result[i] = (currentStart, currentStart - 1);
            }
            else
            {
                var end = currentStart + pagesForThisWorker - 1;
                result[i] = (currentStart, end);
                currentStart = end + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Resumes first because the buffer loop waits on the pause semaphore without a token and would
    /// stay blocked. Then cancels pings and the run, and waits up to 5 s each for the workers, the
    /// ping loop and the callback loop.
    /// </summary>
    public async Task StopServersPolling()
    {
        _logger.LogInformation("[StopServersPolling] Stopping servers polling.. .");

        if (IsPaused)
        {
            _logger.LogWarning("[StopServersPolling] Resuming from pause before stopping");
            Resume();
        }

        if (_pingCts != null)
        {
            try
            {
                // Cancelled before _pollingCts even though it is linked to it, so the ping loops
                // are told to stop first.
                _pingCts.Cancel();
                _logger.LogDebug("[StopServersPolling] Ping cancellation requested");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[StopServersPolling] Error cancelling pings");
            }
        }

        if (_pollingCts != null)
        {
            try
            {
                _pollingCts.Cancel();
                _logger.LogDebug("[StopServersPolling] Cancellation requested");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[StopServersPolling] Error during cancellation");
            }

            // The field is cleared so a later Dispose or stop does not cancel this source again.
            _pollingCts.Dispose();
            _pollingCts = null;
        }

        if (_activePollingTasks.Any())
        {
            _logger.LogInformation("[StopServersPolling] Waiting for {Count} active tasks to complete...",
                _activePollingTasks.Count);
            try
            {
                // The 5 s cap bounds the wait; tasks still running afterwards are dropped from
                // tracking when the list is cleared.
                var allTasksTask = Task.WhenAll(_activePollingTasks);
                var timeoutTask = Task.Delay(5000);

                var finished = await Task.WhenAny(allTasksTask, timeoutTask).ConfigureAwait(false);

                if (finished == timeoutTask)
                {
                    _logger.LogWarning("[StopServersPolling] Timeout waiting for tasks (5s), forcing completion");
                }
                else
                {
                    _logger.LogDebug("[StopServersPolling] All tasks completed");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[StopServersPolling] Some tasks threw exceptions");
            }

            _activePollingTasks.Clear();
        }

        if (_pingProcessorTask != null)
        {
            try
            {
                _logger.LogDebug("[StopServersPolling] Waiting for ping processor to stop...");
                // WaitAsync(TimeSpan) throws TimeoutException when the time runs out; a cancelled
                // task shows up in the general catch.
                await _pingProcessorTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                _logger.LogDebug("[StopServersPolling] Ping processor stopped");
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("[StopServersPolling] Timeout waiting for ping processor");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[StopServersPolling] Error waiting for ping processor");
            }

            // Cleared whether or not the loop stopped in time; the next polling start assigns a
            // new task.
            _pingProcessorTask = null;
        }

        if (_callbackProcessorTask != null)
        {
            try
            {
                _logger.LogDebug("[StopServersPolling] Waiting for callback processor to stop...");
                await _callbackProcessorTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                _logger.LogDebug("[StopServersPolling] Callback processor stopped");
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("[StopServersPolling] Timeout waiting for callback processor");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[StopServersPolling] Error waiting for callback processor");
            }

            _callbackProcessorTask = null;
        }

        _logger.LogInformation(
            "[StopServersPolling] Polling stopped.  Total servers processed: {Total}, Pings completed: {Pings}",
            _totalServersProcessed, _totalPingsCompleted);
    }

    #endregion

    #region Worker Methods

    /// <summary>
    /// Loads one page with up to 3 attempts, marks each server as queued with Ping -2 and puts it
    /// on a ping queue before returning the list. Network failures back off 2 s, then 4 s; the
    /// third failure, or any other error, returns an empty list.
    /// </summary>
    public async Task<List<DayZServer>> LoadPageAsync(int page, int workerNum, CancellationToken ct)
    {
        await WaitIfPausedAsync(ct).ConfigureAwait(false);

        _logger.LogDebug("[Worker #{WorkerNum}] Loading page {Page}...", workerNum, page);

        var pageStopwatch = Stopwatch.StartNew();

        const int maxRetries = 3;
        int retryCount = 0;
        List<DayZServer> servers;

        while (true)
        {
            try
            {
                servers = await _serversService.GetServersAsync(page, pageSize).ConfigureAwait(false);
                pageStopwatch.Stop();

                _logger.LogInformation("[Worker #{WorkerNum}] Page {Page} loaded:  {Count} servers (took {Elapsed}ms)",
                    workerNum, page, servers.Count, pageStopwatch.ElapsedMilliseconds);

                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                retryCount++;
                if (retryCount >= maxRetries)
                {
                    _logger.LogError(ex,
                        "[Worker #{WorkerNum}] Failed to load page {Page} after {MaxRetries} attempts, returning empty list",
                        workerNum, page, maxRetries);
                    return new List<DayZServer>();
                }

                var delay = retryCount * 2;
                _logger.LogWarning(ex,
                    "[Worker #{WorkerNum}] Network error loading page {Page} (attempt {Attempt}/{MaxRetries}), retrying in {Delay}s...",
                    workerNum, page, retryCount, maxRetries, delay);

                // A cancellation during the back-off leaves the method as an exception.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Worker #{WorkerNum}] Unexpected error loading page {Page}, returning empty list",
                    workerNum, page);
                return new List<DayZServer>();
            }
        }

        // An empty page queues nothing for pinging.
        if (servers.Count == 0)
        {
            _logger.LogWarning("[Worker #{WorkerNum}] Page {Page} returned 0 servers",
                workerNum, page);
            return servers;
        }

        var priorityCount = 0;
        var normalCount = 0;

        foreach (DayZServer server in servers)
        {
            // -2 marks a server queued but not yet pinged; a successful ping overwrites it.
            server.Ping = -2;

            try
            {
                var isHighPriority = IsHighPriorityServer(server);

                if (isHighPriority)
                {
                    // The queues are unbounded, so this completes at once unless the channel was
                    // completed or ct is cancelled.
                    await _priorityPingQueue.Writer.WriteAsync(server, ct).ConfigureAwait(false);
                    priorityCount++;
                }
                else
                {
                    await _normalPingQueue.Writer.WriteAsync(server, ct).ConfigureAwait(false);
                    normalCount++;
                }
            }
            catch (ChannelClosedException)
            {
                _logger.LogWarning("[Worker #{WorkerNum}] Ping queue closed, cannot queue server {Server}",
                    workerNum, server.Name);
                // Stops queuing the remaining servers; the full list is still returned and sent to
                // the buffer.
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("[Worker #{WorkerNum}] Cancelled while queuing server for ping", workerNum);
                break;
            }
        }

        _logger.LogDebug(
            "[Worker #{WorkerNum}] Queued {Total} servers from page {Page} for pinging (Priority: {Priority}, Normal: {Normal})",
            workerNum, servers.Count, page, priorityCount, normalCount);

        return servers;
    }

    /// <summary>
    /// Handles pages startPage..endPage in order. A recorded page is skipped, otherwise it is
    /// loaded; a non-empty list goes to the buffer channel, is recorded and is followed by delay
    /// ms. Empty pages are recorded and followed by a 30 s wait, and pages that throw are recorded
    /// and followed by 2 s. Recorded failures are not retried in later runs unless
    /// ReloadProcessedPages is set.
    /// </summary>
    private async Task LoadPagesInRange(int startPage, int endPage, int workerNum, CancellationToken ct)
    {
        _logger.LogInformation("┌─────────────────────────────────────────────────────┐");
        _logger.LogInformation("│ [Worker #{WorkerNum}] Started:  Pages {Start}-{End} ", workerNum, startPage, endPage);
        _logger.LogInformation("└─────────────────────────────────────────────────────┘");
        var workerStopwatch = Stopwatch.StartNew();

        var localPage = startPage;
        var pagesProcessed = 0;
        var serversLoaded = 0;

        // Cancellation is checked between pages; a cancelled wait inside the body also ends the
        // loop through the catch below.
        while (!ct.IsCancellationRequested && localPage <= endPage)
        {
            try
            {
                await WaitIfPausedAsync(ct).ConfigureAwait(false);

                bool alreadyProcessed;
                lock (_processedPagesLock)
                {
                    alreadyProcessed = processedPages.Contains(localPage);
                }

                // With ReloadProcessedPages, recorded pages are loaded again.
                if (!ReloadProcessedPages)
                {
                    if (alreadyProcessed)
                    {
                        _logger.LogDebug("[Worker #{WorkerNum}] Page {Page} already processed, skipping",
                            workerNum, localPage);
                        localPage++;
                        continue;
                    }
                }

                _logger.LogInformation("[Worker #{WorkerNum}] Processing page {Page}/{End}.. .",
                    workerNum, localPage, endPage);

                var pageProcessStopwatch = Stopwatch.StartNew();

                var servers = await LoadPageAsync(localPage, workerNum, ct).ConfigureAwait(false);
                pageProcessStopwatch.Stop();

                // LoadPageAsync also returns an empty list after failed retries, so a failed page
                // is recorded here like a truly empty one.
                if (servers.Count == 0)
                {
                    _logger.LogWarning(
                        "[Worker #{WorkerNum}] Page {Page} returned 0 servers, marking as processed and waiting 30s",
                        workerNum, localPage);

                    if (!ReloadProcessedPages)
                    {
                        int currentProcessedCount;
                        lock (_processedPagesLock)
                        {
                            processedPages.Add(localPage);
                            currentProcessedCount = processedPages.Count;
                        }

                        if (_totalPagesInCurrentRun > 0)
                        {
                            RaiseFetchProgress(currentProcessedCount, _totalPagesInCurrentRun);
                        }
                    }

                    await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                    localPage++;
                    continue;
                }

                _logger.LogDebug("[Worker #{WorkerNum}] Sending {Count} servers from page {Page} to buffer",
                    workerNum, servers.Count, localPage);

                try
                {
                    // Waits when the bounded channel already holds 1000 lists, which slows workers
                    // down to the buffer loop's pace.
                    await _serverUpdateChannel.Writer.WriteAsync(servers, ct).ConfigureAwait(false);

                    _logger.LogTrace("[Worker #{WorkerNum}] Page {Page} added to buffer",
                        workerNum, localPage);
                }
                catch (ChannelClosedException)
                {
                    _logger.LogWarning("[Worker #{WorkerNum}] Buffer channel closed, stopping", workerNum);
                    break;
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("[Worker #{WorkerNum}] Buffer write cancelled", workerNum);
                    break;
                }

                serversLoaded += servers.Count;
                pagesProcessed++;

                // The page is recorded only after the write succeeds; a page cancelled during the
                // write stays unrecorded and is fetched on a later run.
                if (!ReloadProcessedPages)
                {
                    int currentProcessedCount;
                    lock (_processedPagesLock)
                    {
                        processedPages.Add(localPage);
                        currentProcessedCount = processedPages.Count;

                        _logger.LogDebug("[Worker #{WorkerNum}] Page {Page} marked as processed.  Total processed: {Total}",
                            workerNum, localPage, processedPages.Count);
                    }

                    if (_totalPagesInCurrentRun > 0)
                    {
                        RaiseFetchProgress(currentProcessedCount, _totalPagesInCurrentRun);
                    }
                }

                _logger.LogInformation("[Worker #{WorkerNum}] ✓ Page {Page} completed in {Elapsed}ms",
                    workerNum, localPage, pageProcessStopwatch.ElapsedMilliseconds);

                localPage++;

                _logger.LogDebug("[Worker #{WorkerNum}] Waiting {Delay}ms before next page.. .",
                    workerNum, delay);
                // A cancellation during this wait is caught below and ends the worker.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("[Worker #{WorkerNum}] Cancelled at page {Page}",
                    workerNum, localPage);
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Worker #{WorkerNum}] Error processing page {Page}, marking as processed and continuing",
                    workerNum, localPage);

                if (!ReloadProcessedPages)
                {
                    lock (_processedPagesLock)
                    {
                        processedPages.Add(localPage);
                    }
                }

                localPage++;

                // This wait runs inside the catch block, so if it is cancelled the exception
                // leaves the method; the polling loop's catch around Task.WhenAll absorbs it, and
                // the finish log below is skipped.
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
        }

        workerStopwatch.Stop();
        _logger.LogInformation("┌─────────────────────────────────────────────────────┐");
        _logger.LogInformation("│ [Worker #{WorkerNum}] Finished: {Pages} pages, {Servers} servers",
            workerNum, pagesProcessed, serversLoaded);
        _logger.LogInformation("│ Total time: {Elapsed}ms", workerStopwatch.ElapsedMilliseconds);
        _logger.LogInformation("└─────────────────────────────────────────────────────┘");
    }

    #endregion

    /// <summary>
    /// One ping outcome carried from the ping tasks to the callback loop; Ping is -1 for a failed
    /// ping.
    /// </summary>
    private readonly struct PingResult
    {
        public string ServerKey { get; init; }
        public int Ping { get; init; }
        public int QueryPort { get; init; }
    }
}
