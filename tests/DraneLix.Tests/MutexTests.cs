using DraneLix.Services.Mutex;

namespace DraneLix.Tests;

/// <summary>
/// The single-instance mutex and its pipe, as two starts of the launcher use them. The command
/// handler resolves its commands through App.HostApp, a WPF type, so no command word is sent here:
/// the second start's empty line shows that its send reaches the first start's listener.
/// StopMutex waits 2 s for the listener to end, so this class runs alone, as ServerListTests does.
/// </summary>
[Collection("Wall clock")]
public class MutexTests
{
    [Fact]
    public void TheFirstStartHoldsTheMutexAndASecondStartReachesItsListener()
    {
        var first = new MutexService(new MutexCommandHandler());
        var second = new MutexService(new MutexCommandHandler());
        first.StartMutex();
        try
        {
            second.StartMutex();
            Assert.True(first.IsSingleLaunch());
            Assert.False(second.IsSingleLaunch());

            first.StartMutexListening();
            second.SendCommandToFirstInstance("");
        }
        finally
        {
            first.StopMutex();
        }

        Assert.Throws<TimeoutException>(() => second.SendCommandToFirstInstance(""));
    }
}
