/*
 * Contract for startup work before and after the UI appears, each step returning a string.
 */
namespace DraneLix.Managers;

public interface IStartupManager
{
    Task<string> BeforeUiSpawn(CancellationToken ct = default);
    Task<string> AfterUiSpawn(CancellationToken ct = default);
}
