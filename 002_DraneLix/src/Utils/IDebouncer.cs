/*
 * Disposable contract debouncing an async action, cancellable by an outside token.
 */
namespace DraneLix.utils
{
    public interface IDebouncer : IDisposable
    {
        Task DebounceAsync(Func<Task> action, CancellationToken externalCt = default);
    }
}
