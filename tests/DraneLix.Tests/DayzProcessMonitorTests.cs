using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using DraneLix.Messages;
using DraneLix.Services.Dayz;

namespace DraneLix.Tests;

/// <summary>
/// The monitor polls on a WPF DispatcherTimer, which cannot run here: the test calls what each tick
/// calls. The stand-in game is `sleep` started through a link named DayZ_BE, so its process is named
/// like the game's.
/// </summary>
public class DayzProcessMonitorTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("dayz-game").FullName;

    public void Dispose() => Directory.Delete(_game, true);

    [Fact]
    public void AGameProcessThatStartsAndEndsIsReportedOnceEach()
    {
        var messenger = new StrongReferenceMessenger();
        var reported = new List<bool>();
        messenger.Register<DayzProcessStateChangedMessage>(this, (_, m) => reported.Add(m.Value));
        var monitor = new DayzProcessMonitor(messenger);
        var tick = typeof(DayzProcessMonitor).GetMethod("UpdateDayZRunningState", BindingFlags.NonPublic | BindingFlags.Instance)!;

        tick.Invoke(monitor, null);
        var game = Path.Combine(_game, "DayZ_BE");
        File.CreateSymbolicLink(game, "/bin/sleep");
        using (var process = Process.Start(game, "30"))
        {
            tick.Invoke(monitor, null);
            Assert.True(monitor.DayzRunning());
            tick.Invoke(monitor, null);
            process.Kill();
            process.WaitForExit();
        }
        tick.Invoke(monitor, null);

        Assert.Equal([true, false], reported);
        Assert.False(monitor.DayzRunning());
    }
}
