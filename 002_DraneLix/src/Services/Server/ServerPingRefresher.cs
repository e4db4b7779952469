/*
 * Queues servers into a PriorityDispatcher, set to MaxConcurrency 10, that calls
 * ProcessServerAsync with a priority from CalculatePriority. Each call measures the ping, stores a
 * clone that carries it, and adds that clone to a shared batch. queueCounter rises on every
 * enqueue and falls when processing starts. A batch goes out as one ServersDataUpdatedMessage once
 * it holds 30 entries or nothing is left waiting.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Server;

public class ServerPingRefresher : IServerRefresher, IHostedService
{
    private readonly ILogger<IServerRefresher> _logger;
    private readonly IUpdateServersContentService _updateServersContentService;
    private readonly PingService _pingService;
    private readonly WeakReferenceMessenger _messenger;

    // Диспетчер приоритетизации
    private readonly PriorityDispatcher<DayZServer> _dispatcher;

    // Потокобезопасный буфер
    private List<DayZServer> _buffer = new();
    private readonly object _bufferLock = new();
    private CancellationTokenSource? _cts;

    // Константы
    private const int bufferSize = 30;

    /// <summary>
    /// Count of queued servers not yet picked up; ProcessServerAsync reads it under the buffer lock
    /// to decide whether to flush a short batch.
    /// </summary>
    private int queueCounter = 0;

    public ServerPingRefresher(
        ILogger<IServerRefresher> logger,
        IUpdateServersContentService updateServersContentService,
        PingService pingService)
    {
        _logger = logger;
        _updateServersContentService = updateServersContentService;
        _pingService = pingService;
        _messenger = WeakReferenceMessenger.Default;

        // === Инициализация диспетчера ===
        _dispatcher = new PriorityDispatcher<DayZServer>(
            handler: ProcessServerAsync,
            prioritySelector: CalculatePriority
        )
        {
            MaxConcurrency = 10 // Параллельных пингов
        };
    }

    #region IHostedService

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[PingRefresher] Starting...");
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Replaces any earlier batch and resets the waiting count, so a restart begins with an
        // empty batch.
        _buffer = new List<DayZServer>(bufferSize);
        queueCounter = 0;

        // Запускаем диспетчер
        _dispatcher.Start(_cts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[PingRefresher] Stopping...");

        _cts?.Cancel();

        // Waits 100 ms after cancelling before the token source is disposed.
        await Task.Delay(100, cancellationToken);

        _cts?.Dispose();
        _cts = null;
    }

    #endregion

    #region IServerRefresher

    public Task QueueRefresh(DayZServer server)
    {
        _dispatcher.Write(server);
        Interlocked.Increment(ref queueCounter);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enqueues the same way as QueueRefresh and reports success unconditionally.
    /// </summary>
    public bool TryRefresh(DayZServer server)
    {
        _dispatcher.Write(server);
        Interlocked.Increment(ref queueCounter);
        return true;
    }

    public void ClearBuffer()
    {
        _buffer.Clear();
        _dispatcher.ClearQueue();
        // The dropped items will never start, so nothing is waiting any more.
        Interlocked.Exchange(ref queueCounter, 0);
    }

    #endregion

    #region Обработка

    private async Task ProcessServerAsync(DayZServer server, CancellationToken ct)
    {
        try
        {
            // Lowered when processing starts, not when the ping ends, so while the last queued
            // server is pinged the counter is already 0 and its result flushes the batch.
            Interlocked.Decrement(ref queueCounter);

            // === Единственное дело — измерить ping ===
            var ping = await _pingService.GetPingAsync(server.Ip, server.QueryPort, ct);

            var updated = server.Clone();
            // The values -1, 999 and 0 from PingService are written into the clone unchanged, so
            // the stored ping carries those codes too.
            updated.Ping = ping;

            // Обновляем в хранилище
            _updateServersContentService.UpdateServerData(server.Address, updated);

            // === Батчинг уведомлений ===
            List<DayZServer>? toSend = null;

            lock (_bufferLock)
            {
                _buffer.Add(updated);

                // Example: with 12 results buffered and nothing queued, the 13th result finds
                // queueCounter at 0 and flushes 13 servers; during a long queue, results go out in
                // groups of 30.
                if (_buffer.Count >= bufferSize || queueCounter <= 0)
                {
                    // The full list is handed off and a fresh one swapped in, so later Adds under
                    // the lock never touch the list being sent.
                    toSend = _buffer;
                    _buffer = new List<DayZServer>(bufferSize);
                }
            }

            if (toSend != null)
            {
                // Sent outside the lock so message handlers do not run while other pings wait on
                // _bufferLock.
                _messenger.Send(new ServersDataUpdatedMessage(toSend));
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the failed server's result never enters the batch.
            _logger.LogError(ex, "[PingRefresher] Error pinging {Server}", server.Name);
        }
    }

    /// <summary>
    /// Maps how full a server is to 1 to 5: with MaxPlayers 60, 54 players give 1, 30 give 2, 15
    /// give 3, 1 gives 4 and 0 gives 5, and a server with MaxPlayers 0 gets 1 because 0 is at least
    /// 0 times 0.9.
    /// </summary>
    private int CalculatePriority(DayZServer server)
    {
        // Высокий приоритет - много игроков рядом с максимумом
        if (server.Players >= server.MaxPlayers * 0.9)
            return 1; // HIGH

        // Средний приоритет - популярные серверы
        if (server.Players >= server.MaxPlayers * 0.5)
            return 2; // NORMAL

        // Низкий приоритет - мало игроков
        if (server.Players >= server.MaxPlayers * 0.25)
            return 3; // LOW-NORMAL

        // Очень низкий приоритет - почти пустые серверы
        if (server.Players > 0)
            return 4; // LOW

        // Минимальный приоритет - пустые серверы
        return 5; // VERY LOW
    }

    #endregion
}
