/*
 * Contract to queue a server refresh asynchronously, or to try one synchronously with a boolean
 * result.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Server;

public interface IServerRefresher
{
    Task QueueRefresh(DayZServer server);
    bool TryRefresh(DayZServer server);
}
