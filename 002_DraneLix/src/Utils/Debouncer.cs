/*
 * Delays an async action and runs it only if no newer DebounceAsync call arrives within Delay.
 * Each call swaps in its own linked token source and cancels the one it replaced, so older pending
 * waits end quietly. Dispose cancels the pending wait and makes later calls throw.
 */
namespace DraneLix.utils;

public sealed class Debouncer(TimeSpan delay) : IDebouncer
{
    private int _disposed;
    private CancellationTokenSource? _cts;
    
    public TimeSpan Delay { get; set; } = delay;

    public async Task DebounceAsync(Func<Task> action, CancellationToken externalCt = default)
    {
        if (Volatile.Read(ref _disposed) == 1)
            throw new ObjectDisposedException(nameof(Debouncer));

        var newCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var oldCts = Interlocked.Exchange(ref _cts, newCts);
        
        if (oldCts != null)
        {
            try { oldCts.Cancel(); }
            catch (ObjectDisposedException) { }
            oldCts.Dispose();
        }

        try
        {
            // A cancellation from a newer call, the external token or Dispose lands in the catch
            // below, and so does an OperationCanceledException raised by the action; other
            // exceptions propagate.
            await Task.Delay(Delay, newCts.Token).ConfigureAwait(false);
            await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts != null)
        {
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
            cts.Dispose();
        }
    }
}
