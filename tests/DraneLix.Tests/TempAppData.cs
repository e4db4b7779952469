namespace DraneLix.Tests;

/// <summary>
/// The crosshair settings and the imported backgrounds live in the roaming AppData folder, which the
/// code takes from the system and nothing else. On Linux that folder is XDG_CONFIG_HOME, so it is
/// pointed once, for the whole run, at a temporary folder.
/// </summary>
internal static class TempAppData
{
    public static readonly string Dir = PointAppDataAtTempFolder();

    private static string PointAppDataAtTempFolder()
    {
        var dir = Directory.CreateTempSubdirectory("dranelix-appdata").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
        return dir;
    }
}
