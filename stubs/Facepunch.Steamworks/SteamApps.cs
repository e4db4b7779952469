// Stand-in for the Steam client library (Facepunch.Steamworks): SteamApps, the apps the user owns
// (apps.txt in the Steam state folder, see SteamClient.cs) and where they are installed.
namespace Steamworks;

public static class SteamApps
{
    /// <summary>Whether the user owns the app given to SteamClient.Init.</summary>
    public static bool IsSubscribed => IsSubscribedToApp(SteamClient.AppId);

    public static bool IsSubscribedToApp(uint appId) =>
        SteamClient.ReadIds(Path.Combine(SteamClient.StateDir, "apps.txt")).Contains(appId);

    /// <summary>The app's install folder, or "" when it is not installed.</summary>
    public static string AppInstallDir(uint appId)
    {
        var dir = Path.Combine(SteamClient.StateDir, "common", appId.ToString());
        return Directory.Exists(dir) ? dir : string.Empty;
    }
}
