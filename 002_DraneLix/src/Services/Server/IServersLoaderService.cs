/*
 * Contract for loading DayZServer lists: start and stop calls, polling and refreshing flags, and
 * events for state, results, progress and errors.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Server
{
    public interface IServersLoaderService
    {
        bool IsPolling { get; }
        bool IsRefreshing { get; }

        /// <summary>
        /// Both parameters are optional; the token is nullable and defaults to null.
        /// </summary>
        Task LoadServers(bool isRefresh = false, CancellationToken? cancellationToken = null);
        Task StopLoading();

        event Action<bool, bool> LoadingStateChanged;
        event Action<List<DayZServer>> ServersUpdated;
        event Action<int, int, int> ServerProgressChanged;
        event Action<string> ServerFetchingError;
    }
}
