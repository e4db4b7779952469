/*
 * Feeds twenty numbers through an unbounded channel to a ChannelWorkerPool with three workers.
 * Every item must reach the handler except item 5, which throws and goes to the error handler.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using DraneLix.utils;

namespace DraneLix.Tests;

public class ChannelWorkerPoolTests
{
    [Fact]
    public async Task EveryItemIsHandledAndAnErrorGoesToTheErrorHandler()
    {
        var channel = Channel.CreateUnbounded<int>();
        // ConcurrentBag takes the adds that the workers make at the same time.
        var handled = new ConcurrentBag<int>();
        var failed = new ConcurrentBag<int>();
        var pool = new ChannelWorkerPool<int>(channel.Reader, 3,
            async (item, ct) =>
            {
                // Yield makes each handler go on asynchronously, so the workers interleave.
                await Task.Yield();
                if (item == 5) throw new InvalidOperationException("page 5");
                handled.Add(item);
            },
            (ex, item) => failed.Add(item));

        for (var i = 1; i <= 20; i++) await channel.Writer.WriteAsync(i);
        channel.Writer.Complete();
        // Completing the writer lets the workers finish. The ten-second WaitAsync turns a hang
        // into a failure.
        await Task.WhenAll(pool.Start(CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(Enumerable.Range(1, 20).Where(i => i != 5), handled.Order());
        Assert.Equal([5], failed);
    }
}
