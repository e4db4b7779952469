/*
 * Contract for one asynchronous server health check that returns a boolean.
 */
namespace DraneLix.Services.API;

public interface IServerHealthService
{
    Task<bool> CheckServerHealth();
}
