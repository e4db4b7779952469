using DraneLix.DTO;
using DraneLix.Responses;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.API;

/// <summary>
/// Reads a server's player counts over the last hours from the backend.
/// </summary>
public class PlayerHistoryService(HttpClient http) : IPlayerHistoryService
{
    /// <summary>
    /// The first commit names no path for the history: servers/{address}/history?hours=N is
    /// assumed, in the style of servers/promoted. A non-success status throws
    /// HttpRequestException.
    /// </summary>
    public async Task<List<PlayerHistoryPoint>> GetHistoryAsync(string address, int hours, CancellationToken ct)
    {
        var response = await http.GetFromJsonAsync<PlayerHistoryApiResponse>($"servers/{address}/history?hours={hours}", ct);

        return response?.Points.Select(p => new PlayerHistoryPoint(p.T, p.P, p.M)).ToList() ?? [];
    }
}
