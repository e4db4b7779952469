/*
 * Fetches DayZ server listings from a web service over HTTP, parses the JSON replies into the
 * response and item classes below, and turns each item into a DayZServer with
 * ServerApiItemMapper.Map. All three request methods share one HttpClient and one set of
 * JsonSerializerOptions, both set once in the constructor. GetServersAsync reads one page in
 * order: it checks the status, checks for an empty body, parses, checks for an empty list, then
 * maps. GetServerAsync reads one server by address and returns null on 404. getTotalPages requests
 * page 1 and returns only its page count.
 */
using DraneLix.DTO;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using OBNOVELDesktop.Core.Exceptions;

namespace DraneLix.Services.API;

/// <summary>
/// Reads paged server lists and single servers from the web service and maps each entry to a
/// DayZServer through ServerApiItemMapper.
/// </summary>
public class ApiServersService
{
    /// <summary>
    /// Requests use relative paths such as "servers?...", so this client needs a BaseAddress;
    /// without one, GetAsync throws InvalidOperationException.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Built once and reused for every call, so the case and number rules are the same for lists,
    /// single servers and page counts.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<ApiServersService>? _logger;

    public ApiServersService(HttpClient httpClient, ILogger<ApiServersService>? logger = null)
    {
        // A null client fails here at construction rather than on the first request.
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger;
        // Matching is case-insensitive, and numbers may arrive quoted, so "players":"12" reads as
        // 12.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters =
            {
              new ServerOSConverter()
            }
        };
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status. Throws EmptyServerResponseException
    /// both for an empty body and for an empty server list. Throws JsonException when the body
    /// cannot be parsed.
    /// </summary>
    public async Task<ServersResponse> GetServersAsync(int page = 1, int pageSize = 100, CancellationToken cancellationToken = default)
    {
        // With page 3 and the default size this becomes
        // "servers?page=3&pageSize=100&withDetails=true". withDetails asks for the detailedInfo
        // block that DetailedInfo models.
        var requestUri = $"servers?page={page}&pageSize={pageSize}&withDetails=true";

        _logger?.LogDebug("Fetching servers page {Page} (pageSize={PageSize})", page, pageSize);

        // Declared outside the try so the finally block can dispose the response even when the
        // status check or parsing throws.
        HttpResponseMessage? resp = null;
        try
        {
            // perform request
            resp = await _http.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            // Failures are logged and then rethrown as HttpRequestException, so callers can tell
            // them apart from the empty-body case below.
            if (!resp.IsSuccessStatusCode)
            {
                _logger?.LogError("Failed to fetch servers page {Page}. StatusCode={StatusCode}", page, resp.StatusCode);
                throw new HttpRequestException($"Error fetching servers page {page}: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // An empty body is reported with the same exception type as an empty server list, so
            // callers treat both as "no servers".
            if (stream.Length == 0)
            {
                _logger?.LogDebug("Empty response for page {Page}.", page);
                throw new EmptyServerResponseException();
            }

            ServersApiResponse? response;
            try
            {
                response = await JsonSerializer.DeserializeAsync<ServersApiResponse>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to deserialize servers response for page {Page}", page);
                // Any exception thrown while parsing the stream comes out as JsonException, with
                // the original kept as the inner exception.
                throw new JsonException($"Unable to deserialize servers response for page {page}", ex);
            }

            // Covers a body of JSON null, a "servers" key set to null, and an empty array. A
            // missing "servers" key leaves the default empty list, so it also lands here.
            if (response?.Servers == null || response.Servers.Count == 0)
            {
                _logger?.LogDebug("No servers found on page {Page}.", page);
                throw new EmptyServerResponseException();
            }

            // Map API items to our DayZServer model; Select keeps the order of the API items.
            var result = response.Servers.Select(ServerApiItemMapper.Map).ToList();

            _logger?.LogInformation("Loaded {Count} servers from page {Page}/{TotalPages} (Total: {Total})", result.Count, page, response.TotalPages, response.Total);

            // Page, HasNext and TotalPages come from the reply, not from the request arguments, so
            // the values reflect what the service actually returned.
            return new ServersResponse(result, response.HasNext, response.Page, response.TotalPages);
        }
        finally
        {
            // Runs after the stream is disposed, on success and on every throw above.
            resp?.Dispose();
        }
    }

    /// <summary>
    /// Reads one server by its address ("ip:queryport"); returns null when the service knows no
    /// such server (404). The first commit names no path for it: servers/{address} is assumed, in
    /// the style of servers/promoted.
    /// </summary>
    public async Task<DayZServer?> GetServerAsync(string address, CancellationToken cancellationToken = default)
    {
        using var resp = await _http.GetAsync($"servers/{address}", cancellationToken).ConfigureAwait(false);
        // This check comes before the success check so that a 404 returns null instead of falling
        // into the HttpRequestException branch.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Error fetching server {address}: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A body that is the JSON literal null parses to null, and the method then returns null,
        // just as for a 404.
        var item = await JsonSerializer.DeserializeAsync<ServerApiItem>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false);
        return item is null ? null : ServerApiItemMapper.Map(item);
    }

    /// <summary>
    /// Always reads page 1 with the given page size. Returns 0 when the body deserializes to null.
    /// </summary>
    public async Task<int> getTotalPages(int pageSize = 100)
    {
        // The {1} only inserts the constant 1, so this is always the first page, with the given
        // size and details included.
        var requestUri = $"servers?page={1}&pageSize={pageSize}&withDetails=true";

        _logger?.LogDebug("Fetching toral pages");

        // This call passes no CancellationToken, so the request runs until the client's own
        // timeout.
        using var resp = await _http.GetAsync(requestUri).ConfigureAwait(false);

        await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        if (stream.Length == 0)
            throw new EmptyServerResponseException();

        ServersApiResponse? response;
        try
        {
            response = await JsonSerializer.DeserializeAsync<ServersApiResponse>(stream, _jsonOptions).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to deserialize response");
            throw new JsonException("Unable to deserialize servers response", ex);
        }
        // Reached when the body is the JSON literal null. In that case 0 is returned as the page
        // count rather than an exception being thrown.
        if (response == null)
            return 0;

        return response.TotalPages;
    }

    // API response models
    private class ServersApiResponse
    {
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("pageSize")]
        public int PageSize { get; set; }

        [JsonPropertyName("totalPages")]
        public int TotalPages { get; set; }

        [JsonPropertyName("hasNext")]
        public bool HasNext { get; set; }

        [JsonPropertyName("hasPrevious")]
        public bool HasPrevious { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a reply without "servers" still yields a non-null, empty
        /// list.
        /// </summary>
        [JsonPropertyName("servers")]
        public List<ServerApiItem> Servers { get; set; } = [];
    }
}

    /// <summary>
    /// One entry of a server list, also read on its own by GetServerAsync. The keys match
    /// case-insensitively, and numeric fields also accept quoted numbers under the shared options.
    /// </summary>
    public class ServerApiItem
    {
        [JsonPropertyName("addr")]
        public string? Addr { get; set; }

        /// <summary>
        /// A value outside 0–65535 fails parsing. In GetServersAsync that failure surfaces as
        /// JsonException.
        /// </summary>
        [JsonPropertyName("gameport")]
        public ushort GamePort { get; set; }

        [JsonPropertyName("steamid")]
        public string? SteamId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("appid")]
        public int AppId { get; set; }

        [JsonPropertyName("gamedir")]
        public string? GameDir { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("product")]
        public string? Product { get; set; }

        [JsonPropertyName("region")]
        public string? Region { get; set; }

        [JsonPropertyName("players")]
        public int Players { get; set; }

        [JsonPropertyName("max_players")]
        public int MaxPlayers { get; set; }

        [JsonPropertyName("bots")]
        public int Bots { get; set; }

        [JsonPropertyName("map")]
        public string? Map { get; set; }

        [JsonPropertyName("secure")]
        public bool Secure { get; set; }

        [JsonPropertyName("dedicated")]
        public bool Dedicated { get; set; }

        [JsonPropertyName("os")]
        public ServerOs OS { get; set; }

        [JsonPropertyName("gametype")]
        public string? GameType { get; set; }

        /// <summary>
        /// Stays null when the reply has no "detailedInfo" key, so code reading an item must allow
        /// for an item without details.
        /// </summary>
        [JsonPropertyName("detailedInfo")]
        public DetailedInfo? DetailedInfo { get; set; }
    }

    public class DetailedInfo
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("map")]
        public string? Map { get; set; }

        [JsonPropertyName("password")]
        public bool Password { get; set; }

        [JsonPropertyName("official")]
        public bool Official { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        /// <summary>
        /// Nullable, so a missing "first_person" stays null instead of reading as false. The
        /// nullable acceleration and ping fields below follow the same rule.
        /// </summary>
        [JsonPropertyName("first_person")]
        public bool? FirstPerson { get; set; }

        [JsonPropertyName("dlc_enabled")]
        public bool DlcEnabled { get; set; }

        [JsonPropertyName("players_max")]
        public int PlayersMax { get; set; }

        [JsonPropertyName("players_connected")]
        public int PlayersConnected { get; set; }

        [JsonPropertyName("players_queue")]
        public int PlayersQueue { get; set; }

        [JsonPropertyName("time")]
        public string? Time { get; set; }

        [JsonPropertyName("day_acceleration")]
        public float? DayAcceleration { get; set; }

        [JsonPropertyName("night_acceleration")]
        public float? NightAcceleration { get; set; }

        /// <summary>
        /// Null when the key is absent, which is different from an empty "mods" array.
        /// </summary>
        [JsonPropertyName("mods")]
        public List<ModItem>? Mods { get; set; }

        [JsonPropertyName("connect")]
        public string? Connect { get; set; }

        [JsonPropertyName("ip")]
        public string? Ip { get; set; }

        [JsonPropertyName("port_game")]
        public ushort PortGame { get; set; }

        [JsonPropertyName("port_query")]
        public ushort PortQuery { get; set; }

        [JsonPropertyName("ping")]
        public int? Ping { get; set; }
    }

    public class ModItem
    {
        /// <summary>
        /// Under the shared options a quoted id such as "450814997" reads the same as the bare
        /// number.
        /// </summary>
        [JsonPropertyName("id")]
        public ulong Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }
    }

    /// <summary>
    /// The body of servers/promoted: the same items as a list page, under "servers".
    /// </summary>
    public class PromotedServersResponse
    {
        [JsonPropertyName("servers")]
        public List<ServerApiItem>? servers { get; set; }
    }
