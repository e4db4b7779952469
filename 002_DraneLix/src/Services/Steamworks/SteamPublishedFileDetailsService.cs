/*
 * Looks up Steam Workshop file sizes in bytes for a set of ids through the public Web API and
 * remembers positive sizes in a per-instance cache. GetPublishedFileSizesAsync cleans the id list
 * and answers what it can from the cache. It sends the remaining ids in chunks of at most 100 to
 * FetchBatchAsync, which posts a form and reads the JSON reply with TryGetUInt64 and TryGetInt64.
 * A chunk that fails for any reason other than cancellation is logged and skipped, so the caller
 * gets partial results. An id the reply does not cover is simply absent from the returned
 * dictionary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Steamworks;

/// <summary>
/// Retrieves Steam Workshop published file details using the official SteamRemoteStorage Web API
/// (GetPublishedFileDetails), which includes file_size.
///
/// Notes:
/// - API accepts up to 100 items per request (itemcount).
/// - Public endpoint; no Steam Web API key needed for this particular call.
/// </summary>
public sealed class SteamPublishedFileDetailsService : ISteamPublishedFileDetailsService
{
    private const string Endpoint =
        "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";

    private readonly HttpClient _http;
    private readonly ILogger<SteamPublishedFileDetailsService> _logger;

    // In-memory cache (size in bytes).
    private readonly ConcurrentDictionary<ulong, long> _sizeCache = new();

    public SteamPublishedFileDetailsService(HttpClient http, ILogger<SteamPublishedFileDetailsService> logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyDictionary<ulong, long>> GetPublishedFileSizesAsync(
        IEnumerable<ulong> publishedFileIds,
        CancellationToken ct = default)
    {
        // A null sequence becomes an empty list, zero ids are dropped and duplicates removed, so
        // each id is asked for once; for example [5, 0, 5, 7] becomes [5, 7].
        var ids = publishedFileIds?
            .Where(id => id != 0)
            .Distinct()
            .ToList() ?? new List<ulong>();

        var result = new Dictionary<ulong, long>(capacity: ids.Count);
        if (ids.Count == 0) return result;

        // Return cached values immediately.
        var missing = new List<ulong>();
        foreach (var id in ids)
        {
            // Only a positive cached size counts as a hit; anything else is fetched again.
            if (_sizeCache.TryGetValue(id, out var cached) && cached > 0)
                result[id] = cached;
            else
                missing.Add(id);
        }

        if (missing.Count == 0)
            return result;

        // Fetch remaining (batch <= 100).
        for (int offset = 0; offset < missing.Count; offset += 100)
        {
            // Cancellation is checked before each chunk. With 250 missing ids the offsets are 0,
            // 100 and 200, giving chunks of 100, 100 and 50.
            ct.ThrowIfCancellationRequested();

            var batch = missing.Skip(offset).Take(100).ToList();
            try
            {
                var batchResult = await FetchBatchAsync(batch, ct);
                foreach (var kvp in batchResult)
                {
                    // Only positive sizes enter the cache. A zero or negative size still reaches
                    // the result but is requested again on the next call.
                    if (kvp.Value > 0) _sizeCache[kvp.Key] = kvp.Value;
                    result[kvp.Key] = kvp.Value;
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown here so the general catch below does not swallow cancellation.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad HTTP status, a network error or invalid JSON,
                // leaves this chunk's ids out of the result while later chunks still run.
                _logger.LogWarning(ex, "Failed to fetch Workshop file sizes (batch size={Count})", batch.Count);
                // Keep going with partial results.
            }
        }

        return result;
    }

    private async Task<Dictionary<ulong, long>> FetchBatchAsync(List<ulong> ids, CancellationToken ct)
    {
        // The form holds itemcount plus one indexed entry per id. Ids [5, 7] give itemcount=2,
        // publishedfileids[0]=5 and publishedfileids[1]=7, and invariant culture keeps the digits
        // free of locale formatting.
        var form = new List<KeyValuePair<string, string>>(capacity: 1 + ids.Count)
        {
            new("itemcount", ids.Count.ToString(CultureInfo.InvariantCulture))
        };

        for (int i = 0; i < ids.Count; i++)
        {
            form.Add(new KeyValuePair<string, string>(
                $"publishedfileids[{i}]",
                ids[i].ToString(CultureInfo.InvariantCulture)));
        }

        using var resp = await _http.PostAsync(Endpoint, new FormUrlEncodedContent(form), ct);
        // A non-success status throws HttpRequestException, which the caller's general catch turns
        // into a skipped chunk.
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

        var outMap = new Dictionary<ulong, long>(capacity: ids.Count);

        // Expected shape:
        // { "response": { "publishedfiledetails": [ { "publishedfileid":"...", "file_size":"..." , ... } ] } }
        if (!doc.RootElement.TryGetProperty("response", out var response))
            return outMap;

        if (!response.TryGetProperty("publishedfiledetails", out var details))
            return outMap;

        if (details.ValueKind != JsonValueKind.Array)
            return outMap;

        foreach (var item in details.EnumerateArray())
        {
            // Entries without a parseable id or size are skipped, and a repeated id keeps the last
            // size seen.
            if (!TryGetUInt64(item, "publishedfileid", out var publishedFileId))
                continue;

            if (!TryGetInt64(item, "file_size", out var fileSize))
                continue;

            outMap[publishedFileId] = fileSize;
        }

        return outMap;
    }

    /// <summary>
    /// Accepts the value either as a JSON string or as a JSON number. A missing property, any other
    /// kind, a failed parse or an exception all give false with value 0.
    /// </summary>
    private static bool TryGetUInt64(JsonElement element, string propertyName, out ulong value)
    {
        value = 0;
        if (!element.TryGetProperty(propertyName, out var p))
            return false;

        try
        {
            return p.ValueKind switch
            {
                JsonValueKind.String => ulong.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value),
                JsonValueKind.Number => p.TryGetUInt64(out value),
                _ => false
            };
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Signed counterpart of TryGetUInt64, used for file_size; strings and numbers are handled the
    /// same way, and any failure gives false with value 0.
    /// </summary>
    private static bool TryGetInt64(JsonElement element, string propertyName, out long value)
    {
        value = 0;
        if (!element.TryGetProperty(propertyName, out var p))
            return false;

        try
        {
            return p.ValueKind switch
            {
                JsonValueKind.String => long.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value),
                JsonValueKind.Number => p.TryGetInt64(out value),
                _ => false
            };
        }
        catch
        {
            value = 0;
            return false;
        }
    }
}
