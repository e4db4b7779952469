namespace DraneLix.Services.Bootstrap;

public interface IStartupSteamVerificator
{
    /// <summary>
    /// Returns no result, so the caller gets no value to check.
    /// </summary>
    void VerifySteam();
}
