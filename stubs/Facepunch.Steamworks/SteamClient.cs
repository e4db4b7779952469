// Stand-in for the Steam client library (Facepunch.Steamworks, not served by any package registry
// here) and, through it, for the Steam client: SteamClient. With no Steam state folder configured
// (the environment variable DRANELIX_STEAM_STUB_DIR, read by this stand-in only) Steam counts as not
// running and Init throws. Given a folder, Steam keeps its state there as plain files:
//   user.txt                                 SteamID64 on line 1, persona name on line 2
//   apps.txt                                 owned app ids, one a line
//   common/<appid>/                          installed games
//   workshop/catalog/<appid>/<id>/item.json  a Workshop item: {"title","description","tags","updated"}
//   workshop/catalog/<appid>/<id>/content/   the item's files
//   workshop/subscriptions/<appid>.txt       subscribed item ids, one a line
//   workshop/downloads/<appid>/<id>/         a download in progress
//   workshop/content/<appid>/<id>/           installed items
namespace Steamworks;

public static class SteamClient
{
    private const string StateDirVariable = "DRANELIX_STEAM_STUB_DIR";

    private static string? _stateDir;

    public static bool IsValid { get; private set; }

    /// <summary>The app id given to Init; the Workshop calls work on its items.</summary>
    internal static uint AppId { get; private set; }

    /// <summary>The state folder of the running Steam; throws when Init has not succeeded.</summary>
    internal static string StateDir =>
        IsValid ? _stateDir! : throw new InvalidOperationException("SteamClient is not initialized");

    public static string Name => ReadUser().ElementAtOrDefault(1) ?? string.Empty;

    public static SteamId SteamId =>
        new() { Value = ulong.TryParse(ReadUser().FirstOrDefault(), out var id) ? id : 0 };

    /// <summary>Throws when Steam is not running, that is when no state folder is configured.</summary>
    public static void Init(uint appid)
    {
        var dir = Environment.GetEnvironmentVariable(StateDirVariable);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            throw new Exception("Steam is not running");

        _stateDir = dir;
        AppId = appid;
        IsValid = true;
    }

    public static void Shutdown() => IsValid = false;

    /// <summary>The stand-in does its work inside each call, so there are no callbacks to pump.</summary>
    public static void RunCallbacks()
    {
    }

    private static string[] ReadUser()
    {
        var path = Path.Combine(StateDir, "user.txt");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    /// <summary>Reads a file of ids, one a line; a missing file holds none.</summary>
    internal static List<ulong> ReadIds(string path) =>
        File.Exists(path)
            ? File.ReadAllLines(path).Select(l => ulong.TryParse(l.Trim(), out var id) ? id : 0).Where(id => id != 0).ToList()
            : [];
}
