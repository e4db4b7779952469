/*
 * Disposable contract: a token-driven Start, and WriteAsync for token-aware async actions.
 */
namespace DraneLix.utils
{
    public interface IThrottler : IDisposable
    {
        void Start(CancellationToken ct);

        Task WriteAsync(Func<CancellationToken, Task> action, CancellationToken ct = default);
    }
}
