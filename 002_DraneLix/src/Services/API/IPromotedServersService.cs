/*
 * Contract that fetches the promoted server list, with cancellation defaulting to none.
 */
using DraneLix.DTO;

namespace DraneLix.Services.API;

public interface IPromotedServersService
{
    Task<List<DayZServer>> GetPromotedServers(CancellationToken ct = default);
}
