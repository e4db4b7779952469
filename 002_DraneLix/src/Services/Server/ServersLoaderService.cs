/*
 * Starts a one-shot server list poll through IServersFetcher and turns the fetcher's events into
 * this service's events. Server batches are tagged from their descriptions and re-sent in chunks
 * of ChunkSize. Page progress is converted into percentages, and a change in polling state is
 * reported together with any final error message. LoadServers records the refresh flag and
 * cancellation token, and the event handlers read them during the poll. The fetcher is configured
 * and subscribed once, in the constructor.
 */
using DraneLix.DTO;
using DraneLix.Services.Mods;
using DraneLix.Services.Tags;
using DraneLix.Windows;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.Server;

public class ServersLoaderService : IServersLoaderService
{
    private const int PageSize = 500;
    private const int DelayBetweenPages = 500;

    private readonly ILogger<IServersLoaderService> _logger;
    private readonly IServersFetcher _fetcher;
    private readonly IDescriptionTagService _tagService;

    private int _lastProcessedPages;
    private int _lastProgressPercent = -1;
    private int _lastTotalPages;
    /// <summary>
    /// This holds the token from the most recent LoadServers call. When polling stops, it decides
    /// whether an error message is reported.
    /// </summary>
    private CancellationToken? _loadCt;
    private int _loadingProgress;

    public ServersLoaderService(IServersFetcher fetcher, ILogger<IServersLoaderService> logger, IDescriptionTagService tagService)
    {
        _fetcher = fetcher;
        _logger = logger;
        _tagService = tagService;

        ConfigureFetcher();
        SubscribeToFetcherEvents();
    }

    public bool IsPolling { get; private set; }
    public bool IsRefreshing { get; private set; }

    public int ChunkSize { get; set; } = 200;

    public event Action<bool, bool>? LoadingStateChanged;
    public event Action<List<DayZServer>>? ServersUpdated;
    public event Action<int , int , int>? ServerProgressChanged;
    public event Action<string>? ServerFetchingError;

    public async Task LoadServers(bool isRefresh = false, CancellationToken? cancellationToken = default)
    {
        IsRefreshing = isRefresh;
        _loadCt = cancellationToken;


        // Awaiting this call only starts polling. The loop below is what waits for the poll to
        // end.
        await _fetcher.StartServersPollingAsync(1, default); 

        while (_fetcher.IsPolling)
        {
            // The state is checked every 300 ms. Cancelling the caller's token ends the wait by
            // throwing OperationCanceledException from Task.Delay.
            await Task.Delay(300, cancellationToken ?? CancellationToken.None);
        }
    }


    public async Task StopLoading()
    {
        await _fetcher.StopServersPolling();
    }

    private void ConfigureFetcher()
    {
        _fetcher.pageSize = PageSize;
        _fetcher.delay = DelayBetweenPages;
        _fetcher.numberOfParallel = 3;
        _fetcher.maxConcurrentPings = 25;
        _fetcher.PingDelayMs = 100;
        _fetcher.ContinuousPolling = false;
    }

    private void SubscribeToFetcherEvents()
    {
        _fetcher.OnPollingStateChanged += OnPollingStateChanged;
        _fetcher.OnFetchProgress += OnFetchProgress;
        _fetcher.OnServiceUpdate += FetcherOnServiceUpdate;
        _logger.LogDebug("Subscribed to ServersFetcher events");
    }

    private void UnsubscribeFromFetcherEvents()
    {
        _fetcher.OnPollingStateChanged -= OnPollingStateChanged;
        _fetcher.OnFetchProgress -= OnFetchProgress;
        _fetcher.OnServiceUpdate -= FetcherOnServiceUpdate;
        _logger.LogDebug("Unsubscribed from ServersFetcher events");
    }

    private void FetcherOnServiceUpdate(List<DayZServer> serversBatch)
    {

        if (serversBatch == null || serversBatch.Count == 0) return;

        // Processing runs synchronously inside this call, so the returned task is already complete
        // and is discarded.
        _ = ProcessServerBatchAsync(serversBatch);
    }

    private Task ProcessServerBatchAsync(List<DayZServer> serversBatch)
    {
        try
        {
            // For example, 450 servers with ChunkSize 200 raise ServersUpdated three times, with
            // 200, 200 and 50 servers. An exception is logged and stops the remaining chunks of
            // this batch.
            foreach (var serverBatch in serversBatch.Chunk(ChunkSize))
            {
                var processBatch = serverBatch.ToList();

                // Генерируем теги
                foreach (var server in processBatch) server.Tags = _tagService.GetDescriptionTags(server.Description);

                // Отправляем обработанный батч
                ServersUpdated?.Invoke(processBatch);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing server batch");
        }

        return Task.CompletedTask;
    }



    private void OnPollingStateChanged(bool isPolling)
    {
        _logger.LogInformation("Polling state changed:  {IsPolling}", isPolling);
        IsPolling = isPolling;

        UpdatePollingState(isPolling);

    }

    private void UpdatePollingState(bool isPolling)
    {
        try
        {
            LoadingStateChanged?.Invoke(isPolling, IsRefreshing);

            // At the start of a poll, the progress tracking is reset and subscribers receive 0 for
            // the percent and both page counts.
            if (isPolling)
            {
                _lastProgressPercent = -1;
                _lastProcessedPages = 0;
                _lastTotalPages = 0;
                _loadingProgress = 0;
                ServerProgressChanged?.Invoke(0, 0, 0);
            }

            if (!isPolling)
            {
                // The check also passes when no token was given. The error event is then raised
                // with the fetcher's last message, or with an empty string when there is none.
                if (_loadCt is not { IsCancellationRequested: true })
                    if (!string.IsNullOrWhiteSpace(_fetcher.LastErrorMessage))
                        ServerFetchingError?.Invoke(_fetcher.LastErrorMessage);
                    else
                        ServerFetchingError?.Invoke("");

                var p = _lastProgressPercent;
                // The last reported percent is used, raised to 100 when every page was processed
                // and floored at 0 when no progress arrived. For example, 97% with 10 of 10 pages
                // reports 100.
                if (_lastTotalPages > 0 && _lastProcessedPages >= _lastTotalPages) p = 100;
                if (p < 0) p = 0;

                _loadingProgress = p;
                ServerProgressChanged?.Invoke(p, _lastProcessedPages, _lastTotalPages);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating polling state in UI");
        }
    }

    private void OnFetchProgress(int processedPages, int totalPages)
    {
        if (totalPages <= 0) return;

        // Math.Round rounds halves to even. For example, 3 of 8 pages gives 37.5, which becomes
        // 38, and 1 of 8 gives 12.5, which becomes 12.
        var percent = (int)Math.Round(processedPages / (double)totalPages * 100);
        percent = Math.Clamp(percent, 0, 100);

        // Progress that keeps the same percentage is dropped, so the stored page counts change
        // only when the percentage does.
        if (percent == _lastProgressPercent) return;

        _lastProgressPercent = percent;
        _lastProcessedPages = processedPages;
        _lastTotalPages = totalPages;

        UpdateFetchProgress(percent, processedPages, totalPages);
    }

    private void UpdateFetchProgress(int percent, int processedPages, int totalPages)
    {
        try
        {
            _loadingProgress = percent;
            ServerProgressChanged?.Invoke(percent, processedPages, totalPages);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error updating fetch progress in UI");
        }
    }
}
