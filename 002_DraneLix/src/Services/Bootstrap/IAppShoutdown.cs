/*
 * Contract to shut the app down with an exit code, zero by default.
 */
namespace DraneLix.Services.Bootstrap;

public interface IAppShoutdown
{
    void Shutdown(int exitCode = 0);
}
