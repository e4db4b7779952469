/*
 * Contract to start health checking and to ask whether the server is available.
 */
namespace DraneLix.Services.API;

public interface IServerHealthChecker
{
    void StartServerHealthCheck();
    bool IsServerAvailable();
}
