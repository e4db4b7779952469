/*
 * Declares a contract that starts server health checking and separately reports whether the server
 * is available.
 */
namespace DraneLix.Services
{
    public interface IServerHealthChecker
    {
        void StartServerHealthCheck();
        bool IsServerAvailable();
    }
}
