using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraneLix.DTO;

namespace DraneLix.Services;

public interface IUpdateServersContentService
{
    Task ProcessServersInBatchesAsync(List<DayZServer> pageServers, CancellationToken ct, bool isInitialReset);
    int GetTotalServersCount();
    /// <summary>
    /// Returns the servers that were added; servers already held are left out.
    /// </summary>
    List<DayZServer> AddUniqueServers(IEnumerable<DayZServer> servers);
    void ClearServers();
    void UpdateFilterOptions();
    /// <summary>
    /// The result is nullable, so callers must handle no matching server.
    /// </summary>
    DayZServer? UpdateServerPing(string serverKey, int ping);
    /// <summary>
    /// Copies a refreshed server onto the stored one of that key; null when the key is unknown.
    /// </summary>
    DayZServer? UpdateServerData(string serverKey, DayZServer fresh);
}
