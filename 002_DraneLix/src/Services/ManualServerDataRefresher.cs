/*
 * Runs user-requested refreshes of single servers as a hosted service. Callers push servers into
 * an unbounded channel; a single reader loop takes them in order and runs up to five refreshes at
 * once. Each refresh pings the query port and then fetches fresh data from the API within one
 * five-second budget. The stored entry is first given ping -2, then either the new data or ping
 * -1, and each stored result is sent to the UI as ServersDataUpdatedMessage through the
 * dispatcher. Queued servers are processed only after StartAsync has run.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Servers;
using DraneLix.Services.UI;
using DraneLix.Steam;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DraneLix.Services
{
    public class ManualServerDataRefresher : IManualServerDataRefresher, IHostedService
    {
        /// <summary>
        /// Linked to the host's start token so that StopAsync can cancel the semaphore waits and
        /// the per-item tasks.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _backgroundTask;

        private readonly ILogger<IManualServerDataRefresher> _logger;
        private readonly IUiDispatcher _dispatcher;
        private readonly IUpdateServersContentService _updateServersContentService;
        private readonly PingService _pingService;
        private readonly ApiServersService _apiServersService;
        private readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;
        /// <summary>
        /// SingleReader matches the one processing loop, and SingleWriter false allows enqueuing
        /// from any thread. Because the channel is unbounded, TryWrite fails only once the writer
        /// is completed.
        /// </summary>
        private readonly Channel<DayZServer> _manualPingRequestChannel =
            Channel.CreateUnbounded<DayZServer>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

        public ManualServerDataRefresher(
            ILogger<IManualServerDataRefresher> logger,
            IUiDispatcher dispatcher,
            IUpdateServersContentService updateServersContentService,
            PingService pingService,
            ApiServersService apiServersService)
        {
            _logger = logger;
            _dispatcher = dispatcher;
            _updateServersContentService = updateServersContentService;
            _pingService = pingService;
            _apiServersService = apiServersService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("[ManualPingProcessor] HostedService starting...");
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // StartAsync returns at once; processing continues on a thread-pool task.
            _backgroundTask = StartManualDataRefreshProcessor(_cts.Token);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("[ManualPingProcessor] HostedService stopping...");
            _cts?.Cancel();
            if (_backgroundTask != null)
            {
                // Waits at most five seconds, or until the host's stop token fires, and then
                // returns even if refreshes are still running.
                await Task.WhenAny(_backgroundTask, Task.Delay(TimeSpan.FromSeconds(5), cancellationToken));
            }
        }

        private async Task StartManualDataRefreshProcessor(CancellationToken ct)
        {
            // The loop is started as a discarded Task.Run, so its errors are caught and logged by
            // its own handlers and never reach the caller.
            _ = Task.Run(async () =>
                {
                    _logger.LogInformation("[ManualPingProcessor] Started");

                    // Five permits cap the number of concurrent refreshes. A sixth queued server
                    // waits at WaitAsync until a running refresh releases its permit in its
                    // finally block.
                    var semaphore = new SemaphoreSlim(5, 5);
                    var activeTasks = new List<Task>();

                    try
                    {
                        // The channel read takes no token, so cancellation takes effect at the
                        // semaphore wait as an OperationCanceledException.
                        await foreach (var server in _manualPingRequestChannel.Reader.ReadAllAsync())
                        {
                            await semaphore.WaitAsync(ct);

                            var task = Task.Run(async () =>
                            {
                                try
                                {
                                    var updatedServer = await ProcessManualDataRefresh(server);

                                    if (updatedServer != null)
                                    {
                                        await _dispatcher.RunAsync(() =>
                                        {
                                            _messenger.Send(new ServersDataUpdatedMessage(
                                                new[] { updatedServer }));
                                        });
                                    }
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            }, ct);

                            // The list is pruned only after it grows past 20 entries, and only
                            // finished tasks are removed, so it stays bounded without a scan on
                            // every item.
                            activeTasks.Add(task);

                            if (activeTasks.Count > 20)
                                activeTasks.RemoveAll(t => t.IsCompleted);
                        }

                        // Reached only when the channel completes; the loop waits for any
                        // refreshes still in flight before stopping.
                        if (activeTasks.Count > 0)
                        {
                            _logger.LogInformation("[ManualPingProcessor] Waiting for {Count} remaining tasks",
                                activeTasks.Count);
                            await Task.WhenAll(activeTasks);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("[ManualPingProcessor] HostedService cancelled");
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

                    _logger.LogInformation("[ManualPingProcessor] Stopped");
                });
        }

        private async Task<DayZServer?> ProcessManualDataRefresh(DayZServer server)
        {
            string serverKey = $"{server.Ip}:{server.QueryPort}";

            try
            {
                _logger.LogDebug("[ManualPing] Starting manual ping for {ServerKey}", serverKey);

                // Ping -2 is stored before any network work, and the returned entry is broadcast
                // at once so the UI reflects it while the refresh runs.
                var tempServer = _updateServersContentService.UpdateServerPing(serverKey, -2);
                if(tempServer != null)
                {
                    await _dispatcher.RunAsync(() =>
                    {
                        _messenger.Send(new ServersDataUpdatedMessage(
                            new[] { tempServer }));
                    });
                }

                // One five-second token covers both the ping and the API call, so time spent
                // pinging shortens what is left for the API.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                var sw = Stopwatch.StartNew();

                int ping = await _pingService.GetPingAsync(server.Ip, server.QueryPort, cts.Token);
                var resp = await _apiServersService.GetServerAsync(server.Address, cts.Token);

                sw.Stop();

                // A null API response returns null without broadcasting again, so the stored entry
                // keeps the -2 written at the start.
                if (resp is null)
                    return null;

                // The measured ping replaces whatever ping the API response carried.
                resp.Ping = ping;

                _logger.LogInformation("[ManualPing] Manual data completed for {ServerKey} (took {Elapsed}ms)",
                    serverKey, sw.ElapsedMilliseconds);

                // UpdateServerData returns null when no entry matches the key; the method then
                // falls through to return null.
                var updatedServer = _updateServersContentService.UpdateServerData(serverKey, resp);

                if (updatedServer != null)
                    return updatedServer;
            }
            catch (OperationCanceledException)
            {
                // Covers the five-second timeout as well as any other cancellation raised by the
                // ping or the API call.
                _logger.LogWarning("[ManualPing] Manual ping timeout for {ServerKey}", serverKey);
                return HandleDataUpdateFailure(serverKey, server.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ManualPing] Failed to ping {ServerKey}", serverKey);
                return HandleDataUpdateFailure(serverKey, server.Name, ex);
            }

            return null;
        }
        /// <summary>
        /// Stores ping -1 for the key and returns the updated entry, which the caller broadcasts;
        /// returns null when the key is unknown.
        /// </summary>
        private DayZServer? HandleDataUpdateFailure(string serverKey, string serverName, Exception? ex = null)
        {
            var updatedServer = _updateServersContentService.UpdateServerPing(serverKey, -1);

            if (updatedServer != null)
            {
                // ex is null on the timeout path.
                _logger.LogError(ex, $"Ping timeout for " + serverName);
                return updatedServer;
            }
            return null;
        }

        public async Task QueueManualRefresh(DayZServer server)
        {

            // On this unbounded channel the write completes without waiting unless the writer has
            // been completed.
            await _manualPingRequestChannel.Writer.WriteAsync(server);
        }

        public bool TryManualRefresh(DayZServer server)
        {
            // Non-async form of QueueManualRefresh; false means the server was not queued.
            return _manualPingRequestChannel.Writer.TryWrite(server);
        }

    }
    public interface IManualServerDataRefresher
    {
        Task QueueManualRefresh(DayZServer server);
        bool TryManualRefresh(DayZServer server);
    }
}
