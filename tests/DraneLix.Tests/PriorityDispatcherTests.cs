/*
 * Drives PriorityDispatcher<string> with a priority parsed from each item and MaxConcurrency of 1,
 * so items are handled one at a time. The tests check handling order and that a throwing handler
 * does not stop the worker.
 */
using DraneLix.utils;

namespace DraneLix.Tests;

public class PriorityDispatcherTests
{
    [Fact]
    public async Task LowerPriorityValueIsHandledFirst()
    {
        var handled = new List<int>();
        var done = new TaskCompletionSource();
        using var dispatcher = new PriorityDispatcher<string>(
            handler: (item, ct) =>
            {
                handled.Add(int.Parse(item));
                if (handled.Count == 3) done.SetResult();
                return Task.CompletedTask;
            },
            prioritySelector: int.Parse) { MaxConcurrency = 1 };

        // All three items are queued before Start, so the worker picks from a full queue. Writing
        // 5, 1, 3 is handled as 1, 3, 5.
        dispatcher.Write("5");
        dispatcher.Write("1");
        dispatcher.Write("3");
        dispatcher.Start();
        // The ten-second limit makes a stalled dispatcher fail the test instead of hanging it.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal([1, 3, 5], handled);
    }

    [Fact]
    public async Task WorkerGoesOnAfterAHandlerThrows()
    {
        var done = new TaskCompletionSource();
        using var dispatcher = new PriorityDispatcher<string>(
            handler: (item, ct) =>
            {
                // "1" has the lower value and runs first, and it throws. done completes only if
                // "2" is still handled afterwards.
                if (item == "1") throw new InvalidOperationException();
                done.SetResult();
                return Task.CompletedTask;
            },
            prioritySelector: int.Parse) { MaxConcurrency = 1 };

        dispatcher.Write("1");
        dispatcher.Write("2");
        dispatcher.Start();

        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
