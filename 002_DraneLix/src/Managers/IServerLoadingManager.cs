/*
 * Contract for loading or refreshing servers, with state flags, cancellation, clearing and
 * disposal.
 */
namespace DraneLix.Managers;

public interface IServerLoadingManager : IDisposable
{
    bool IsLoading { get; }
    bool IsRefreshing { get; }
    bool IsPolling { get; }
    bool CanLoad { get; }

    Task LoadServers(bool isRefresh, CancellationToken externalCancellationToken = default);
    Task CancelLoad();
    void Clear();
}
