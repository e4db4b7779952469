/*
 * Runs ShutdownManager against fakes that each append a label to one shared list, so the list
 * records the order in which the manager calls them. Both tests expect handlers off, host stop,
 * mutex released and host disposed in that order. The second expects that order even when
 * StopAsync faults, and neither test expects RunAsync to throw.
 */
using DraneLix.Managers;
using DraneLix.Services.Bootstrap;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

/// <summary>
/// ShutdownManager with fakes that write each step into one shared list.
/// </summary>
public class ShutdownTests
{
    private readonly List<string> _steps = [];

    [Fact]
    public async Task StepsRunInOrder()
    {
        await NewManager(failStop: false).RunAsync(0);

        Assert.Equal(["handlers off", "host stop", "mutex released", "host disposed"], _steps);
    }

    [Fact]
    public async Task AFailingHostStopStillReleasesTheMutexAndDisposesTheHost()
    {
        // The fault from StopAsync does not escape RunAsync, since the awaited call would
        // otherwise fail the test, and the later steps still run.
        await NewManager(failStop: true).RunAsync(1);

        Assert.Equal(["handlers off", "host stop", "mutex released", "host disposed"], _steps);
    }

    private ShutdownManager NewManager(bool failStop) =>
        new(NullLogger<ShutdownManager>.Instance, new FakeHost(_steps, failStop),
            new FakeExceptionRegisterer(_steps), new FakeMutexRegisterer(_steps));

    private sealed class FakeHost(List<string> steps, bool failStop) : IHost
    {
        public IServiceProvider Services => throw new NotSupportedException();
        public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

        public async Task StopAsync(CancellationToken ct = default)
        {
            steps.Add("host stop");
            // Yielding first makes the exception arrive through the returned task after an
            // asynchronous resume, not from the call itself.
            await Task.Yield();
            if (failStop)
                throw new InvalidOperationException("hosted service failed to stop");
        }

        public void Dispose() => steps.Add("host disposed");
    }

    private sealed class FakeExceptionRegisterer(List<string> steps) : IGlobalExceptionRegisterer
    {
        public void Register() { }
        public void Unregister() => steps.Add("handlers off");
    }

    private sealed class FakeMutexRegisterer(List<string> steps) : IMutexRegisterer
    {
        public bool Register() => true;
        public void Unregister() => steps.Add("mutex released");
    }
}
