/*
 * Contract that fetches player history points for an address over a number of hours.
 */
using DraneLix.DTO;

namespace DraneLix.Services.API;

public interface IPlayerHistoryService
{
    Task<List<PlayerHistoryPoint>> GetHistoryAsync(string address, int hours, CancellationToken ct);
}
