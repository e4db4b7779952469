/*
 * Defines four startup outcomes and a runtime contract exposing readiness, a change event, and
 * void and bool readiness calls.
 */
namespace DraneLix.Services.Steamworks;

public enum SteamStartupGate
{
    Ok,
    SteamNotRunning,
    DayzNotOwned,
    SteamInitFailed,
}

public interface ISteamRuntime
{
    bool IsReady { get; }

    SteamStartupGate GetStartupGate();

    event EventHandler<bool>? ReadyChanged;

    void EnsureReady();

    bool TryEnsureReady();
}
