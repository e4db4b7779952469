/*
 * Checks that DayZLogsCleaner deletes the log files lying directly in the game's log folder and
 * leaves other files and subfolders alone. A temporary folder stands in for XDG_DATA_HOME.
 */
using DraneLix.Services.Dayz;

namespace DraneLix.Tests;

/// <summary>
/// The game's log folder is LocalApplicationData/DayZ, which on Linux is XDG_DATA_HOME/DayZ.
/// </summary>
public class DayZLogsCleanerTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("dranelix-localappdata").FullName;

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void ClearLogsDeletesTheLogsInTheGameFolderAndKeepsTheOtherFiles()
    {
        var logs = Directory.CreateDirectory(Path.Combine(_data, "DayZ")).FullName;
        var sub = Directory.CreateDirectory(Path.Combine(logs, "BattlEye")).FullName;
        // Three of these count as logs: script.log, DayZ_x64.RPT and crash.mdmp. DayZ.log.bak and
        // profile.cfg stay, and be.log sits in a subfolder.
        foreach (var file in new[] { "script.log", "DayZ_x64.RPT", "crash.mdmp", "profile.cfg", "DayZ.log.bak", Path.Combine(sub, "be.log") })
            File.WriteAllText(Path.Combine(logs, file), "x");

        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The cleaner reads the folder while it is being constructed, so the variable is set only
        // around the constructor and restored right after.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        var cleaner = new DayZLogsCleaner();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        // ClearLogs returns how many files it deleted.
        Assert.Equal(3, cleaner.ClearLogs());
        Assert.Equal(["DayZ.log.bak", "profile.cfg"], Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(sub, "be.log")));
    }
}
