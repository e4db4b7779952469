namespace DraneLix.Services.Bootstrap;

public interface IStartupSteamVerificator
{
    /// <summary>
    /// Returns false when the gate refused: the launcher is then shutting down, and the start
    /// must not go on (the shutdown itself runs later on the dispatcher).
    /// </summary>
    bool VerifySteam();
}
