/*
 * Contract for paged server polling, with settable page size, delay, parallelism and ping limits.
 * Server updates, polling state, fetch progress and per-server pings arrive through events.
 * Polling starts at a given page, defaulting to the first, and stops asynchronously.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Server;

public interface IServersFetcher : IDisposable
{
    int pageSize { get; set; }
    int delay { get; set; }
    int numberOfParallel { get; set; }
    int maxConcurrentPings { get; set; }
    int PingDelayMs { get; set; }
    bool ContinuousPolling { get; set; }
    bool IsPolling { get; }
    string LastErrorMessage { get; }

    event Action<List<DayZServer>>? OnServiceUpdate;
    event Action<bool>? OnPollingStateChanged;
    event Action<int, int>? OnFetchProgress;
    event Action<string, int, int>? OnServerPingUpdate;

    Task StartServersPollingAsync(int startPage = 1, CancellationToken ct = default);
    Task StopServersPolling();
}
