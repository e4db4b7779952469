using DraneLix.DTO;
using DraneLix.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Steam;

/// <summary>
/// Reads paged server lists from the web service and maps each entry to a DayZServer.
/// </summary>
public class ApiServersService
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<ApiServersService>? _logger;

    public ApiServersService(HttpClient httpClient, ILogger<ApiServersService>? logger = null)
    {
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
    public async Task<List<DayZServer>> GetServersAsync(int page = 1, int pageSize = 100, CancellationToken cancellationToken = default)
    {
        var requestUri = $"servers?page={page}&pageSize={pageSize}&withDetails=true";

        _logger?.LogDebug("Fetching servers page {Page} (pageSize={PageSize})", page, pageSize);

        HttpResponseMessage? resp = null;
        try
        {
            // perform request
            resp = await _http.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger?.LogError("Failed to fetch servers page {Page}. StatusCode={StatusCode}", page, resp.StatusCode);
                throw new HttpRequestException($"Error fetching servers page {page}: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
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
                throw new JsonException($"Unable to deserialize servers response for page {page}", ex);
            }

            if (response?.Servers == null || response.Servers.Count == 0)
            {
                _logger?.LogDebug("No servers found on page {Page}.", page);
                throw new EmptyServerResponseException();
            }

            // Map API items to our DayZServer model
            var mappedTasks = response.Servers.Select(MapToDayZServer);
            // WhenAll keeps the order of the API items.
            var mappedArray = await Task.WhenAll(mappedTasks).ConfigureAwait(false);
            // Ping is set to 1 only in MapToDayZServer, and only when the item has detailed info.
            // Items mapped without it are kept only if DayZServer's own Ping is positive.
            var mapped = mappedArray.Where(server => server.Ping > 0);
            var result = mapped.ToList();

            _logger?.LogInformation("Loaded {Count} servers from page {Page}/{TotalPages} (Total: {Total})", result.Count, page, response.TotalPages, response.Total);

            return result;
        }
        finally
        {
            // Runs after the stream is disposed, on success and on every throw above.
            resp?.Dispose();
        }
    }

    private async Task<DayZServer> MapToDayZServer(ServersApiItem item)
    {
        var parts = item.Addr?.Split(':') ?? [];
        string ip = parts.Length > 0 ? parts[0] : string.Empty;
        ushort queryPort = parts.Length > 1 && ushort.TryParse(parts[1], out var p2) ? p2 : (ushort)0;

        if (item.DetailedInfo != null)
        {
            // A non-null detailed ip replaces the one from addr. A detailed query port replaces it
            // only when it is non-zero.
            ip = item.DetailedInfo.Ip ?? ip;
            queryPort = item.DetailedInfo.PortQuery != 0 ? item.DetailedInfo.PortQuery : queryPort;
        }

        var server = new DayZServer
        {
            Ip = ip,
            QueryPort = queryPort,
            GamePort = item.GamePort,
            SteamId = ulong.TryParse(item.SteamId, out var sid) ? sid : 0,
            Name = item.Name ?? string.Empty,
            AppId = item.AppId,
            GameDir = item.GameDir ?? "dayz",
            Product = item.Product ?? "dayz",
            Version = item.Version ?? string.Empty,
            Region = item.Region,
            Map = item.Map ?? string.Empty,
            GameType = item.GameType ?? string.Empty,
            Players = item.Players,
            MaxPlayers = item.MaxPlayers,
            Bots = item.Bots,
            IsSecure = item.Secure,
            IsDedicated = item.Dedicated,
            OS = item.OS
        };

        if (item.DetailedInfo != null)
        {
            server.PasswordRequired = item.DetailedInfo.Password;
            server.FirstPerson = item.DetailedInfo.FirstPerson ?? false;
            server.PlayerQueue = item.DetailedInfo.PlayersQueue;
            server.Ping = 1;
            server.Time = item.DetailedInfo.Time ?? "";
            var isDay = ServerTimeOfDay.IsDay(server.Time);
            // If the time cannot be classed as day or night, the day rate is used, then the night
            // rate. Both may still be null.
            server.TimeAcceleration = isDay switch
            {
                true => item.DetailedInfo.DayAcceleration,
                false => item.DetailedInfo.NightAcceleration,
                null => item.DetailedInfo.DayAcceleration ?? item.DetailedInfo.NightAcceleration
            };
            server.Official = item.DetailedInfo.Official;
            server.Description = DayZServer.NormalizeDescription(item.DetailedInfo.Description);

            if (item.DetailedInfo.Mods != null)
            {
                // Mods stays untouched when the detailed info has no mod list.
                server.Mods = item.DetailedInfo.Mods.Select(m => new ModInfo
                {
                    WorkshopId = m.Id,
                    Name = m.Title ?? string.Empty
                }).ToList();
            }
        }

        server.LastSeen = DateTimeOffset.UtcNow;
        server.Source = "API";

        return server;
    }

    /// <summary>
    /// Always reads page 1 with the given page size. Returns 0 when the body deserializes to null.
    /// </summary>
    public async Task<int> getTotalPages(int pageSize = 100)
    {
        var requestUri = $"servers?page={1}&pageSize={pageSize}&withDetails=true";

        _logger?.LogDebug("Fetching toral pages");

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
        if (response == null)
            return 0;

        return response.TotalPages;
    }

    // JSON converter for ServerOS enum
    private class ServerOSConverter : JsonConverter<ServerOs>
    {
        /// <summary>
        /// Strings are matched case-insensitively: "w" or "W" gives Windows, "l" gives Linux, and
        /// anything else gives Unknown. A number is cast as is, with no range check. Any other
        /// token, including null, gives Unknown.
        /// </summary>
        public override ServerOs Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                var str = reader.GetString()?.ToLowerInvariant();
                return str switch
                {
                    "w" => ServerOs.Windows,
                    "l" => ServerOs.Linux,
                    _ => ServerOs.Unknown
                };
            }
            if (reader.TokenType == JsonTokenType.Number)
                return (ServerOs)reader.GetInt32();
            return ServerOs.Unknown;
        }

        public override void Write(Utf8JsonWriter writer, ServerOs value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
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

        [JsonPropertyName("servers")]
        public List<ServersApiItem> Servers { get; set; } = [];
    }

    private class ServersApiItem
    {
        [JsonPropertyName("addr")]
        public string? Addr { get; set; }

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

        [JsonPropertyName("detailedInfo")]
        public DetailedInfo? DetailedInfo { get; set; }
    }

    private class DetailedInfo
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

    private class ModItem
    {
        [JsonPropertyName("id")]
        public ulong Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }
    }
}
