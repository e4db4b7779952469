/*
 * Pages through the server API: the start page is fetched directly to learn how many pages exist,
 * and the remaining page numbers go through an unbounded channel to a worker pool that calls the
 * same fetch method. Each fetched page is sorted by player count and pushed out through
 * OnServiceUpdate, while a shared atomic counter feeds OnFetchProgress. One linked cancellation
 * source per pass lets StopServersPolling end it. A failure on the start page ends the pass early,
 * with its message kept in LastErrorMessage.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using DraneLix.DTO;
using DraneLix.Services.API;
using DraneLix.Services.stores;
using DraneLix.utils;

namespace DraneLix.Services.Server;

public class NewServerFetcher(ApiServersService apiServersService, SettingsStore settingsStore) : IServersFetcher, IDisposable {
    /// <summary>
    /// Counts completed pages across concurrent workers; it is reset at each start and only changed
    /// through Interlocked.
    /// </summary>
    private int _pagesDone;
    /// <summary>
    /// Replaced on every start, so StopServersPolling cancels whichever pass was started last.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    public void Dispose() {
    }

    public event Action<List<DayZServer>>? OnServiceUpdate;
    public event Action<bool>? OnPollingStateChanged;
    public event Action<int, int>? OnFetchProgress;
    public event Action<string, int, int>? OnServerPingUpdate; // address, Ping, Players


    public int pageSize { get; set; }
    public int delay { get; set; }
    public int numberOfParallel { get; set; }
    public int maxConcurrentPings { get; set; }
    public int PingDelayMs { get; set; }
    public bool ContinuousPolling { get; set; }
    public bool IsPolling { get; }
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// The start page is fetched first to learn TotalPages, and the rest are queued for QueryThreads
    /// workers (3 before settings load). For example, startPage 1 with TotalPages 5 queues pages 2
    /// to 5.
    /// </summary>
    public async Task StartServersPollingAsync(int startPage = 1, CancellationToken ct = default) {
        OnPollingStateChanged?.Invoke(true);
        _pagesDone = 0;
        LastErrorMessage = null;
        // Linked so that StopServersPolling, as well as the caller's token, ends this pass.
        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ct = _pollCts.Token;
        var pageChannel = Channel.CreateUnbounded<int>();
        var pool = new ChannelWorkerPool<int>(
            pageChannel.Reader,
            settingsStore.Settings?.QueryThreads ?? 3,
            FetchServersTask,
            HandleError);

        try {
            var answer = await FetchServersTask(startPage, ct);
            // Every page is queued before the pool starts, and the unbounded channel means these
            // writes never wait for a reader; with TotalPages 1 nothing is queued.
            for (var i = startPage + 1; i <= answer.TotalPages; i++) await pageChannel.Writer.WriteAsync(i);
        }
        catch (Exception ex) {
            HandleError(ex, startPage);
            OnPollingStateChanged?.Invoke(false);
            return;
        }

        // Completing the writer lets readers see the end of the queue once it drains.
        pageChannel.Writer.Complete();
        await Task.WhenAll(pool.Start(ct));

        OnPollingStateChanged?.Invoke(false);
    }

    private async Task<ServersResponse> FetchServersTask(int page, CancellationToken ct) {
        var response = await apiServersService.GetServersAsync(page, pageSize, ct);

        // Sorts ascending by Players, so counts 10, 2 and 5 come out as 2, 5 and 10.
        response.Servers.Sort((a, b) => a.Players - b.Players);

        OnServiceUpdate?.Invoke(response.Servers);
        // Atomic because pool workers run this concurrently; the third page finished out of 5
        // reports (3, 5).
        var done = Interlocked.Increment(ref _pagesDone);
        OnFetchProgress?.Invoke(done, response.TotalPages);
        return response;
    }

    public Task StopServersPolling() {
        _pollCts?.Cancel();
        return Task.CompletedTask;
    }

    private void HandleError(Exception err, int page) {
        // Concurrent failures overwrite each other, so the last one to arrive wins.
        LastErrorMessage = err.Message;
    }
}
