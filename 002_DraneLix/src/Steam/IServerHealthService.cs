/*
 * Declares a contract whose health check runs asynchronously and yields a boolean result.
 */
using System.Threading.Tasks;

namespace DraneLix.Steam
{
    public interface IServerHealthService
    {
        Task<bool> CheckServerHealth();
    }
}
