/*
 * Measures a server's response time by sending one fixed UDP query datagram and timing how long
 * the first reply takes to arrive. GetPingAsync resolves the host, prefers an IPv4 address,
 * connects a UDP socket, sends the packet and waits up to the receive timeout. It maps every
 * outcome to an integer: elapsed milliseconds on a reply, 999 on timeout, -1 on failure and 0 on
 * cancellation. Shared counters are bumped with Interlocked as pings start and finish, and
 * LogStats reports their ratios when the started-ping total reaches a multiple of 100.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services
{
    public class PingService
    {
        private readonly ILogger<PingService> _logger;
        /// <summary>
        /// Counts pings that returned -1: DNS failures, socket errors, aborted receives and
        /// unexpected exceptions.
        /// </summary>
        private int _failedPings;
        /// <summary>
        /// Wait limit for the reply in milliseconds, applied both to the socket option and to the
        /// linked token that bounds the async receive.
        /// </summary>
        private readonly int _receiveTimeoutMs = 2000;

        // Statistics
        private int _successfulPings;
        /// <summary>
        /// Counts pings that returned 999, whether the linked token expired or the socket reported
        /// TimedOut.
        /// </summary>
        private int _timeoutPings;
        /// <summary>
        /// Incremented at the start of every call, before any outcome is known, so cancelled calls
        /// count here but in no other counter; the three outcome counters can sum to less than
        /// this.
        /// </summary>
        private int _totalPings;

        public PingService(ILogger<PingService> logger)
        {
            _logger = logger;
            _logger.LogInformation("[PingService] Initialized with timeout={Timeout}ms", _receiveTimeoutMs);
        }

        /// <summary>
        /// The returned time runs from just before the send to the arrival of the reply, so DNS
        /// lookup and socket setup are excluded. For example, a reply arriving 43 ms after
        /// SendAsync began gives 43. Callers must treat 999, -1 and 0 as outcome codes rather than
        /// times.
        /// </summary>
        public async Task<int> GetPingAsync(string host, int port, CancellationToken ct = default)
        {
            // The incremented value doubles as the ID that tags every log line of this call.
            var pingId = Interlocked.Increment(ref _totalPings);
            _logger.LogTrace("[Ping #{PingId}] Starting ping to {Host}:{Port}", pingId, host, port);

            var overallStopwatch = Stopwatch.StartNew();

            try
            {
                // A token that is already cancelled goes straight to the outer
                // OperationCanceledException handler and yields 0 without touching the network.
                ct.ThrowIfCancellationRequested();

                _logger.LogTrace("[Ping #{PingId}] Resolving DNS for {Host}...", pingId, host);
                var dnsStopwatch = Stopwatch.StartNew();
                IPAddress ip;
                try
                {
                    // Cancellation during the lookup surfaces as OperationCanceledException and
                    // also returns 0; a SocketException is handled just below.
                    var dnsResults = await Dns.GetHostAddressesAsync(host, ct);
                    if (dnsResults == null || dnsResults.Length == 0)
                    {
                        _logger.LogWarning("[Ping #{PingId}] No IP addresses found for {Host}", pingId, host);
                        Interlocked.Increment(ref _failedPings);
                        return -1;
                    }

                    // The first IPv4 result is taken because the socket below is created for IPv4;
                    // if there is none, the first address of any family is used. For example, an
                    // IPv6 entry followed by an IPv4 entry picks the IPv4 one.
                    ip = dnsResults.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? dnsResults[0];
                    dnsStopwatch.Stop();
                    _logger.LogTrace("[Ping #{PingId}] DNS resolved: {Host} -> {IP} (took {Elapsed}ms)",
                        pingId, host, ip, dnsStopwatch.ElapsedMilliseconds);
                }
                catch (SocketException sdnsEx)
                {
                    dnsStopwatch.Stop();
                    _logger.LogWarning("[Ping #{PingId}] DNS resolution failed for {Host}: {Error} (took {Elapsed}ms)",
                        pingId, host, sdnsEx.Message, dnsStopwatch.ElapsedMilliseconds);
                    Interlocked.Increment(ref _failedPings);
                    // Both DNS failure returns skip the LogStats check, so they never trigger the
                    // periodic report.
                    return -1;
                }

                var endpoint = new IPEndPoint(ip, port);
                _logger.LogTrace("[Ping #{PingId}] Endpoint created: {Endpoint}", pingId, endpoint);

                // A2S_INFO packet
                var a2sInfoPacket = new byte[]
                {
                    0xFF, 0xFF, 0xFF, 0xFF, 0x54, 0x53, 0x6F, 0x75, 0x72, 0x63, 0x65,
                    0x20, 0x45, 0x6E, 0x67, 0x69, 0x6E, 0x65, 0x20, 0x51, 0x75, 0x65,
                    0x72, 0x79, 0x00
                };

                // `using var` disposes the socket on every return path, including the timeout and
                // error returns inside the nested try.
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // These options govern synchronous socket calls; the awaited receive below is
                // bounded by the linked token instead.
                socket.ReceiveTimeout = _receiveTimeoutMs;
                socket.SendTimeout = 1000; // 1 second for send operation

                _logger.LogTrace("[Ping #{PingId}] Connecting to {Endpoint}...", pingId, endpoint);
                var connectStopwatch = Stopwatch.StartNew();

                // For UDP, Connect sends nothing; it fixes the default remote endpoint so
                // SendAsync and ReceiveAsync need no address. A failure here or in SendAsync lies
                // outside the receive try block and ends in the general catch, which returns -1.
                socket.Connect(endpoint);
                connectStopwatch.Stop();

                _logger.LogTrace("[Ping #{PingId}] Connected (took {Elapsed}ms)", pingId, connectStopwatch.ElapsedMilliseconds);

                ct.ThrowIfCancellationRequested();

                _logger.LogTrace("[Ping #{PingId}] Sending {Size} bytes...", pingId, a2sInfoPacket.Length);
                var sendStopwatch = Stopwatch.StartNew();

                // sw starts together with sendStopwatch and keeps running through the receive, so
                // the returned ping covers both the send and the wait.
                var sw = Stopwatch.StartNew();
                var bytesSent = await socket.SendAsync(a2sInfoPacket, SocketFlags.None, ct);
                sendStopwatch.Stop();

                _logger.LogTrace("[Ping #{PingId}] Sent {BytesSent} bytes (took {Elapsed}ms)",
                    pingId, bytesSent, sendStopwatch.ElapsedMilliseconds);

                ct.ThrowIfCancellationRequested();

                _logger.LogTrace("[Ping #{PingId}] Waiting for response (timeout: {Timeout}ms)...",
                    pingId, _receiveTimeoutMs);
                var receiveStopwatch = Stopwatch.StartNew();

                // Only the arrival of a reply matters; the bytes received are never inspected.
                var buffer = new byte[4096];

                try
                {
                    // Create a linked cancellation token with custom timeout
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The linked token trips when the caller cancels or when 2000 ms pass. The
                    // filter below tells the two apart by checking the caller's own token.
                    timeoutCts.CancelAfter(_receiveTimeoutMs);

                    int bytesReceived;
                    try
                    {
                        // If ct itself was cancelled, the filter fails and the exception escapes
                        // to the outer handler, which returns 0.
                        bytesReceived = await socket.ReceiveAsync(buffer, SocketFlags.None, timeoutCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Timeout occurred (not user cancellation)
                        sw.Stop();
                        receiveStopwatch.Stop();
                        overallStopwatch.Stop();

                        _logger.LogWarning("[Ping #{PingId}] Timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}",
                            pingId, sw.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);

                        Interlocked.Increment(ref _timeoutPings);

                        // The check uses the shared total, not pingId, so the report fires when
                        // the number of started pings is a multiple of 100 at the moment this call
                        // finishes.
                        if (_totalPings % 100 == 0)
                            LogStats();

                        // 999 marks a timeout, distinct from -1 for errors.
                        return 999;
                    }

                    sw.Stop();
                    receiveStopwatch.Stop();
                    overallStopwatch.Stop();

                    // This truncates to whole milliseconds, so a reply under 1 ms returns 0, the
                    // same value used for cancellation.
                    var pingMs = (int)sw.ElapsedMilliseconds;

                    _logger.LogTrace("[Ping #{PingId}] ✓ Response received: {Size} bytes, ping={Ping}ms (receive: {ReceiveTime}ms, total: {Total}ms) - {Host}:{Port}",
                        pingId, bytesReceived, pingMs, receiveStopwatch.ElapsedMilliseconds,
                        overallStopwatch.ElapsedMilliseconds, host, port);

                    Interlocked.Increment(ref _successfulPings);

                    if (_totalPings % 100 == 0)
                        LogStats();

                    return pingMs;
                }
                catch (SocketException sockEx) when (sockEx.SocketErrorCode == SocketError.TimedOut)
                {
                    // Explicit socket timeout
                    sw.Stop();
                    receiveStopwatch.Stop();
                    overallStopwatch.Stop();

                    _logger.LogWarning("[Ping #{PingId}] Socket timeout after {Elapsed}ms (total: {Total}ms) - {Host}:{Port}",
                        pingId, sw.ElapsedMilliseconds, overallStopwatch.ElapsedMilliseconds, host, port);

                    Interlocked.Increment(ref _timeoutPings);

                    if (_totalPings % 100 == 0)
                        LogStats();

                    return 999;
                }
                catch (SocketException sockEx) when (sockEx.ErrorCode == 995 || sockEx.SocketErrorCode == SocketError.OperationAborted)
                {
                    // Operation was aborted - this is typically due to timeout or cancellation
                    sw.Stop();
                    receiveStopwatch.Stop();
                    overallStopwatch.Stop();

                    // Check if it was user cancellation
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogDebug("[Ping #{PingId}] Socket operation cancelled after {Total}ms - {Host}:{Port}",
                            pingId, overallStopwatch.ElapsedMilliseconds, host, port);
                        // This throw is caught by the outer OperationCanceledException handler, so
                        // the caller still receives 0 rather than an exception.
                        throw new OperationCanceledException(ct);
                    }

                    _logger.LogWarning("[Ping #{PingId}] Socket interrupted ({Code}) after {Elapsed}ms - {Host}:{Port}",
                        pingId, sockEx.ErrorCode, overallStopwatch.ElapsedMilliseconds, host, port);

                    Interlocked.Increment(ref _failedPings);

                    if (_totalPings % 100 == 0)
                        LogStats();

                    return -1;
                }
                catch (SocketException sockEx)
                {
                    // Any remaining socket error from the receive counts as a failure and returns
                    // -1.
                    sw.Stop();
                    receiveStopwatch.Stop();
                    overallStopwatch.Stop();

                    _logger.LogWarning("[Ping #{PingId}] Socket error ({Code}/{SocketError}) after {Elapsed}ms: {Error} - {Host}:{Port}",
                        pingId, sockEx.ErrorCode, sockEx.SocketErrorCode, overallStopwatch.ElapsedMilliseconds, sockEx.Message, host, port);

                    Interlocked.Increment(ref _failedPings);

                    if (_totalPings % 100 == 0)
                        LogStats();

                    return -1;
                }
            }
            catch (OperationCanceledException)
            {
                overallStopwatch.Stop();
                _logger.LogDebug("[Ping #{PingId}] Operation cancelled after {Total}ms - {Host}:{Port}",
                    pingId, overallStopwatch.ElapsedMilliseconds, host, port);
                // Cancellation updates no outcome counter and skips LogStats, even though
                // _totalPings already counted this call.
                return 0;
            }
            catch (Exception ex)
            {
                overallStopwatch.Stop();
                // Reached by errors outside the receive block, such as Connect or SendAsync
                // throwing, or IPEndPoint rejecting an out-of-range port.
                _logger.LogError(ex, "[Ping #{PingId}] Unexpected error ({Type}) after {Total}ms - {Host}:{Port}",
                    pingId, ex.GetType().Name, overallStopwatch.ElapsedMilliseconds, host, port);

                Interlocked.Increment(ref _failedPings);

                if (_totalPings % 100 == 0)
                    LogStats();

                return -1;
            }
        }

        private void LogStats()
        {
            // The fields are copied once so that all rates in one line come from the same
            // readings, although other threads may still change them between these reads.
            var total = _totalPings;
            var successful = _successfulPings;
            var failed = _failedPings;
            var timeout = _timeoutPings;

            // Guards the divisions below against a zero total.
            if (total == 0) return;

            // For example, total=200 and successful=180 give 90.0, which the F1 format prints as
            // 90.0%.
            var successRate = successful * 100.0 / total;
            var failRate = failed * 100.0 / total;
            var timeoutRate = timeout * 100.0 / total;

            _logger.LogInformation("[PingService] Stats: Total={Total}, Success={Success} ({SuccessRate:F1}%), Failed={Failed} ({FailRate:F1}%), Timeout={Timeout} ({TimeoutRate:F1}%)",
                total, successful, successRate, failed, failRate, timeout, timeoutRate);
        }

        // Reset statistics if needed
        public void ResetStats()
        {
            // These are plain writes, not Interlocked, so calls still in flight can increment a
            // counter in between and leave the totals momentarily inconsistent.
            _totalPings = 0;
            _successfulPings = 0;
            _failedPings = 0;
            _timeoutPings = 0;
            _logger.LogInformation("[PingService] Statistics reset");
        }
    }
}
