/*
 * Measures round-trip time to a host and port by sending one fixed UDP query datagram and timing
 * the wait for a reply. GetPingAsync caps concurrency with a semaphore and hands off to
 * GetPingInternalAsync. That method resolves DNS, borrows a socket from a bounded ConcurrentBag
 * pool and a buffer from the shared ArrayPool, sends, then awaits a reply under a 2000 ms linked
 * timeout. The returned int carries the outcome: elapsed milliseconds on a reply, 999 on timeout,
 * -1 on failure and 0 on cancellation. Shared Interlocked counters feed periodic statistics
 * logging, and Dispose releases the semaphore and the pooled sockets.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services
{
    /// <summary>
    /// Counters and pooled sockets belong to the instance, so they accumulate over every call made
    /// on one instance.
    /// </summary>
    public class PingService : IDisposable
    {
        private readonly ILogger<PingService> _logger;
        private readonly SemaphoreSlim _semaphore;
        private readonly int _maxConcurrentPings;
        /// <summary>
        /// Concurrent pings update these counters with Interlocked. The success, timeout and
        /// failure paths each increment one of them and cancellation increments none, so the three
        /// need not add up to _totalPings.
        /// </summary>
        private int _failedPings = 0;
        private int _successfulPings = 0;
        private int _timeoutPings = 0;
        private int _totalPings = 0;

        /// <summary>
        /// The receive timeout drives both the linked cancellation at the receive step and the
        /// socket's ReceiveTimeout property; the send timeout is only set on the socket.
        /// </summary>
        private readonly int _receiveTimeoutMs = 2000;
        private readonly int _sendTimeoutMs = 1000;

        /// <summary>
        /// Holds sockets that received a reply and can be reused; ReturnSocket caps it at
        /// _maxPoolSize and disposes any extra sockets.
        /// </summary>
        private readonly ConcurrentBag<Socket> _socketPool = new();
        private readonly int _maxPoolSize = 100;

        private readonly System.Buffers.ArrayPool<byte> _bufferPool = System.Buffers.ArrayPool<byte>.Shared;

        /// <summary>
        /// maxConcurrentPings is both the initial and the maximum semaphore count, so a value of
        /// zero or less makes the SemaphoreSlim constructor throw.
        /// </summary>
        public PingService(ILogger<PingService> logger, int maxConcurrentPings = 50)
        {
            _logger = logger;
            _maxConcurrentPings = maxConcurrentPings;
            _semaphore = new SemaphoreSlim(maxConcurrentPings, maxConcurrentPings);

            _logger.LogInformation("[PingService] Initialized with timeout={Timeout}ms, maxConcurrent={MaxConcurrent}",
                _receiveTimeoutMs, maxConcurrentPings);
        }

        /// <summary>
        /// The id is taken before waiting for a slot, so _totalPings also counts calls that are
        /// still queued or were cancelled while queued.
        /// </summary>
        public async Task<int> GetPingAsync(string host, int port, CancellationToken ct = default)
        {
            int pingId = Interlocked.Increment(ref _totalPings);
            // Cancellation during this wait throws OperationCanceledException to the caller rather
            // than returning 0. Keeping the wait outside the try stops a cancelled wait from
            // releasing a slot it never took.
            await _semaphore.WaitAsync(ct);
            try
            {
                return await GetPingInternalAsync(pingId, host, port, ct);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// ct is checked before DNS, before sending and before renting the buffer, and it is linked
        /// into the receive timeout; any OperationCanceledException that reaches the outer catch
        /// becomes a return of 0.
        /// </summary>
        private async Task<int> GetPingInternalAsync(int pingId, string host, int port, CancellationToken ct)
        {
            _logger.LogTrace("[Ping #{PingId}] Starting ping to {Host}:{Port}", pingId, host, port);
            Stopwatch overallStopwatch = Stopwatch.StartNew();
            Socket? socket = null;
            byte[]? buffer = null;

            try
            {
                ct.ThrowIfCancellationRequested();
                _logger.LogTrace("[Ping #{PingId}] Resolving DNS for {Host}.. .", pingId, host);

                IPAddress address;
                try
                {
                    // Only the first resolved address is used. An empty result and a
                    // SocketException both count as failures and return -1 without calling
                    // LogStatsIfNeeded.
                    var addresses = await Dns.GetHostAddressesAsync(host, ct);
                    if (addresses == null || addresses.Length == 0)
                    {
                        _logger.LogWarning("[Ping #{PingId}] No IP addresses found for {Host}", pingId, host);
                        Interlocked.Increment(ref _failedPings);
                        return -1;
                    }
                    address = addresses[0];
                    _logger.LogTrace("[Ping #{PingId}] DNS resolved: {Host} -> {IP}", pingId, host, address);
                }
                catch (SocketException ex)
                {
                    _logger.LogWarning("[Ping #{PingId}] DNS resolution failed for {Host}: {Error}", pingId, host, ex.Message);
                    Interlocked.Increment(ref _failedPings);
                    return -1;
                }

                var endPoint = new IPEndPoint(address, port);

                // The same fixed query datagram is sent on every ping, in a new array allocated
                // per call.
                byte[] queryPacket = new byte[]
                {
                    0xFF, 0xFF, 0xFF, 0xFF,
                    0x54, 0x53, 0x6F, 0x75, 0x72, 0x63, 0x65, 0x20,
                    0x45, 0x6E, 0x67, 0x69, 0x6E, 0x65, 0x20,
                    0x51, 0x75, 0x65, 0x72, 0x79, 0x00
                };

                // Comes from the pool when one is available; otherwise a new IPv4 UDP socket is
                // created.
                socket = GetOrCreateSocket();

                ct.ThrowIfCancellationRequested();
                _logger.LogTrace("[Ping #{PingId}] Sending {Size} bytes to {Endpoint}...", pingId, queryPacket.Length, endPoint);

                // Exceptions here fall outside the inner try and reach the outer catches, where
                // the socket is still non-null and goes back to the pool.
                int sent = await socket.SendToAsync(queryPacket, SocketFlags.None, endPoint, ct);
                // Timing runs from send completion to receive completion, so DNS and send time
                // show only in the logged overall total. Example: DNS 30 ms, send 1 ms and a reply
                // 45 ms later return 45, while the log total shows about 76.
                var pingStopwatch = Stopwatch.StartNew();
                _logger.LogTrace("[Ping #{PingId}] Sent {BytesSent} bytes", pingId, sent);

                ct.ThrowIfCancellationRequested();
                // Rent may hand back an array longer than 4096 bytes, and the receive can use its
                // full length.
                buffer = _bufferPool.Rent(4096);

                _logger.LogTrace("[Ping #{PingId}] Waiting for response (timeout: {Timeout}ms)...", pingId, _receiveTimeoutMs);
                // Set only once a datagram arrives; the inner finally uses it to decide between
                // pooling the socket and disposing it.
                bool replied = false;

                try
                {
                    // Linked to ct, so either the caller or the 2000 ms timer can cancel the
                    // receive; the when filter on the catch below tells the two apart.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeoutCts.CancelAfter(_receiveTimeoutMs);

                    int received;
                    try
                    {
                        var receiveResult = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endPoint, timeoutCts.Token);
                        received = receiveResult.ReceivedBytes;
                        replied = true;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Reached only when the timer fired while ct was still live. A caller
                        // cancellation fails the filter and falls through to the outer catch,
                        // which returns 0.
                        pingStopwatch.Stop();
                        overallStopwatch.Stop();
                        _logger.LogWarning("[Ping #{PingId}] Timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}",
                            pingId, pingStopwatch.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);
                        Interlocked.Increment(ref _timeoutPings);
                        LogStatsIfNeeded();
                        return 999;
                    }

                    pingStopwatch.Stop();
                    overallStopwatch.Stop();

                    // The cast truncates to whole milliseconds, so a reply in under 1 ms gives 0.
                    int ping = (int)pingStopwatch.ElapsedMilliseconds;
                    _logger.LogTrace("[Ping #{PingId}] ✓ Response received: {Size} bytes, ping={Ping}ms (total: {Total}ms) - {Host}:{Port}",
                        pingId, received, ping, overallStopwatch.ElapsedMilliseconds, host, port);
                    Interlocked.Increment(ref _successfulPings);
                    LogStatsIfNeeded();
                    return ping;
                }
                catch (SocketException timeoutEx) when (timeoutEx.SocketErrorCode == SocketError.TimedOut)
                {
                    // A TimedOut socket error is handled like the timer path and also returns 999.
                    pingStopwatch.Stop();
                    overallStopwatch.Stop();
                    _logger.LogWarning("[Ping #{PingId}] Socket timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}",
                        pingId, pingStopwatch.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);
                    Interlocked.Increment(ref _timeoutPings);
                    LogStatsIfNeeded();
                    return 999;
                }
                catch (SocketException socketEx) when (socketEx.ErrorCode == 995 || socketEx.SocketErrorCode == SocketError.OperationAborted)
                {
                    // Aborted operations are split on ct. If the caller cancelled, a new
                    // OperationCanceledException goes to the outer catch, which returns 0;
                    // otherwise the abort counts as a failure and returns -1.
                    overallStopwatch.Stop();
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogDebug("[Ping #{PingId}] Socket operation cancelled after {Total}ms - {Host}:{Port}",
                            pingId, overallStopwatch.ElapsedMilliseconds, host, port);
                        throw new OperationCanceledException(ct);
                    }
                    else
                    {
                        _logger.LogWarning("[Ping #{PingId}] Socket interrupted ({Code}) after {Elapsed}ms - {Host}:{Port}",
                            pingId, socketEx.ErrorCode, overallStopwatch.ElapsedMilliseconds, host, port);
                        Interlocked.Increment(ref _failedPings);
                        LogStatsIfNeeded();
                        return -1;
                    }
                }
                catch (SocketException socketEx)
                {
                    // Any other socket error during the receive counts as a failure and returns
                    // -1.
                    overallStopwatch.Stop();
                    _logger.LogWarning("[Ping #{PingId}] Socket error ({Code}/{SocketError}) after {Elapsed}ms: {Error} - {Host}:{Port}",
                        pingId, socketEx.ErrorCode, socketEx.SocketErrorCode, overallStopwatch.ElapsedMilliseconds, socketEx.Message, host, port);
                    Interlocked.Increment(ref _failedPings);
                    LogStatsIfNeeded();
                    return -1;
                }
                finally
                {
                    // Nulling after the return stops the outer catch blocks from handing the same
                    // buffer or socket back to its pool a second time. A socket that got no reply is
                    // disposed so a late datagram cannot be read by a later ping.
                    if (buffer != null) { _bufferPool.Return(buffer, clearArray: false); buffer = null; }
                    if (socket != null) { if (replied) ReturnSocket(socket); else socket.Dispose(); socket = null; }
                }
            }
            catch (OperationCanceledException)
            {
                // Buffer and socket are non-null here only when cancellation struck before the
                // inner try took ownership, for example during SendToAsync; such a socket goes
                // back to the pool. No outcome counter is incremented.
                overallStopwatch.Stop();
                _logger.LogDebug("[Ping #{PingId}] Operation cancelled after {Total}ms - {Host}:{Port}",
                    pingId, overallStopwatch.ElapsedMilliseconds, host, port);

                if (buffer != null) _bufferPool.Return(buffer, clearArray: false);
                if (socket != null) ReturnSocket(socket);
                return 0;
            }
            catch (Exception ex)
            {
                // Catches whatever the inner blocks did not, including failures while sending,
                // counts it as failed and returns -1.
                overallStopwatch.Stop();
                _logger.LogError(ex, "[Ping #{PingId}] Unexpected error ({Type}) after {Total}ms - {Host}:{Port}",
                    pingId, ex.GetType().Name, overallStopwatch.ElapsedMilliseconds, host, port);
                Interlocked.Increment(ref _failedPings);
                LogStatsIfNeeded();
                if (buffer != null) _bufferPool.Return(buffer, clearArray: false);
                if (socket != null) ReturnSocket(socket);
                return -1;
            }
        }

        /// <summary>
        /// Reuses a pooled socket when one exists; new sockets get 64 KB buffers and the service's
        /// send and receive timeouts.
        /// </summary>
        private Socket GetOrCreateSocket()
        {
            if (_socketPool.TryTake(out var cachedSocket))
            {
                try { return cachedSocket; }
                catch { cachedSocket.Dispose(); }
            }
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                ReceiveBufferSize = 65536,
                SendBufferSize = 65536,
                ReceiveTimeout = _receiveTimeoutMs,
                SendTimeout = _sendTimeoutMs
            };
            return socket;
        }

        /// <summary>
        /// Adds the socket back while the pool holds fewer than _maxPoolSize sockets and disposes
        /// it otherwise; an exception there also leads to a disposal attempt.
        /// </summary>
        private void ReturnSocket(Socket socket)
        {
            try
            {
                if (_socketPool.Count < _maxPoolSize)
                    _socketPool.Add(socket);
                else
                    socket.Dispose();
            }
            catch
            {
                try { socket.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Reads the live _totalPings, not the finishing ping's id, so with overlapping pings one
        /// multiple of 100 can be logged several times or skipped. Example: two pings finishing
        /// while the counter reads 100 both log.
        /// </summary>
        private void LogStatsIfNeeded()
        {
            if (_totalPings % 100 == 0)
                LogStats();
        }

        /// <summary>
        /// Takes a snapshot of the four counters first and returns on zero to avoid dividing by
        /// zero. Example: Total=200, Success=150, Failed=10, Timeout=20 gives 75.0%, 5.0% and
        /// 10.0%; the other 10% were cancelled or are still running.
        /// </summary>
        private void LogStats()
        {
            int total = _totalPings, success = _successfulPings, failed = _failedPings, timeout = _timeoutPings;
            if (total == 0) return;
            double successRate = (success * 100.0) / total;
            double failRate = (failed * 100.0) / total;
            double timeoutRate = (timeout * 100.0) / total;
            _logger.LogInformation("[PingService] Stats: Total={Total}, Success={Success} ({SuccessRate:F1}%), Failed={Failed} ({FailRate:F1}%), Timeout={Timeout} ({TimeoutRate:F1}%), PoolSize={PoolSize}",
                total, success, successRate, failed, failRate, timeout, timeoutRate, _socketPool.Count);
        }

        /// <summary>
        /// Pings already in flight finish after the reset and increment the fresh counters.
        /// </summary>
        public void ResetStats()
        {
            _totalPings = 0;
            _successfulPings = 0;
            _failedPings = 0;
            _timeoutPings = 0;
            _logger.LogInformation("[PingService] Statistics reset");
        }

        /// <summary>
        /// Sockets held by pings that are still running are not in the bag, so this loop leaves
        /// them alone.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("[PingService] Disposing, cleaning up {Count} pooled sockets", _socketPool.Count);
            _semaphore?.Dispose();
            while (_socketPool.TryTake(out var socket))
            {
                try { socket.Dispose(); } catch { }
            }
        }
    }
}
