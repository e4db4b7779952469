/*
 * Runs single-server refreshes asked for through QueueRefresh or TryRefresh, putting the requests
 * into an unbounded channel whose reader goes to a ChannelWorkerPool started in StartAsync. For
 * each server the handler first broadcasts it with Ping -2. It then calls the subclass's
 * ProcessRefresh and, when that returns data, ApplyToStore, and broadcasts the stored result.
 * StopAsync cancels the linked token and waits for the pool's tasks for at most five seconds.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DraneLix.Services.Server
{
    public abstract class ServerRefresherBase : IServerRefresher, IHostedService
    {
        /// <summary>
        /// Unbounded, so writers never wait for space; many callers may write at once.
        /// </summary>
        private readonly Channel<DayZServer> _manualRequestChannel = Channel.CreateUnbounded<DayZServer>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
             
        private CancellationTokenSource? _cts;      
        protected ILogger<IServerRefresher> _logger;
        /// <summary>
        /// Tasks returned by the pool's Start, kept so StopAsync can wait for them.
        /// </summary>
        private Task[]? _poolTasks;
        protected IUpdateServersContentService _updateServersContentService;
        protected readonly WeakReferenceMessenger _messenger = WeakReferenceMessenger.Default;

        public ServerRefresherBase(
   ILogger<IServerRefresher> logger,
   IUpdateServersContentService updateServersContentService)
        {
            _logger = logger;
            _updateServersContentService = updateServersContentService;
        }

        /// <summary>
        /// Returns the refreshed server, or null when there is nothing to publish.
        /// </summary>
        protected abstract Task<DayZServer?> ProcessRefresh(DayZServer server, CancellationToken ct);
        /// <summary>
        /// Writes fresh under key and returns the object to broadcast; a null return makes the
        /// caller broadcast fresh itself.
        /// </summary>
        protected abstract DayZServer? ApplyToStore(string key, DayZServer fresh);

        #region IHostedService

        public virtual Task StartAsync(CancellationToken ct)
        {
            _logger.LogInformation("[ManualDataProcessor] HostedService starting...");
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Запуск пула ручных потоков
            var pool = new ChannelWorkerPool<DayZServer>(_manualRequestChannel.Reader,
    3,
    ProcessServerRefreshAsync, // worker
    null);
            // The linked source lets StopAsync cancel the workers even while the host's token is
            // still live.
            _poolTasks = pool.Start(_cts.Token);

            return Task.CompletedTask;
        }



        public virtual async Task StopAsync(CancellationToken ct)
        {
            _logger.LogInformation("[ManualDataProcessor] HostedService stopping...");

            _cts?.Cancel();

            // Ожидание завершения пула
            if (_poolTasks != null && _poolTasks.Length > 0)
            {
                // Waits at most 5 seconds; WhenAny does not throw if ct cancels the delay, so
                // StopAsync then returns early without waiting for the workers.
                await Task.WhenAny(Task.WhenAll(_poolTasks), Task.Delay(TimeSpan.FromSeconds(5), ct));
            }

            _cts?.Dispose();
            _cts = null;
            _poolTasks = null;
        }

        #endregion

        #region IServerRefresher

        public virtual async Task QueueRefresh(DayZServer server)
        {
            // On an unbounded channel this completes without waiting and throws only once the
            // writer has been completed.
            await _manualRequestChannel.Writer.WriteAsync(server);
        }

        public virtual bool TryRefresh(DayZServer server)
        {
            // Returns false only once the writer is completed, since an unbounded channel always
            // has room.
            return _manualRequestChannel.Writer.TryWrite(server);
        }

        #endregion

        #region Обработка сервера

        private async Task ProcessServerRefreshAsync(DayZServer server, CancellationToken ct)
        {
            try
            {
                var q = server;
                // -2 marks the server as loading in the first broadcast; the second broadcast, if
                // any, carries the measured ping.
                q.Ping = -2; // сигнал “загружается”
                _messenger.Send(new ServersDataUpdatedMessage(new List<DayZServer> { q }));

                var fresh = await ProcessRefresh(server, ct);
                // When ProcessRefresh returns null no second message is sent, so listeners keep
                // the -2 value.
                if (fresh is not null)
                    _messenger.Send(new ServersDataUpdatedMessage(new List<DayZServer> { ApplyToStore(server.Address, fresh) ?? fresh }));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged only at debug level; neither handler rethrows, so no
                // exception leaves this method.
                _logger.LogDebug("[ManualDataProcessor] Server refresh cancelled: {Server}", server.Name ?? server.Address);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ManualDataProcessor] Error refreshing server {Server}", server.Name ?? server.Address);
            }
        }

        #endregion
    }
}
