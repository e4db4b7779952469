/*
 * Runs queued items through the handler on worker loops that always take the item with the lowest
 * priority number first. Write enqueues an item under the lock and releases one semaphore permit
 * for it. Each worker waits for a permit, dequeues and runs the handler with a token linked to its
 * own token and the current queue token. ClearQueue empties the queue, cancels running handlers
 * through that queue token and swaps in a fresh one. Handler exceptions are swallowed.
 */
using System.Collections.Concurrent;

namespace DraneLix.utils;

public class PriorityDispatcher<T>(Func<T, CancellationToken, Task> handler, Func<T, int> prioritySelector) : IDisposable
{
    /// <summary>
    /// Read only inside Start: changing it afterwards does not resize the running pool, and each
    /// Start call adds this many more workers.
    /// </summary>
    public int MaxConcurrency { get; set; } = 5;
    
    private readonly object _lock = new();
    private readonly PriorityQueue<T, int> _pq = new();
    private readonly SemaphoreSlim _signal = new(0);
    private CancellationTokenSource _queueCts = new();
    
    public void Start(CancellationToken ct = default)
    {
        for (var t = 0; t < MaxConcurrency; t++)
        {
           _ = Task.Run(() => StartWorkerLoopAsync(ct), ct);
        }
    }

    private async Task StartWorkerLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            T? item;

            try
            {
                item = await ReadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            
            // A null result means a permit arrived with nothing to dequeue, which happens when
            // ClearQueue emptied the queue first.
            if (item is null) continue;
            CancellationTokenSource linkedCts;
            lock (_lock)
            {
                // The queue token is read under the lock so it is not caught mid-swap by
                // ClearQueue, which can then cancel this running handler.
                linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _queueCts.Token);
            }
            try
            {
                await handler(item, linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                continue;
            }
            catch (Exception)
            {
                continue;
            }
            finally
            {
                linkedCts.Dispose();
            }
        }
    }
    
    public void Write(T item)
    {
        var priority = prioritySelector(item);

        lock (_lock)
        {
            _pq.Enqueue(item, priority);
        }

        _signal.Release();
    }

    public void ClearQueue()
    {
        CancellationTokenSource oldCts;
        lock (_lock)
        {
            _pq.Clear();
            oldCts = _queueCts;
            _queueCts = new CancellationTokenSource();
        }
        // Cancellation runs outside the lock, so handlers reacting to it do not block Write or the
        // workers.
        oldCts.Cancel();
        oldCts.Dispose();
        // Выравниваем семафор после _pq.Clear
        while (_signal.CurrentCount > 0)
            _signal.Wait(0);
    }

    private async Task<T?> ReadAsync(CancellationToken ct)
    {
        // One permit is taken per item, matching the one released in Write.
        await _signal.WaitAsync(ct).ConfigureAwait(false);
        
        lock (_lock)
        {
            if (_pq.TryDequeue(out var item, out _))
                return item;
        }

        return default;
    }

    public void Dispose()
    {
        _queueCts.Cancel();
        _queueCts.Dispose();
        _signal.Dispose();
    }
}
