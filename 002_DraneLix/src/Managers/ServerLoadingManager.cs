/*
 * Runs server loads on behalf of view models. It refuses to start a load while another load or
 * polling is active. For a refresh it clears the list first, then asks IServersLoaderService to
 * load and waits until the loader stops polling. State, progress, errors and status go out as
 * messenger messages, mostly posted through the UI dispatcher. Loader events reach handlers
 * subscribed in the constructor, where each batch is deduplicated, published as Reset or Add, and
 * queued for ping. Each load gets a linked cancellation source, so CancelLoad or the caller's
 * token can stop it. Dispose unsubscribes the handlers and releases the source and the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.DTO;
using DraneLix.Messages;
using DraneLix.Services;
using DraneLix.Services.Server;
using DraneLix.utils.UI;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers
{
    /// <summary>
    /// Manager responsible for orchestrating server loading operations.
    /// Acts as a bridge between ViewModels and service layer.
    /// </summary>
    public class ServerLoadingManager : IServerLoadingManager, IDisposable
    {
        /// <summary>
        /// Polling is checked every 500 ms for up to 30 minutes, which is about 3600 checks before
        /// a TimeoutException.
        /// </summary>
        private const int MaxPollingWaitMinutes = 30;
        private const int PollingCheckIntervalMs = 500;

        private readonly IUiDispatcher _dispatcher;
        private readonly IServersLoaderService _loader;
        private readonly ServerPingRefresher _pingRefresher;
        private readonly ILogger<ServerLoadingManager> _logger;
        private readonly IMessenger _messenger;
        private readonly IUpdateServersContentService _updateServersContentService;
        /// <summary>
        /// With a capacity of one, only one LoadServers body runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _loadSemaphore = new(1, 1);

        /// <summary>
        /// Replaced at the start of each load; CancelLoad and Dispose cancel whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        public bool IsLoading { get; private set; }
        public bool IsRefreshing => _loader.IsRefreshing;
        public bool IsPolling => _loader.IsPolling;

        public bool CanLoad => !IsLoading && !_loader.IsPolling;

        public ServerLoadingManager(
            ILogger<ServerLoadingManager> logger,
            IServersLoaderService loader,
            IUiDispatcher dispatcher,
            IUpdateServersContentService updateServersContentService,
            IMessenger messenger,
            ServerPingRefresher pingRefresher)
        {
            _logger = logger;
            _loader = loader;
            _dispatcher = dispatcher;
            _updateServersContentService = updateServersContentService;
            _messenger = messenger;
            _pingRefresher = pingRefresher;

            _loader.ServersUpdated += OnServersUpdated;
            _loader.LoadingStateChanged += OnLoadingStateChanged;
            _loader.ServerProgressChanged += OnServerProgressChanged;
            _loader.ServerFetchingError += OnServerFetchingError;

            _logger.LogInformation("ServerLoadingManager initialized");
        }

        public async Task LoadServers(bool isRefresh, CancellationToken externalCancellationToken = default)
        {
            // This check comes before the semaphore, so a call made while a load is visibly
            // running returns at once instead of queueing. A call that gets past it while another
            // holds the semaphore waits on it.
            if (!CanLoad)
            {
                _logger.LogWarning("Cannot start loading - another operation is in progress (IsLoading={IsLoading}, IsPolling={IsPolling})", IsLoading, _loader.IsPolling);
                return;
            }

            // If the caller's token cancels during this wait, the exception reaches the caller
            // before the try, so the semaphore, which was never acquired, is not released in
            // finally.
            await _loadSemaphore.WaitAsync(externalCancellationToken);

            // Cancel any previous operation
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            // Linked to the caller's token, so either the caller or CancelLoad can cancel the
            // loader and the polling wait.
            _loadCts = CancellationTokenSource.CreateLinkedTokenSource(externalCancellationToken);

            try
            {
                // Raised before the refresh clear, so CanLoad is false for the whole operation.
                SetLoadingState(true);

                if (isRefresh)
                {
                    await PrepareForRefresh();
                }

                _logger.LogInformation("Starting server load (isRefresh={IsRefresh})", isRefresh);

                // Start the actual loading operation
                await _loader.LoadServers(isRefresh, _loadCts.Token);

                // Wait for polling to complete with timeout
                await WaitForPollingCompletion(_loadCts.Token);

                _logger.LogInformation("Server load completed successfully");
                await UpdateStatus("Ready");
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Server load cancelled");
                await HandleLoadCancellation();
            }
            catch (TimeoutException ex)
            {
                _logger.LogError(ex, "Server load timed out");
                await HandleLoadTimeout();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading servers");
                await HandleLoadError(ex);
            }
            finally
            {
                // This runs after every outcome in the try, so IsLoading returns to false and the
                // next load can take the semaphore.
                SetLoadingState(false);
                _loadSemaphore.Release();
            }
        }

        public async Task CancelLoad()
        {
            // Returns without work when no load has started or when cancellation was already
            // requested.
            if (_loadCts == null || _loadCts.IsCancellationRequested)
            {
                _logger.LogDebug("No active load to cancel");
                return;
            }

            _logger.LogInformation("Cancelling server load");

            _loadCts.Cancel();

            // Stop the loader immediately to ensure proper cleanup
            try
            {
                await _loader.StopLoading();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping loader during cancellation");
            }
        }

        /// <summary>
        /// Clear ping buffer for ping refresher.
        /// </summary>
        public void Clear()
        {
            _pingRefresher.ClearBuffer();
        }

        /// <summary>
        /// Returns at once if the loader is not polling. Otherwise it loops until IsPolling turns
        /// false. When the token is cancelled or 30 minutes pass, it stops the loader and throws,
        /// and the LoadServers catch blocks turn that into the matching messages.
        /// </summary>
        private async Task WaitForPollingCompletion(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Waiting for polling to complete...");

            var pollStartTime = DateTime.UtcNow;
            var maxWaitTime = TimeSpan.FromMinutes(MaxPollingWaitMinutes);

            while (_loader.IsPolling)
            {
                // Check for cancellation
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Polling wait cancelled");
                    await _loader.StopLoading();
                    throw new OperationCanceledException();
                }

                // Check for timeout
                if (DateTime.UtcNow - pollStartTime > maxWaitTime)
                {
                    _logger.LogError("Polling timeout - forcing stop after {Minutes} minutes", maxWaitTime.TotalMinutes);
                    await _loader.StopLoading();
                    throw new TimeoutException($"Server polling exceeded maximum wait time of {maxWaitTime.TotalMinutes} minutes");
                }

                await Task.Delay(PollingCheckIntervalMs, cancellationToken);
            }

            var elapsed = DateTime.UtcNow - pollStartTime;
            _logger.LogInformation("Polling completed successfully in {Elapsed}", elapsed);
        }

        private async Task PrepareForRefresh()
        {
            _logger.LogInformation("Preparing for refresh - clearing old servers");

            // The content service is emptied before the Reset is sent, so the first batch of the
            // refresh is seen as first and is also sent as a Reset.
            _updateServersContentService.ClearServers();

            _messenger.Send(new ServersUpdatedMessage(ServerUpdateType.Reset, Enumerable.Empty<DayZServer>().ToList()));
        }

        private void OnServerFetchingError(string message)
        {
            _messenger.Send(new ServerFetchingErrorMessage(message));
        }

        private void OnServerProgressChanged(int percent, int processedPages, int totalPages)
        {
            // Reads the running count at the time of the event and adds it to the loader's page
            // progress.
            int loadedServersCount = _updateServersContentService.GetTotalServersCount();
            var message = new ServerLoadingProgressMessage(IsPolling, IsRefreshing, percent, processedPages, totalPages, loadedServersCount);
            _dispatcher.RunAsync(() => _messenger.Send(message));
        }

        private void OnLoadingStateChanged(bool isPolling, bool isRefreshing)
        {
            // Sends the isPolling argument together with the manager's IsRefreshing, which is read
            // from the loader when the dispatched action runs.
            _dispatcher.RunAsync(() => _messenger.Send(new ServerLoadingStateMessage(isPolling, IsRefreshing)));
        }

        private void OnServersUpdated(List<DayZServer> batch)
        {
            // Read before adding, so the batch that starts an empty list is sent as Reset and
            // later batches are sent as Add. For example, an empty list plus a batch of 50 new
            // servers gives a Reset with 50.
            bool isFirst = _updateServersContentService.GetTotalServersCount() == 0;
            var appended = _updateServersContentService.AddUniqueServers(batch);

            // A batch made only of duplicates sends no message and queues no pings.
            if (appended.Count == 0)
            {
                return;
            }

            var updateType = isFirst ? ServerUpdateType.Reset : ServerUpdateType.Add;

            // Only the servers added now: one already held (a promoted one) has its row.
            _messenger.Send(new ServersUpdatedMessage(updateType, appended));

            // Queue servers for ping refresh
            EnqueueServersForPing(batch).ConfigureAwait(false);
        }

        private async Task HandleLoadCancellation()
        {
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ServerLoadingStateMessage(false, false));
                _messenger.Send(new StatusUpdatedMessage("Cancelled"));
            });
        }

        private async Task HandleLoadTimeout()
        {
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ServerLoadingStateMessage(false, false));
            });
        }

        /// <summary>
        /// Like a timeout, an error only signals the idle state; no status text is sent.
        /// </summary>
        private async Task HandleLoadError(Exception ex)
        {
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ServerLoadingStateMessage(false, false));
            });
        }

        private void SetLoadingState(bool isLoading)
        {
            // Skipping an unchanged value avoids duplicate state messages. The message is posted
            // to the dispatcher without waiting for it to run.
            if (IsLoading == isLoading)
            {
                return;
            }

            IsLoading = isLoading;

            _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new ServerLoadingStateMessage(isLoading, IsRefreshing));
            });

            _logger.LogDebug("Loading state changed to: {IsLoading}", isLoading);
        }

        private async Task UpdateStatus(string message)
        {
            await _dispatcher.RunAsync(() =>
            {
                _messenger.Send(new StatusUpdatedMessage(message));
            });
        }

        private async Task EnqueueServersForPing(List<DayZServer> servers)
        {
            foreach (var server in servers)
            {
                await _pingRefresher.QueueRefresh(server).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _logger.LogInformation("Disposing ServerLoadingManager");

            // Unsubscribing stops the loader from calling the handlers after disposal.
            _loader.ServersUpdated -= OnServersUpdated;
            _loader.LoadingStateChanged -= OnLoadingStateChanged;
            _loader.ServerProgressChanged -= OnServerProgressChanged;
            _loader.ServerFetchingError -= OnServerFetchingError;

            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadSemaphore?.Dispose();

            _logger.LogDebug("ServerLoadingManager disposed");
        }
    }
}
