using System.Threading.Channels;

namespace DraneLix.utils;

/// <summary>
/// Runs workerCount workers that take items from the channel and pass each to the handler. An
/// item's exception goes to onError and the worker goes on with the next item. Workers end when
/// the channel is completed and empty, or when the token is cancelled.
/// </summary>
public class ChannelWorkerPool<T>(
    ChannelReader<T> reader,
    int workerCount,
    Func<T, CancellationToken, Task> handler,
    Action<Exception, T>? onError = null)
{
    /// <summary>
    /// Starts the workers; each returned task completes when its worker ends.
    /// </summary>
    public Task[] Start(CancellationToken ct)
    {
        var workers = new Task[workerCount];
        for (var i = 0; i < workerCount; i++)
            workers[i] = Task.Run(() => WorkerLoopAsync(ct));
        return workers;
    }

    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var item in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await handler(item, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex, item);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
