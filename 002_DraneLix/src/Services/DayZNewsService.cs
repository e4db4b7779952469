/*
 * Fetches the latest news items for one Steam app from the Steam Web API and turns them into
 * display-ready items with a plain-text preview and an optional image link. GetLatestAsync
 * downloads the JSON, deserializes it into the private response classes, and passes each raw item
 * through Map. Map drops incomplete entries and calls ExtractFirstImageUrl and MakePreviewText on
 * the raw contents. The regexes are static and compiled once, shared by every instance. A failure
 * anywhere in fetching or mapping yields an empty list instead of an exception.
 */
using DraneLix.DTO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace DraneLix.Services
{
    public sealed class DayZNewsService
    {
        /// <summary>
        /// Matches an HTML img tag and captures its src value in either quote style; it is the
        /// first pattern tried when looking for a picture.
        /// </summary>
        private static readonly Regex ImgSrcRegex = new(
            "<img[^>]+src\\s*=\\s*[\"'](?<src>[^\"']+)[\"']",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        /// <summary>
        /// Matches the BB-code form that carries a quoted src attribute inside the opening tag,
        /// e.g. [img src="a.png"].
        /// </summary>
        private static readonly Regex BbImgSrcRegex = new(
            "\\[img\\s+src\\s*=\\s*[\"'](?<src>[^\"']+)[\"']\\s*\\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        /// <summary>
        /// Matches an address placed between [img] and [/img]; the lazy capture cannot contain '[',
        /// so it stops at the first closing tag.
        /// </summary>
        private static readonly Regex BbImgTagRegex = new(
            "\\[img\\](?<src>[^\\[]+?)\\[/img\\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        /// <summary>
        /// Removes HTML tags lazily, so "&lt;p&gt;Hi&lt;/p&gt;" becomes "Hi"; Singleline lets a tag
        /// that spans several lines still match.
        /// </summary>
        private static readonly Regex HtmlTagRegex = new(
            @"<.*?>",
            RegexOptions.Compiled | RegexOptions.Singleline
        );

        /// <summary>
        /// Removes any bracketed BB-code token such as [b] or [/url].
        /// </summary>
        private static readonly Regex BbCodeRegex = new(
            @"\[[^\]]+\]",
            RegexOptions.Compiled
        );

        /// <summary>
        /// Used to collapse runs of whitespace, newlines included, into one space.
        /// </summary>
        private static readonly Regex WhitespaceRegex = new(
            @"\s+",
            RegexOptions.Compiled
        );

        private sealed class SteamNewsResponse
        {
            [JsonProperty("appnews")]
            public AppNews? AppNews { get; set; }
        }

        private sealed class AppNews
        {
            /// <summary>
            /// If the JSON holds an explicit null for newsitems, deserialization replaces this
            /// default with null, which GetLatestAsync covers with its own fallback.
            /// </summary>
            [JsonProperty("newsitems")]
            public List<SteamNewsItem> NewsItems { get; set; } = new();
        }

        private sealed class SteamNewsItem
        {
            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("url")]
            public string? Url { get; set; }

            /// <summary>
            /// Publish time in Unix seconds; Map converts it.
            /// </summary>
            [JsonProperty("date")]
            public long Date { get; set; }

            [JsonProperty("contents")]
            public string? Contents { get; set; }
        }

        private readonly uint _appId;
        private readonly HttpClient _http;
        private readonly ILogger<DayZNewsService> _logger;

        public DayZNewsService(HttpClient http, ILogger<DayZNewsService> logger, uint appId)
        {
            _http = http;
            _logger = logger;
            _appId = appId;
        }

        /// <summary>
        /// count and maxLength go straight into the query string, so count=5 asks for five items.
        /// Cancellation, a non-success status, bad JSON, or a date out of range in Map all land in
        /// the catch. Callers therefore always get a list, never an exception, and an empty list
        /// can mean either failure or no news.
        /// </summary>
        public async Task<IReadOnlyList<DayZNewsItem>> GetLatestAsync(
            int count,
            int maxLength,
            CancellationToken ct)
        {
            var url =
                $"https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/" +
                $"?appid={_appId}&count={count}&maxlength={maxLength}&format=json";

            try
            {
                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();

                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var dto = JsonConvert.DeserializeObject<SteamNewsResponse>(json);

                // A null at any step of the path, including a null newsitems array, falls back to
                // an empty list.
                var rawItems = dto?.AppNews?.NewsItems ?? new List<SteamNewsItem>();
                var items = new List<DayZNewsItem>(rawItems.Count);

                foreach (var x in rawItems)
                {
                    var mapped = Map(x);
                    if (mapped is not null)
                        items.Add(mapped);
                }

                return items;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch DayZ news from Steam Web API");
                return Array.Empty<DayZNewsItem>();
            }
        }

        /// <summary>
        /// Returns null for items without a title or link so the caller skips them. The date is the
        /// UTC clock time of the timestamp, because FromUnixTimeSeconds yields a zero offset. The
        /// title is HTML-decoded and trimmed, so "Patch &amp;amp; Fixes " becomes "Patch &amp;
        /// Fixes".
        /// </summary>
        private static DayZNewsItem? Map(SteamNewsItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Title) || string.IsNullOrWhiteSpace(item.Url))
                return null;

            var date = DateTimeOffset.FromUnixTimeSeconds(item.Date).DateTime;

            var rawContent = item.Contents ?? string.Empty;

            var imageUrl = ExtractFirstImageUrl(rawContent);
            var previewText = MakePreviewText(rawContent);

            return new DayZNewsItem
            {
                Title = System.Net.WebUtility.HtmlDecode(item.Title).Trim(),
                Url = item.Url,
                Date = date,
                Description = previewText,
                ImageUrl = imageUrl
            };
        }

        private const string SteamClanImageToken = "{STEAM_CLAN_IMAGE}";
        private const string SteamClanImageBase = "https://clan.akamai.steamstatic.com/images";

        /// <summary>
        /// Tries the three patterns in a fixed order and uses only the first that matches. If that
        /// match's address fails normalization, null is returned without trying the later patterns.
        /// </summary>
        private static string? ExtractFirstImageUrl(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return null;

            var match = ImgSrcRegex.Match(html);
            if (match.Success)
                return NormalizeImageUrl(match.Groups["src"].Value);

            match = BbImgSrcRegex.Match(html);
            if (match.Success)
                return NormalizeImageUrl(match.Groups["src"].Value);

            match = BbImgTagRegex.Match(html);
            if (match.Success)
                return NormalizeImageUrl(match.Groups["src"].Value);

            return null;
        }

        /// <summary>
        /// Decodes entities such as &amp;amp; first so query strings come out intact. It then swaps
        /// the clan-image placeholder for the base constant and prefixes a value starting with //
        /// with https:. Anything that still is not an absolute URI returns null.
        /// </summary>
        private static string? NormalizeImageUrl(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var normalized = System.Net.WebUtility.HtmlDecode(raw).Trim();

            if (normalized.Contains(SteamClanImageToken, StringComparison.Ordinal))
                normalized = normalized.Replace(SteamClanImageToken, SteamClanImageBase, StringComparison.Ordinal);

            if (normalized.StartsWith("//", StringComparison.Ordinal))
                normalized = "https:" + normalized;

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
                return null;

            return uri.ToString();
        }

        /// <summary>
        /// Tags are removed before entities are decoded, so an encoded "&amp;lt;b&amp;gt;" survives
        /// as the visible text "&lt;b&gt;" instead of being stripped. Text longer than 180
        /// characters is cut to 180, trailing spaces are removed and "..." is added, so the result
        /// is at most 183 characters.
        /// </summary>
        private static string MakePreviewText(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            var withoutHtml = HtmlTagRegex.Replace(html, string.Empty);
            var withoutBb = BbCodeRegex.Replace(withoutHtml, string.Empty);

            var decoded = System.Net.WebUtility.HtmlDecode(withoutBb);
            var normalized = WhitespaceRegex.Replace(decoded, " ").Trim();

            const int maxChars = 180;
            if (normalized.Length <= maxChars)
                return normalized;

            return normalized[..maxChars].TrimEnd() + "...";
        }
    }
}
