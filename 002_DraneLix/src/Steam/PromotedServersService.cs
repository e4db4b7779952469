using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraneLix.DTO;
using Microsoft.Extensions.Logging;

namespace DraneLix.Steam;

/// <summary>
/// Maps the promoted servers response to PromotedServer entries, one per listed server.
/// </summary>
public class PromotedServersService : IPromotedServersService
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<IPromotedServersService>? _logger;

    public PromotedServersService(HttpClient http,
        ILogger<IPromotedServersService>? logger = null)
    {
        _http = http;
        _logger = logger;

        // Case-insensitive names map any casing of addr and rate, and rate may arrive as a quoted
        // number such as "1.5".
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
    }

    public async Task<List<PromotedServer>> GetPromotedServers(CancellationToken ct)
    {
        // A relative URL, so the injected HttpClient needs a BaseAddress.
        const string url = "servers/promoted";

        // get the list of promoted servers from the API
        var response = await _http.GetAsync(url);
        var stream = await response.Content.ReadAsStreamAsync();
        // Non-success statuses throw with the body in the message, for example "HTTP 503: <body>".
        if (!response.IsSuccessStatusCode)
        {
            var body = await new StreamReader(stream).ReadToEndAsync(ct);
            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode}: {body}");
        }

        // parse the JSON response as the servers list
        var serversResponse = await JsonSerializer.DeserializeAsync<PromotedServersResponse>(stream, _jsonOptions, ct);
        
        // convert the parsed servers to a list of PromotedServer DTO
        var servers = new List<PromotedServer>();
        foreach (var server in serversResponse.servers)
        {
            servers.Add(new PromotedServer(server.addr, server.rate));
        }

        return servers;
    }

    // DTO for the response from the API
    public class PromotedServersResponse
    {
        public List<Server> servers { get; set; }
    }

    // DTO for individual server data from the API
    public class Server
    {
        public string addr { get; set; }
        public double rate { get; set; }
    }
}
