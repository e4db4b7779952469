/*
 * Measures round-trip time to a game server's query port by resolving the host, sending one fixed
 * UDP query datagram and timing how long the first reply takes to arrive. GetPingAsync numbers
 * each call, and GetPingInternalAsync turns every outcome into one integer: milliseconds on a
 * reply, 999 on a timeout, -1 on failure and 0 on cancellation. Sockets and receive buffers are
 * borrowed from pools and given back in the finally block, and only a socket that got its reply
 * goes back to the socket pool. Outcome counters are bumped with Interlocked and printed as a
 * summary when the started-ping count is a multiple of 100.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Server;

/// <summary>
/// Concurrent calls share the socket pool and the counters, so sockets are kept in a ConcurrentBag
/// and the counters are raised with Interlocked.
/// </summary>
public class PingService : IDisposable
{
    private readonly ILogger<PingService> _logger;
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    /// <summary>
    /// Upper bound on idle sockets kept for reuse; ReturnSocket disposes any socket handed back
    /// while the bag already holds this many.
    /// </summary>
    private readonly int _maxPoolSize = 100;
    /// <summary>
    /// The receive wait is cancelled after this many milliseconds through a linked token, and new
    /// sockets also get it as their ReceiveTimeout.
    /// </summary>
    private readonly int _receiveTimeoutMs = 2000;
    private readonly int _sendTimeoutMs = 1000;
    
    // Пул сокетов для переиспользования (UDP)
    private readonly ConcurrentBag<Socket> _socketPool = new();
    
    // Метрики
    private int _failedPings;
    private int _successfulPings;
    private int _timeoutPings;
    /// <summary>
    /// Raised when each ping starts, before its outcome is known, so cancelled pings are counted
    /// here but in none of the three outcome counters.
    /// </summary>
    private int _totalPings;

    public PingService(ILogger<PingService> logger)
    {
        _logger = logger;
        _logger.LogInformation("[PingService] Initialized with timeout={Timeout}ms", _receiveTimeoutMs);
    }

    public void Dispose()
    {
        // Only sockets sitting idle in the bag are disposed; a socket checked out by a running
        // ping is released by that ping's own finally block.
        _logger.LogInformation("[PingService] Disposing, cleaning up {Count} pooled sockets", _socketPool.Count);
        
        // Очистка пула при Dispose
        while (_socketPool.TryTake(out var socket))
        {
            try { socket.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Измеряет ping до игрового сервера через SteamQuery A2S протокол
    /// </summary>
    /// <param name="host">IP адрес или hostname сервера</param>
    /// <param name="port">Query порт</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Ping в миллисекундах (-1 при ошибке, 999 при таймауте, 0 при отмене)</returns>
    public async Task<int> GetPingAsync(string host, int port, CancellationToken ct = default)
    {
        // The incremented value is both the id that tags every log line of this call and the total
        // used by the stats; the first call gets 1.
        var pingId = Interlocked.Increment(ref _totalPings);
        return await GetPingInternalAsync(pingId, host, port, ct);
    }

    private async Task<int> GetPingInternalAsync(int pingId, string host, int port, CancellationToken ct)
    {
        _logger.LogTrace("[Ping #{PingId}] Starting ping to {Host}:{Port}", pingId, host, port);
        
        // Runs across DNS, send and receive, so the logged total is never smaller than the ping
        // value.
        var overallStopwatch = Stopwatch.StartNew();
        Socket? socket = null;
        byte[]? buffer = null;
        // Set only after a reply has been read; the finally block uses it to decide whether the
        // socket may be reused.
        var answered = false;

        try
        {
            // Cancellation surfaces as OperationCanceledException and ends in the outer catch,
            // which returns 0.
            ct.ThrowIfCancellationRequested();

            // Резолв DNS
            _logger.LogTrace("[Ping #{PingId}] Resolving DNS for {Host}.. .", pingId, host);
            IPAddress ipAddress;
            
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct);
                // An empty address list counts as a failure like a DNS error and returns -1, but
                // unlike the later failure paths it skips the stats check.
                if (addresses.Length == 0)
                {
                    _logger.LogWarning("[Ping #{PingId}] No IP addresses found for {Host}", pingId, host);
                    Interlocked.Increment(ref _failedPings);
                    return -1;
                }
                
                // Only the first resolved address is tried; the others are not used if it does not
                // answer.
                ipAddress = addresses[0];
                _logger.LogTrace("[Ping #{PingId}] DNS resolved: {Host} -> {IP}", pingId, host, ipAddress);
            }
            catch (SocketException ex)
            {
                _logger.LogWarning("[Ping #{PingId}] DNS resolution failed for {Host}: {Error}", pingId, host, ex.Message);
                Interlocked.Increment(ref _failedPings);
                return -1;
            }

            var endPoint = new IPEndPoint(ipAddress, port);

            // A2S_INFO запрос (стандартный протокол Source Engine)
            // Формат:  FF FF FF FF 54 "Source Engine Query" 00
            byte[] query = {
                0xFF, 0xFF, 0xFF, 0xFF, // -1 (header)
                0x54,                    // 'T' (A2S_INFO request)
                0x53, 0x6F, 0x75, 0x72, 0x63, 0x65, 0x20, 0x45, 0x6E, 0x67, 0x69, 0x6E, 0x65, 0x20, 0x51, 0x75, 0x65, 0x72, 0x79, 0x00 // "Source Engine Query\0"
            };

            // Получить или создать сокет из пула
            socket = GetOrCreateSocket();
            
            ct.ThrowIfCancellationRequested();

            // Отправка запроса
            _logger.LogTrace("[Ping #{PingId}] Sending {Size} bytes to {Endpoint}...", pingId, query.Length, endPoint);
            // A SocketException during the send is outside the inner try, so it reaches the
            // general catch below, which logs an error and returns -1.
            var sent = await socket.SendToAsync(query, SocketFlags.None, endPoint, ct);
            
            // Started after the send completes, so the reported ping is only the wait for the
            // reply, without DNS or send time.
            var pingStopwatch = Stopwatch.StartNew();
            _logger.LogTrace("[Ping #{PingId}] Sent {BytesSent} bytes", pingId, sent);

            ct.ThrowIfCancellationRequested();

            // Арендуем буфер из пула
            buffer = _bufferPool.Rent(4096);
            
            _logger.LogTrace("[Ping #{PingId}] Waiting for response (timeout: {Timeout}ms)...", pingId, _receiveTimeoutMs);

            try
            {
                // Создаем CancellationTokenSource с таймаутом для socket операции
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Example: with ct still live, the linked token fires after 2000 ms, the receive
                // throws OperationCanceledException, the filter below finds ct not cancelled, and
                // the call returns 999.
                timeoutCts.CancelAfter(_receiveTimeoutMs);

                // Ожидание ответа с таймаутом
                SocketReceiveFromResult receiveResult;
                
                try
                {
                    // The reply's content is never inspected; any datagram that completes this
                    // receive counts as the answer.
                    var receiveTask = socket.ReceiveFromAsync(buffer, SocketFlags.None, endPoint, timeoutCts.Token).AsTask();
                    
                    // When ct itself is cancelled the filter is false, the exception passes both
                    // SocketException handlers and reaches the outer catch, which returns 0
                    // instead of 999.
                    receiveResult = await receiveTask;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Таймаут сработал (не внешняя отмена)
                    pingStopwatch.Stop();
                    overallStopwatch.Stop();
                    
                    _logger.LogWarning("[Ping #{PingId}] Timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}", 
                        pingId, pingStopwatch.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);
                    
                    Interlocked.Increment(ref _timeoutPings);
                    LogStatsIfNeeded();
                    return 999; // Сервер недоступен
                }

                pingStopwatch.Stop();
                overallStopwatch.Stop();
                answered = true;

                // Truncated to whole milliseconds, so a reply in under 1 ms yields 0, the same
                // value the cancellation path returns.
                var pingMs = (int)pingStopwatch.ElapsedMilliseconds;
                _logger.LogTrace("[Ping #{PingId}] ✓ Response received: {Size} bytes, ping={Ping}ms (total: {Total}ms) - {Host}:{Port}", 
                    pingId, receiveResult.ReceivedBytes, pingMs, overallStopwatch.ElapsedMilliseconds, host, port);
                
                Interlocked.Increment(ref _successfulPings);
                LogStatsIfNeeded();
                
                return pingMs;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                // Handles a timeout reported by the socket rather than by the token; it is counted
                // and returned the same way as the token timeout, as 999.
                pingStopwatch.Stop();
                overallStopwatch.Stop();
                
                _logger.LogWarning("[Ping #{PingId}] Socket timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}", 
                    pingId, pingStopwatch.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);
                
                Interlocked.Increment(ref _timeoutPings);
                LogStatsIfNeeded();
                return 999;
            }
            catch (SocketException ex) when (ex.ErrorCode == 995 || ex.SocketErrorCode == SocketError.OperationAborted)
            {
                // Socket был закрыт или операция отменена
                overallStopwatch.Stop();
                
                // An aborted socket operation counts as cancellation only when the caller's token
                // is set; rethrowing sends control to the outer OperationCanceledException catch,
                // which returns 0.
                if (ct.IsCancellationRequested)
                {
                    _logger.LogDebug("[Ping #{PingId}] Socket operation cancelled after {Total}ms - {Host}:{Port}", 
                        pingId, overallStopwatch.ElapsedMilliseconds, host, port);
                    throw new OperationCanceledException(ct);
                }
                
                _logger.LogWarning("[Ping #{PingId}] Socket interrupted ({Code}) after {Elapsed}ms - {Host}:{Port}", 
                    pingId, ex.ErrorCode, overallStopwatch.ElapsedMilliseconds, host, port);
                
                // Without caller cancellation the abort counts as a failure, not as a timeout.
                Interlocked.Increment(ref _failedPings);
                LogStatsIfNeeded();
                return -1;
            }
            catch (SocketException ex)
            {
                // Any other socket error during the receive is a failure returning -1, with both
                // error codes written to the log.
                overallStopwatch.Stop();
                
                _logger.LogWarning("[Ping #{PingId}] Socket error ({Code}/{SocketError}) after {Elapsed}ms: {Error} - {Host}:{Port}", 
                    pingId, ex.ErrorCode, ex.SocketErrorCode, overallStopwatch.ElapsedMilliseconds, ex.Message, host, port);
                
                Interlocked.Increment(ref _failedPings);
                LogStatsIfNeeded();
                return -1;
            }
        }
        catch (OperationCanceledException)
        {
            // Every cancellation path ends here; no outcome counter is raised and LogStatsIfNeeded
            // is not called, so a cancelled ping shows up only in the total.
            overallStopwatch.Stop();
            _logger.LogDebug("[Ping #{PingId}] Operation cancelled after {Total}ms - {Host}:{Port}", 
                pingId, overallStopwatch.ElapsedMilliseconds, host, port);
            return 0; // 0 означает отмену
        }
        catch (Exception ex)
        {
            // Catches anything else, including errors raised before the receive such as a failed
            // send, and reports -1.
            overallStopwatch.Stop();
            
            _logger.LogError(ex, "[Ping #{PingId}] Unexpected error ({Type}) after {Total}ms - {Host}:{Port}", 
                pingId, ex.GetType().Name, overallStopwatch.ElapsedMilliseconds, host, port);
            
            Interlocked.Increment(ref _failedPings);
            LogStatsIfNeeded();
            return -1;
        }
        finally
        {
            // Возвращаем буфер в пул
            if (buffer != null)
            {
                // clearArray false leaves the previous reply bytes in the pooled array for the
                // next renter.
                _bufferPool.Return(buffer, clearArray: false);
            }
            
            // Возвращаем сокет в пул
            if (socket != null)
            {
                // Only a socket that got its reply is reused. After a timeout, cancel or error a
                // late reply may still arrive, and the next ping would read it as its own.
                if (answered) ReturnSocket(socket);
                else socket.Dispose();
            }
        }
    }

    /// <summary>
    /// Получить или создать UDP сокет из пула
    /// </summary>
    private Socket GetOrCreateSocket()
    {
        // Takes any idle socket from the bag, in no set order; a new socket is built only when the
        // bag is empty.
        if (_socketPool.TryTake(out var socket))
        {
            try
            {
                return socket;
            }
            catch
            {
                socket.Dispose();
            }
        }

        // Создать новый UDP сокет
        var newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ReceiveBufferSize = 65536,
            SendBufferSize = 65536,
            ReceiveTimeout = _receiveTimeoutMs,
            SendTimeout = _sendTimeoutMs
        };

        // New sockets are IPv4 UDP sockets with 64 KiB send and receive buffers.
        return newSocket;
    }

    /// <summary>
    /// Вернуть сокет в пул
    /// </summary>
    private void ReturnSocket(Socket socket)
    {
        try
        {
            // Keeps at most _maxPoolSize sockets idle; a socket returned while the bag already
            // holds 100 is disposed instead.
            if (_socketPool.Count < _maxPoolSize)
            {
                _socketPool.Add(socket);
            }
            else
            {
                socket.Dispose();
            }
        }
        catch
        {
            // If adding or disposing throws, one last quiet Dispose attempt keeps the exception
            // from escaping the ping's finally block.
            try { socket.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Логировать статистику каждые N пингов
    /// </summary>
    private void LogStatsIfNeeded()
    {
        // Reads the started-ping count when a ping finishes, so stats print when that count is a
        // multiple of 100: a finish while the total stands at 200 logs, one at 201 does not.
        if (_totalPings % 100 == 0)
        {
            LogStats();
        }
    }

    private void LogStats()
    {
        // Copies the counters into locals so the rates and the log line are computed from the same
        // numbers.
        var total = _totalPings;
        var success = _successfulPings;
        var failed = _failedPings;
        var timeout = _timeoutPings;

        // Avoids dividing by zero when no ping has started, for example right after ResetStats.
        if (total == 0) return;

        // Rates are shares of all started pings: 80 successes, 15 failures and 5 timeouts out of
        // 100 give 80.0%, 15.0% and 5.0%, and cancelled pings fall in none of them, so the three
        // can add up to less than 100%.
        var successRate = (success * 100.0) / total;
        var failureRate = (failed * 100.0) / total;
        var timeoutRate = (timeout * 100.0) / total;

        _logger.LogInformation(
            "[PingService] Stats: Total={Total}, Success={Success} ({SuccessRate:F1}%), Failed={Failed} ({FailRate:F1}%), Timeout={Timeout} ({TimeoutRate:F1}%), PoolSize={PoolSize}",
            total, success, successRate, failed, failureRate, timeout, timeoutRate, _socketPool.Count);
    }

    /// <summary>
    /// Сбросить статистику
    /// </summary>
    public void ResetStats()
    {
        // Plain writes, not Interlocked; ping ids start again from 1 on the next call.
        _totalPings = 0;
        _successfulPings = 0;
        _failedPings = 0;
        _timeoutPings = 0;
        _logger.LogInformation("[PingService] Statistics reset");
    }
}
