/*
 * Fetches promoted servers from the API's "servers/promoted" path and deserializes them with
 * case-insensitive names, numbers readable from strings and the OS converter. Each entry with an
 * address is mapped to a DayZServer, and the list is returned in shuffled order.
 */
using DraneLix.DTO;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.API;

public class PromotedServersService : IPromotedServersService
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<IPromotedServersService> _logger;

    public PromotedServersService(HttpClient http, ILogger<IPromotedServersService>? logger = null)
    {
        _http = http;
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new ServerOSConverter() }
        };
    }


    /// <summary>
    /// Получает список случайных продвигаемых серверов
    /// </summary>
    public async Task<List<DayZServer>> GetPromotedServers(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("servers/promoted", ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);

        // A non-success status throws HttpRequestException instead of returning an empty list.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {stream}");

        var payload = await JsonSerializer.DeserializeAsync<PromotedServersResponse>(stream, _jsonOptions, ct);

        var result = new List<DayZServer>();

        // A null payload or null servers list gives an empty result; entries without an address
        // are skipped before mapping.
        foreach (var item in payload?.servers ?? new List<ServerApiItem>())
        {
            if (item.Addr is null) continue;

            result.Add(ServerApiItemMapper.Map(item));
        }

        // Дополнительное перемешивание на стороне клиента для большей случайности  
        var random = new Random();
        var shuffled = new List<DayZServer>(result);

        // Fisher–Yates shuffle: position i swaps with a random index in 0..i. With three items,
        // i=0 always swaps with itself, i=1 picks 0 or 1, and i=2 picks 0, 1 or 2.
        for (int i = 0; i < shuffled.Count; i++)
        {
            int randomIndex = random.Next(i + 1);
            (shuffled[i], shuffled[randomIndex]) = (shuffled[randomIndex], shuffled[i]);
        }

        return shuffled;
    }
}
