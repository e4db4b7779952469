using DraneLix.Services.Steamworks;
using DraneLix.Windows;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace DraneLix.Services.Bootstrap;

/// <summary>
/// The Steam gate at start: without a running Steam client, or without the game on the account,
/// the matching window is shown and the launcher shuts down. A failed Steam init shows nothing,
/// because SteamRuntime keeps retrying.
/// </summary>
public class StartupSteamVerificator : IStartupSteamVerificator
{
    private readonly ISteamRuntime _steamRuntime;
    private readonly IAppShoutdown _shoutdown;
    private readonly ILogger<IStartupSteamVerificator> _logger;

    public StartupSteamVerificator(
        ISteamRuntime steamRuntime,
        IAppShoutdown shoutdown,
        ILogger<IStartupSteamVerificator> logger)
    {
        _steamRuntime = steamRuntime;
        _shoutdown = shoutdown;
        _logger = logger;
    }

    public bool VerifySteam()
    {
        var gate = _steamRuntime.GetStartupGate();
        _logger.LogInformation("Steam startup gate: {Gate}", gate);

        Window? window = gate switch
        {
            SteamStartupGate.SteamNotRunning => new SteamNotRunningWindow(),
            SteamStartupGate.DayzNotOwned => new SteamGameNotOwnedWindow(),
            _ => null
        };

        if (window == null)
            return true;

        window.ShowDialog();
        _shoutdown.Shutdown(1);
        return false;
    }
}
