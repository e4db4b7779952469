/*
 * Fetches the current list of promoted servers asynchronously, with optional cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.DTO;

namespace DraneLix.Steam;

public interface IPromotedServersService
{
    Task<List<PromotedServer>> GetPromotedServers(CancellationToken ct = default);
}
