using DraneLix.Servers;
using DraneLix.Steam;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace DraneLix.Services
{
    /// <summary>
    /// Отвечает за последовательное чтение страниц через GetServers()
    /// и отправку серверов в буфер пачками (Channel<List<DayZServer>>).
    /// Каждый полученный список топят в OnServiceUpdate, а UI уже
    /// раз в 500мс читает все скопившиеся пачки.
    /// </summary>
    public partial class ServersFetcher : IDisposable
    {
        private readonly ILogger<ServersFetcher> _logger;

        /// <summary>
        /// Текущий номер страницы, с котоpой нужно получать сервера
        /// </summary>
        public int currentPage { get; set; }

        /// <summary>
        /// Количество серверов на одной странице
        /// </summary>
        public int pageSize { get; set; }

        /// <summary>
        /// Задержка между запросами страниц (в миллисекундах)
        /// </summary>
        public int delay { get; set; } = 3000;

        /// <summary>
        /// Количество параллельных загрузчиков страниц (worker'ов)
        /// </summary>
        public int numberOfParallel { get; set; } = 3;

        /// <summary>
        /// Максимальное количество одновременных ping запросов
        /// </summary>
        public int maxConcurrentPings { get; set; } = 50;

        /// <summary>
        /// Флаг постоянного полинга. Если true, то повторяет обход после завершения первого прохода
        /// </summary>
        public bool ContinuousPolling { get; set; } = false;

        /// <summary>
        /// Флаг перезагрузки уже полученных страниц. Если true, то перезагружает все страницы в повторном проходе
        /// </summary>
        public bool ReloadProcessedPages { get; set; } = false;

        /// <summary>
        /// Флаг состояния: идет ли сейчас полинг серверов
        /// </summary>
        public bool IsPolling => _isPolling;

        /// <summary>
        /// Флаг состояния: стоит ли фетчер на паузе
        /// </summary>
        public bool IsPaused
        {
            // The setter writes _isPaused under this lock, while WaitIfPausedAsync reads the
            // volatile field without taking it.
            get { lock (_pauseLock) return _isPaused; }
        }

        /// <summary>
        /// Буфер (list'ов DayZServer)
        /// </summary>
        private readonly System.Threading.Channels.Channel<List<DayZServer>> _serverUpdateChannel;

        /// <summary>
        /// Размер пачки, после которого сбрасываем её в UI
        /// </summary>
        private readonly int _batchSize = 100;

        /// <summary>
        /// Таймаут: если столько миллисекунд прошло с отправки последней пачки,
        /// отправляем текущий буфер, даже если он меньше batchSize
        /// </summary>
        private readonly TimeSpan _batchTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Емкость буфера (макс количество list'ов в очереди)
        /// 1000 list'ов = до 100,000 серверов
        /// Если буфер заполнится — воркер будет ждать пока UI разберет
        /// </summary>
        private readonly int _bufferCapacity = 1000;

        /// <summary>
        /// Задержка перед отправкой в UI (для throttling UI)
        /// 50ms = хорошо, 100ms = плохо (слишком редко)
        /// </summary>
        private readonly TimeSpan _throttleDelay = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Множество обработанных страниц (чтобы не загружать повторно)
        /// </summary>
        private readonly HashSet<int> processedPages = new();

        /// <summary>
        /// Task консьюмера, который читает из буфера и резно отправляет на UI
        /// </summary>
        private Task? _bufferProcessorTask;

        /// <summary>
        /// Задача полинга
        /// </summary>
        private Task? _pollingTask;

        /// <summary>
        /// Активные задачи воркеров (для отслеживания завершения)
        /// </summary>
        private readonly List<Task> _activePollingTasks = new();

        /// <summary>
        /// Флаг полинга (блокировка только на запуск/остановку)
        /// volatile чтобы видели все потоки
        /// </summary>
        private volatile bool _isPolling = false;
        private volatile bool _isPaused = false;

        /// <summary>
        /// Семафор для паузы/возобновления (ожидание в бесконечном цикле)
        /// SemaphoreSlim в режиме [Initial=1, Maximum=1] = "просто флаг"
        /// </summary>
        private readonly SemaphoreSlim _pauseSemaphore = new(1, 1);
        private readonly object _pauseLock = new();

        /// <summary>
        /// Основной CancellationTokenSource для всего полинга
        /// </summary>
        private CancellationTokenSource? _pollingCts;

        /// <summary>
        /// Отдельный CancellationTokenSource для отмены долгих операций (ping)
        /// </summary>
        private CancellationTokenSource? _pingCts;

        /// <summary>
        /// Запасной CancellationTokenSource для отмены фоновой задачи (LoadPages)
        /// </summary>
        private CancellationTokenSource? _pollingBgCts;

        private readonly object _processedPagesLock = new();

        private readonly ApiServersService _serversService;
        private readonly PingService _pingService;

        /// <summary>
        /// Метрики производительности буфера
        /// </summary>
        private int _totalBatchesSent = 0;
        private int _totalServersBuffered = 0;

        /// <summary>
        /// Событие об обновлении состояния полинга.
        /// </summary>
        public event Action<bool>? OnPollingStateChanged;

        /// <summary>
        /// Событие об обновлении состояния паузы.
        /// </summary>
        public event Action<bool>? OnPauseStateChanged;

        public ServersFetcher(ApiServersService serversService, PingService pingService, ILogger<ServersFetcher> logger)
        {
            _serversService = serversService;
            _pingService = pingService;
            _logger = logger;

            // Инициализация Channel (буфер) с ограничением
            _serverUpdateChannel = System.Threading.Channels.Channel.CreateBounded<List<DayZServer>>(
                new System.Threading.Channels.BoundedChannelOptions(_bufferCapacity)
                {
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
                    SingleReader = true,
                    SingleWriter = false
                });

            // Запускаем фоновый процессор буфера
            StartBufferProcessor();

            // pageSize is still 0 here because it has no initializer and is assigned only after
            // construction.
            _logger.LogInformation(
                "[ServersFetcher] Initialized with pageSize={PageSize}, delay={Delay}ms, parallel={Parallel}, maxPings={MaxPings}, bufferCapacity={BufferCapacity}, batchSize={BatchSize}, throttleDelay={ThrottleMs}ms",
                pageSize, delay, numberOfParallel, maxConcurrentPings, _bufferCapacity, _batchSize, _throttleDelay.TotalMilliseconds);
        }

        /// <summary>
        /// Освобождает все ресурсы: отменяет все задачи, отправляет оставшиеся данные, освобождает CancellationTokenSource и семафоры
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("[Dispose] Disposing ServersFetcher...");

            // Если фетчер на паузе, возобновляем его
            if (IsPaused)
            {
                Resume();
            }

            // Остановим polling если идет..
            _ = StopServersPolling();

            // Отменим все ping операции
            _pingCts?.Cancel();
            _pingCts?.Dispose();

            // Закроем канал буфера (это сигнал для _bufferProcessorTask остановиться)
            _serverUpdateChannel.Writer.Complete();

            // Дождемся завершения _bufferProcessorTask (отправит остаток)
            if (_bufferProcessorTask != null)
            {
                try
                {
                    // Waits at most 5 seconds for the processor to drain the channel and send the
                    // last partial batch; if that time runs out, Dispose goes on regardless.
                    _bufferProcessorTask.Wait(TimeSpan.FromSeconds(5));
                    _logger.LogDebug("[Dispose] Buffer processor stopped");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Dispose] Error waiting for buffer processor");
                }
            }

            // Освобождаем ресурсы
            _pollingCts?.Dispose();
            _pollingBgCts?.Dispose();
            _pauseSemaphore?.Dispose();

            _logger.LogInformation("[Dispose] Disposed");
        }

        /// <summary>
        /// Событие для пуша результатов сервиса получения серверов в список серверов, который затем выводится в гриде в UI
        /// </summary>
        public event Action<List<DayZServer>>? OnServiceUpdate;

        /// <summary>
        /// Устанавливает флаг состояния полинга
        /// </summary>
        /// <param name="isPolling"></param>
        private void SetPollingState(bool isPolling)
        {
            // The check and the write are not atomic; callers are expected to serialize state
            // changes.
            if (_isPolling != isPolling)
            {
                _isPolling = isPolling;
                _logger.LogInformation("[SetPollingState] IsPolling changed to {IsPolling}", isPolling);

                // Запускаем в фоне чтобы не блокировать текущий поток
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
        }

        /// <summary>
        /// Устанавливает флаг паузы
        /// </summary>
        /// <param name="isPaused"></param>
        private void SetPauseState(bool isPaused)
        {
            if (_isPaused != isPaused)
            {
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
        }

        // ========================================================================
        // PAUSE / RESUME
        // ========================================================================

        /// <summary>
        /// Пауза: останавливает обработку страниц (воркеры ждут)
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

                // Мы не отменяем CancellationTokenSource _pingCts
                // Все воркеры и пинги доделят свои задачи и потом остановятся

                // Занимаем семафор, чтобы воркеры ждали возобновления
                _pauseSemaphore.Wait();

                int processedCount;
                lock (_processedPagesLock)
                {
                    processedCount = processedPages.Count;
                }

                SetPauseState(true);
                _logger.LogInformation(
                    "[Pause] ✓ Paused.  Cached pages: {CachedPages}, Buffered servers: {BufferedServers}",
                    processedCount, _totalServersBuffered);
            }
        }

        /// <summary>
        /// Возобновляет опрос страниц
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

                int processedCount;
                lock (_processedPagesLock)
                {
                    processedCount = processedPages.Count;
                }

                // Releasing the single slot wakes every waiter in turn, because each one in
                // WaitIfPausedAsync takes the slot and releases it straight away.
                _pauseSemaphore.Release();

                SetPauseState(false);
                _logger.LogInformation("[Resume] ✓ Resumed. Continuing from {CachedPages} cached pages", processedCount);
            }
        }

        /// <summary>
        /// Вспомогательный метод: ожидает сигнала возобновления, если на паузе
        /// Воркеры используют ЭТО вместо busy-wait
        /// </summary>
        private async Task WaitIfPausedAsync(CancellationToken ct)
        {
            // Если не на паузе → возвращаемся сразу (обычное выполнение)
            if (!_isPaused)
                return;

            _logger.LogDebug("[WaitIfPaused] Waiting for resume...");

            try
            {
                // ⭐ KEY:  Ждем СИГНАЛА от семафора (или отмены)
                // Если ctrl = cancelled → выбрасывает OperationCanceledException 
                await _pauseSemaphore.WaitAsync(ct).ConfigureAwait(false);

                // Сразу отпускаем семафор (он был нужен только для ожидания сигнала)
                _pauseSemaphore.Release();

                _logger.LogDebug("[WaitIfPaused] Resumed");
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("[WaitIfPaused] Cancelled while waiting");
                throw; // пробрасываем дальше
            }
        }

        // ========================================================================
        // БУФЕР И ПРОЦЕССОР
        // ========================================================================

        /// <summary>
        /// Запускает фоновый процессор буфера:
        /// - Читает пачки серверов из буфера (Channel)
        /// - Проверяет флаг паузы ПЕРЕД отправкой на UI (КЛЮЧЕВОЕ МЕСТО!)
        /// - Если пауза установлена → ждет (блокирует отправку UI)
        /// - Если пауза снята → отправляет данные
        /// </summary>
        private void StartBufferProcessor()
        {
            _bufferProcessorTask = Task.Run(async () =>
            {
                _logger.LogInformation("[BufferProcessor] Started");

                // Локальный буфер для накопления серверов перед отправкой на UI
                List<DayZServer> buffer = new(_batchSize * 2);
                var lastSendTime = DateTime.UtcNow;

                try
                {
                    // Читаем из буфера, пока канал не будет закрыт
                    await foreach (var serverBatch in _serverUpdateChannel.Reader.ReadAllAsync())
                    {
                        // ⭐ KEY:  ВСЕГДА ждем если на паузе, для всех worker`ов и пингов
                        // Даже если бэкбуфер накопил данные, они не отправляются на UI до снятия паузы
                        // Вызываем WaitIfPausedAsync с токеном отмены CancellationToken.None, чтобы корректно обработать паузу без возможных исключений из-за отмены токена, которые могут нарушить логику фоновых задач
                        await WaitIfPausedAsync(CancellationToken.None).ConfigureAwait(false);

                        // Добавляем полученный пакет в локальный буфер для накопления серверов перед отправкой на UI для избежания зеркальных отправок и ре-рендеров на UI
                        buffer.AddRange(serverBatch);
                        // Counts every server taken from the channel, sent or not; Pause writes
                        // this value to the log.
                        Interlocked.Add(ref _totalServersBuffered, serverBatch.Count);

                        var timeSinceLastSend = DateTime.UtcNow - lastSendTime;
                        // A batch is sent once 100 servers have built up, or once 500 ms have
                        // passed since the last send. Both checks run only when a new list
                        // arrives, so a small remainder waits for the next list or for the final
                        // flush.
                        if ((buffer.Count >= _batchSize || timeSinceLastSend >= _batchTimeout)
                            && buffer.Count > 0)
                        {
                            // A copy is handed out so that clearing and reusing the local buffer
                            // does not change a list the subscriber still holds.
                            var toSend = buffer.ToList();
                            buffer.Clear();

                            _logger.LogDebug(
                                "[BufferProcessor] Sending batch of {Count} servers (total buffered: {Total})",
                                toSend.Count, _totalServersBuffered);

                            try
                            {
                                // Invoke событие - обновляем UI
                                OnServiceUpdate?.Invoke(toSend);

                                Interlocked.Increment(ref _totalBatchesSent);
                                lastSendTime = DateTime.UtcNow;

                                // Throttling: даем UI время обработать перед следующей пачкой
                                await Task.Delay(_throttleDelay);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "[BufferProcessor] Error invoking OnServiceUpdate");
                            }
                        }
                    }

                    // Flush оставшихся данных в буфере после завершения чтения
                    if (buffer.Count > 0)
                    {
                        _logger.LogInformation("[BufferProcessor] Flushing final {Count} servers", buffer.Count);
                        try
                        {
                            // The final flush hands over the local buffer itself, not a copy,
                            // because nothing uses the buffer after this point.
                            OnServiceUpdate?.Invoke(buffer);
                            Interlocked.Increment(ref _totalBatchesSent);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[BufferProcessor] Error flushing final batch");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[BufferProcessor] Fatal error");
                }

                _logger.LogInformation(
                    "[BufferProcessor] Stopped.  Total servers: {Total}, Batches sent: {Batches}",
                    _totalServersBuffered, _totalBatchesSent);
            });
        }

        // ========================================================================
        // ПОЛЛИНГ (ЗАПУСК)
        // ========================================================================

        /// <summary>
        /// Ручной запуск полинга серверов (запускает в новом потоке)
        /// </summary>
        public void StartServersPolling(int startPage = 1, CancellationToken externalCt = default)
        {
            _logger.LogInformation(
                "[StartServersPolling] Starting servers polling from page {StartPage}, ContinuousPolling={Continuous}, ReloadProcessedPages={Reload}",
                startPage, ContinuousPolling, ReloadProcessedPages);

            // A dedicated background thread, so the process is not kept alive by it when the app
            // exits.
            var thread = new System.Threading.Thread(
                () => StartServersPollingInternal(startPage, externalCt))
            {
                IsBackground = true,
                Name = "ServersPollingThread"
            };
            thread.Start();

            _logger.LogInformation("[StartServersPolling] Polling thread started");
        }

        /// <summary>
        /// Распределяет total страниц между workers
        /// Гарантирует нулевое overlap и полное покрытие
        /// </summary>
        private static (int Start, int End)[] DistributePagesSafe(int totalPages, int workers)
        {
            // Example: 10 pages over 3 workers gives 1-4, 5-7 and 8-10, because the first
            // `remainder` workers each get one extra page.
            var distribution = new (int Start, int End)[workers];

            // Базовое количество страниц для каждого worker
            int pagesPerWorker = totalPages / workers;
            int remainder = totalPages % workers;

            int currentStart = 1;

            for (int w = 0; w < workers; w++)
            {
                // Страницы для этого worker + дополнительная страница
                int pagesForWorker = pagesPerWorker + (w < remainder ? 1 : 0);

                // When totalPages < workers, the trailing workers get (1, 0). Since start > end,
                // the loop in LoadPagesInRange never runs for them.
                if (pagesForWorker == 0)
                {
                    // Worker без страниц (edge case)
                    distribution[w] = (1, 0); // Пустой диапазон
                    continue;
                }

                int end = currentStart + pagesForWorker - 1;

                distribution[w] = (currentStart, end);
                currentStart = end + 1; // Следующий worker начинает после этого
            }

            return distribution;
        }

        /// <summary>
        /// Останавливает полинг серверов
        /// </summary>
        public async Task StopServersPolling()
        {
            _logger.LogInformation("[StopServersPolling] Stopping servers polling...");

            // Возобновляем из паузы если мы на паузе
            if (IsPaused)
            {
                _logger.LogWarning("[StopServersPolling] Resuming from pause before stopping");
                Resume();
            }

            // ⭐ КРИТИЧЕСКОЕ: Холодное отключение - НЕ ждем ping`ов!
            // Просто отменяем все ping операции и сразу закрываем соединения
            if (_pingCts != null)
            {
                _logger.LogInformation("[StopServersPolling] Cancelling all active pings.. .");
                // The ping source is cancelled and disposed before the polling source is, so
                // in-flight pings end first. After this, LoadPageAsync falls back to the worker
                // token.
                _pingCts.Cancel();

                _pingCts.Dispose();
                _pingCts = null;
                _logger.LogInformation("[StopServersPolling] Ping cancellation completed");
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
                _pollingCts.Dispose();
                _pollingCts = null;
            }

            // Ждем завершения активных tasks, но не дольше таймаута
            if (_activePollingTasks.Any())
            {
                _logger.LogInformation(
                    "[StopServersPolling] Waiting for {Count} active tasks to complete...",
                    _activePollingTasks.Count);

                try
                {
                    // ⭐ ТАЙм-аут на ожидание tasks (не зависнем навсегда)
                    var timeoutTask = Task.Delay(300); // 300 миллисекунд макс
                    var whenAllTask = Task.WhenAll(_activePollingTasks);
                    var completed = await Task.WhenAny(whenAllTask, timeoutTask).ConfigureAwait(false);

                    if (completed == timeoutTask)
                    {
                        _logger.LogWarning(
                            "[StopServersPolling] Timeout waiting for tasks (300ms), forcing completion");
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

                // The list is cleared even after a timeout, so a later stop does not wait on tasks
                // from an earlier run.
                _activePollingTasks.Clear();
            }

            _logger.LogInformation("[StopServersPolling] Polling stopped");
        }

        // ========================================================================
        // ЗАГРУЗКА СТРАНИЦ
        // ========================================================================

        /// <summary>
        /// Загружает одну страницу с серверами и выполняет ping для каждого сервера
        /// </summary>
        public async Task<List<DayZServer>> LoadPageAsync(int page, int workerNum, CancellationToken ct)
        {
            // ⭐ САМОЕ ВАЖНОЕ: Если на паузе → НЕ загружаем страницу, ждем семафор!
            await WaitIfPausedAsync(ct).ConfigureAwait(false);

            _logger.LogDebug(
                "[Worker #{WorkerNum}] Loading page {Page}...", workerNum, page);

            var pageStopwatch = System.Diagnostics.Stopwatch.StartNew();

            var servers = new List<DayZServer>();
            int retryCount = 0;

            while (true)
            {
                try
                {
                    // The HTTP call gets CancellationToken.None, so stopping does not abort a
                    // request that is already running; cancellation only takes effect between
                    // attempts, at the delay.
                    servers = await _serversService.GetServersAsync(page, pageSize, CancellationToken.None).ConfigureAwait(false);
                    pageStopwatch.Stop();
                    _logger.LogInformation(
                        "[Worker #{WorkerNum}] Page {Page} loaded: {Count} servers (took {Elapsed}ms)",
                        workerNum, page, servers.Count, pageStopwatch.ElapsedMilliseconds);
                    break; // Успех - выходим из цикла
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // Прерываем при отмене
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    retryCount++;

                    const int MaxRetries = 3;
                    // With MaxRetries 3 there are at most 3 attempts and 2 waits, of 2 s and then
                    // 4 s. After that an empty list is returned and the caller treats the page as
                    // empty.
                    if (retryCount >= MaxRetries)
                    {
                        _logger.LogError(
                            ex,
                            "[Worker #{WorkerNum}] Failed to load page {Page} after {MaxRetries} attempts, returning empty list",
                            workerNum, page, MaxRetries);
                        // Вместо бесконечного ожидания - возвращаем пустой список
                        return new List<DayZServer>();
                    }

                    int retryDelaySeconds = retryCount * 2; // Линейный backoff: 2, 4 сек
                    _logger.LogWarning(
                        ex,
                        "[Worker #{WorkerNum}] Network error loading page {Page} (attempt {Attempt}/{MaxRetries}), retrying in {Delay}s...",
                        workerNum, page, retryCount, MaxRetries, retryDelaySeconds);

                    await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[Worker #{WorkerNum}] Unexpected error loading page {Page}, returning empty list", workerNum, page);
                    // Для других ошибок - просто возвращаем пустой список
                    return new List<DayZServer>();
                }
            }

            if (servers.Count == 0)
            {
                _logger.LogWarning(
                    "[Worker #{WorkerNum}] Page {Page} returned 0 servers",
                    workerNum, page);
                return servers;
            }

            // Параллельный ping с ограничением (SemaphoreSlim)
            _logger.LogDebug(
                "[Worker #{WorkerNum}] Starting ping for {Count} servers from page {Page} (max concurrent: {MaxConcurrent})",
                workerNum, servers.Count, page, maxConcurrentPings);

            var pingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var gate = new SemaphoreSlim(maxConcurrentPings);
            int successfulPings = 0, failedPings = 0, cancelledPings = 0;

            // Используем PING токен для отмены ping операций
            var pingCt = _pingCts?.Token ?? ct;
            // Cancelling either the worker token or the ping token stops the pings; the linked
            // source is disposed in the finally block.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, pingCt);

            try
            {
                await Task.WhenAll(servers.Select(async s =>
                {
                    // Checked before each wait, so after cancellation the remaining servers are
                    // counted as cancelled without being pinged.
                    if (linkedCts.Token.IsCancellationRequested)
                    {
                        Interlocked.Increment(ref cancelledPings);
                        return;
                    }

                    // ⭐ На паузе → ждем семафор
                    try
                    {
                        await WaitIfPausedAsync(linkedCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Interlocked.Increment(ref cancelledPings);
                        return;
                    }

                    // Ждем свободный слот в "gate" (max maxConcurrentPings параллельных ping операций)
                    try
                    {
                        // Returning here on cancellation skips the finally below, so Release is
                        // never called for a slot that was never taken.
                        await gate.WaitAsync(linkedCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogTrace(
                            "[Worker #{WorkerNum}] Ping gate wait cancelled for server {Server}",
                            workerNum, s.Name);
                        Interlocked.Increment(ref cancelledPings);
                        return;
                    }

                    try
                    {
                        // Проверяем отмена после ждания (операция может быть отменена пока мы ждали)
                        if (linkedCts.Token.IsCancellationRequested)
                        {
                            _logger.LogTrace(
                                "[Worker #{WorkerNum}] Cancellation requested, skipping ping for {Server}",
                                workerNum, s.Name);
                            Interlocked.Increment(ref cancelledPings);
                            return;
                        }

                        var pingStart = System.Diagnostics.Stopwatch.StartNew();
                        var ping = await _pingService.GetPingAsync(s.Ip, s.QueryPort, linkedCts.Token).ConfigureAwait(false);
                        pingStart.Stop();

                        s.Ping = ping;
                        Interlocked.Increment(ref successfulPings);

                        _logger.LogTrace(
                            "[Worker #{WorkerNum}] Server {Server} ({Ip}:{Port}) ping: {Ping}ms (took {Elapsed}ms)",
                            workerNum, s.Name, s.Ip, s.QueryPort, ping, pingStart.ElapsedMilliseconds);
                    }
                    catch (OperationCanceledException)
                    {
                        // A failed or cancelled ping is stored as 0. Servers that are never
                        // reached keep whatever Ping value the service returned.
                        s.Ping = 0;
                        Interlocked.Increment(ref cancelledPings);
                        _logger.LogTrace(
                            "[Worker #{WorkerNum}] Ping cancelled for server {Server} ({Ip}:{Port})",
                            workerNum, s.Name, s.Ip, s.QueryPort);
                    }
                    catch (Exception ex)
                    {
                        s.Ping = 0;
                        Interlocked.Increment(ref failedPings);
                        _logger.LogTrace(
                            "[Worker #{WorkerNum}] Failed to ping server {Server} ({Ip}:{Port}): {Error}",
                            workerNum, s.Name, s.Ip, s.QueryPort, ex.Message);
                    }
                    finally
                    {
                        gate.Release();
                    }
                })).ConfigureAwait(false);

                pingStopwatch.Stop();
                _logger.LogInformation(
                    "[Worker #{WorkerNum}] Page {Page} ping completed: {Success} successful, {Failed} failed, {Cancelled} cancelled (took {Elapsed}ms)",
                    workerNum, page, successfulPings, failedPings, cancelledPings, pingStopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "[Worker #{WorkerNum}] Error during ping tasks for page {Page}",
                    workerNum, page);
            }
            finally
            {
                linkedCts.Dispose();
                gate.Dispose();
            }

            return servers;
        }

        /// <summary>
        /// Worker метод:  Обработчик одного worker'а.  Последовательно загружает страницы в своем диапазоне
        /// Каждый worker работает ИЗОЛИРОВАННО.  Нет пропущенных страниц, нет overlap`a
        /// </summary>
        private async Task LoadPagesInRange(int startPage, int endPage, int workerNum, CancellationToken ct)
        {
            _logger.LogInformation("┌─────────────────────────────────────────────────────┐");
            _logger.LogInformation("│ [Worker #{WorkerNum}] Started: Pages {Start}-{End} ", workerNum, startPage, endPage);
            _logger.LogInformation("└─────────────────────────────────────────────────────┘");

            var workerStopwatch = System.Diagnostics.Stopwatch.StartNew();
            int localPage = startPage;
            int pagesProcessed = 0;
            int serversLoaded = 0;

            while (!ct.IsCancellationRequested && localPage <= endPage)
            {
                try
                {
                    // Если на паузе → цикл ЗАМОРОЖЕН (ничего не делаем)
                    await WaitIfPausedAsync(ct).ConfigureAwait(false);

                    // Пропускаем уже обработанные страницы, если не выбрано ReloadProcessedPages
                    if (!ReloadProcessedPages)
                    {
                        bool shouldSkip;
                        lock (_processedPagesLock)
                        {
                            // The check and the later Add are separate locks; ranges don't
                            // overlap, so only one worker touches a given page in one pass.
                            shouldSkip = processedPages.Contains(localPage);
                        }

                        if (shouldSkip)
                        {
                            _logger.LogDebug("[Worker #{WorkerNum}] Page {Page} already processed, skipping", workerNum, localPage);
                            localPage++;
                            continue;
                        }
                    }

                    _logger.LogInformation(
                        "[Worker #{WorkerNum}] Processing page {Page}/{End}.. .",
                        workerNum, localPage, endPage);

                    var pageProcessStopwatch = System.Diagnostics.Stopwatch.StartNew();

                    // Загружаем страницу
                    var servers = await LoadPageAsync(localPage, workerNum, ct).ConfigureAwait(false);

                    pageProcessStopwatch.Stop();

                    if (servers.Count == 0)
                    {
                        _logger.LogWarning(
                            "[Worker #{WorkerNum}] Page {Page} returned 0 servers, marking as processed and waiting 30s",
                            workerNum, localPage);

                        lock (_processedPagesLock)
                        {
                            // When ReloadProcessedPages is true, empty and failed pages are never
                            // recorded, so every later pass requests them again.
                            if (!ReloadProcessedPages)
                            {
                                processedPages.Add(localPage);
                            }
                        }

                        // After an empty page, this worker waits 30 s before moving on, in place
                        // of the usual delay between pages.
                        await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                        localPage++;
                        continue;
                    }

                    _logger.LogDebug(
                        "[Worker #{WorkerNum}] Sending {Count} servers from page {Page} to buffer",
                        workerNum, servers.Count, localPage);

                    // ⭐ Отправляем сервера в буфер (Channel)
                    // Если буфер переполнен, WriteAsync будет ждать свободного места
                    try
                    {
                        // Waits while the channel is full. This is why the page is marked as
                        // processed only after the write succeeds; a cancelled write leaves the
                        // page unmarked so a later run loads it again.
                        await _serverUpdateChannel.Writer.WriteAsync(servers, ct).ConfigureAwait(false);
                        _logger.LogTrace("[Worker #{WorkerNum}] Page {Page} added to buffer", workerNum, localPage);
                    }
                    catch (ChannelClosedException)
                    {
                        _logger.LogWarning("[Worker #{WorkerNum}] Buffer channel closed, stopping", workerNum);
                        // Stops this worker once Dispose has completed the writer.
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("[Worker #{WorkerNum}] Buffer write cancelled", workerNum);
                        break;
                    }

                    serversLoaded += servers.Count;
                    pagesProcessed++;

                    // Помечаем страницу как обработанную
                    lock (_processedPagesLock)
                    {
                        // Не добавляем в processedPages если выбрано ReloadProcessedPages
                        if (!ReloadProcessedPages)
                        {
                            processedPages.Add(localPage);
                            _logger.LogDebug(
                                "[Worker #{WorkerNum}] Page {Page} marked as processed.  Total processed: {Total}",
                                workerNum, localPage, processedPages.Count);
                        }
                    }

                    _logger.LogInformation(
                        "[Worker #{WorkerNum}] ✓ Page {Page} completed in {Elapsed}ms",
                        workerNum, localPage, pageProcessStopwatch.ElapsedMilliseconds);

                    localPage++;

                    // Задержка между страницами (чтобы не перегружать API)
                    _logger.LogDebug(
                        "[Worker #{WorkerNum}] Waiting {Delay}ms before next page...", workerNum, delay);
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("[Worker #{WorkerNum}] Cancelled at page {Page}", workerNum, localPage);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "[Worker #{WorkerNum}] Error processing page {Page}, marking as processed and continuing",
                        workerNum, localPage);

                    // Пытаемся отметить страницу как пропущенную (чтобы не пытаться снова)
                    lock (_processedPagesLock)
                    {
                        if (!ReloadProcessedPages)
                        {
                            processedPages.Add(localPage);
                        }
                    }

                    localPage++;
                    // If cancellation happens during this delay, the exception escapes the loop,
                    // because this delay sits in a catch block and not in the try.
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                }
            }

            workerStopwatch.Stop();
            _logger.LogInformation("┌─────────────────────────────────────────────────────┐");
            _logger.LogInformation(
                "│ [Worker #{WorkerNum}] Finished: {Pages} pages, {Servers} servers",
                workerNum, pagesProcessed, serversLoaded);
            _logger.LogInformation(
                "│ Total time: {Elapsed}ms",
                workerStopwatch.ElapsedMilliseconds);
            _logger.LogInformation("└─────────────────────────────────────────────────────┘");
        }
    }
}
