using System.Text;
using System.Text.RegularExpressions;

namespace DraneLix.DTO;

internal static class WorkshopDescriptionParser
{
    private static readonly Regex HtmlImgSrcRegex = new(
        @"<img[^>]+src\s*=\s*[""'](?<src>[^""']+)[""']", // Native HTML <img src="..."> tags.
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BbImgSrcRegex = new(
        @"\[img\s+src\s*=\s*[""'](?<src>[^""']+)[""']\s*\]", // BBCode [img src="..."].
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BbImgTagRegex = new(
        @"\[img\](?<src>[^\[]+?)\[/img\]", // Classic BBCode [img]url[/img].
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // HTML <img ...> tags (any attributes/order).
    private static readonly Regex HtmlImgTagRegex = new(
        @"<img[^>]*>", // Used when converting description to plain text (strip inline images).
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The match stops at whitespace, brackets, angle brackets and quotes, so it ends before a
    /// closing [/url] or a tag.
    /// </summary>
    private static readonly Regex PlainUrlRegex = new(
        @"(?<url>https?://[^\s\[\]\)<>""']+)", // Fallback for plain http(s) URLs in the body.
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // <a href="..."> in HTML.
    private static readonly Regex HtmlHrefRegex = new(
        @"<a[^>]+href\s*=\s*[""'](?<href>[^""']+)[""']", // Native HTML links (may appear in workshop body).
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // [url]https://...[/url].
    private static readonly Regex BbUrlTagRegex = new(
        @"\[url\](?<url>[^\[]+?)\[/url\]", // Classic BBCode link form with [url]url[/url].
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // [url=https://...]text[/url] (however group is ignored and only URL is taken).
    private static readonly Regex BbUrlEqRegex = new(
        @"\[url\s*=\s*(?<url>[^\]]+)\]", // BBCode [url=https://...] [/url] form where optional.
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // <br> and variations (<br/>, <br />).
    private static readonly Regex HtmlBrRegex = new(
        @"<br\s*/?>", // Turn <br> into a newline before general HTML stripping.
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Closing </p>. Opening <p ...> is handled by the generic <.*?> regex.
    private static readonly Regex HtmlPClosingRegex = new(
        @"</p\s*>", // Turn paragraph end into an empty line for readability.
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lazy match ends each tag at its first '&gt;'. Singleline lets a tag span lines.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new(
        // Strip all remaining HTML tags <...>; multi-line support via Singleline.
        @"<.*?>", // Strip all remaining tags for plain-text output.
        RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex BbCodeRegex = new(
        // Strip simple BBCode [tag], but do not intersect [img ...] since that is already consumed by an earlier pass.
        @"\[[^\]]+\]", // BBCode tags like [b], [/b], [list], [url], etc.
        RegexOptions.Compiled);

    public static IReadOnlyList<string> ExtractImageUrls(string? rawDescription, string? previewImageUrl, int max = 8)
    {
        var results = new List<string>();
        // URLs that differ only in letter case count as one entry; the first spelling seen is
        // kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Adds without the image-extension check; only the preview uses it.
        void TryAddUrl(string? candidate)
        {
            // The cap is checked before any parsing, so once max entries exist every later
            // candidate is ignored. A max of zero or less yields an empty list, without even the
            // preview.
            if (results.Count >= max)
            {
                return;
            }

            var normalized = NormalizeUrl(candidate);
            if (normalized is null)
            {
                return;
            }

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out _))
            {
                return;
            }

            if (seen.Add(normalized))
            {
                results.Add(normalized);
            }
        }

        void TryAddImageUrl(string? candidate)
        {
            if (results.Count >= max)
            {
                return;
            }

            var normalized = NormalizeUrl(candidate);
            if (normalized is null)
            {
                return;
            }

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                return;
            }

            if (!IsLikelyImageUri(uri))
            {
                return;
            }

            if (seen.Add(normalized))
            {
                results.Add(normalized);
            }
        }

        // 1) Important: first the preview image — it must be in the list and in the correct order
        TryAddUrl(previewImageUrl);

        // An empty description still returns the preview, if it was valid.
        if (string.IsNullOrWhiteSpace(rawDescription))
        {
            return results;
        }

        // 2) HTML <img src="...">
        foreach (Match match in HtmlImgSrcRegex.Matches(rawDescription))
        {
            var src = match.Groups["src"].Value;
            TryAddImageUrl(src);
        }

        // 3) BBCode [img src="..."]
        foreach (Match match in BbImgSrcRegex.Matches(rawDescription))
        {
            var src = match.Groups["src"].Value;
            TryAddImageUrl(src);
        }

        // 4) Classic BBCode [img]url[/img]
        foreach (Match match in BbImgTagRegex.Matches(rawDescription))
        {
            var src = match.Groups["src"].Value;
            TryAddImageUrl(src);
        }

        // 5) Fallback: plain http(s) URL that look like image URLs (by extension)
        foreach (Match match in PlainUrlRegex.Matches(rawDescription))
        {
            var url = match.Groups["url"].Value;
            TryAddImageUrl(url);
        }

        return results;
    }

    /// <summary>
    /// Extracts URLs from links in the workshop description: HTML &lt;a href&gt;, BBCode [url] and [url=],
    /// as well as plain http(s) URLs. Image URLs (by extension) and optionally images from the image list
    /// are not included.
    /// </summary>
    public static IReadOnlyList<string> ExtractLinkUrls(string? rawDescription, IReadOnlyList<string>? imageUrlsToExclude = null, int max = 8)
    {
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAddLinkUrl(string? candidate)
        {
            if (results.Count >= max)
            {
                return;
            }

            var normalized = NormalizeUrl(candidate);
            if (normalized is null)
            {
                return;
            }

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                return;
            }

            if (IsLikelyImageUri(uri))
            {
                return;
            }

            // The comparison is against the normalized form, so the exclusion list should hold
            // normalized URLs, such as the output of ExtractImageUrls.
            if (imageUrlsToExclude is not null && imageUrlsToExclude.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            if (seen.Add(normalized))
            {
                results.Add(normalized);
            }
        }

        if (string.IsNullOrWhiteSpace(rawDescription))
        {
            return results;
        }

        // 1) HTML <a href="...">
        foreach (Match match in HtmlHrefRegex.Matches(rawDescription))
        {
            var href = match.Groups["href"].Value;
            TryAddLinkUrl(href);
        }

        // 2) BBCode [url]https://...[/url]
        foreach (Match match in BbUrlTagRegex.Matches(rawDescription))
        {
            var url = match.Groups["url"].Value;
            TryAddLinkUrl(url);
        }

        // 3) BBCode [url=https://...]
        foreach (Match match in BbUrlEqRegex.Matches(rawDescription))
        {
            var url = match.Groups["url"].Value;
            TryAddLinkUrl(url);
        }

        // 4) Plain http(s) URLs
        foreach (Match match in PlainUrlRegex.Matches(rawDescription))
        {
            var url = match.Groups["url"].Value;
            TryAddLinkUrl(url);
        }

        return results;
    }

    /// <summary>
    /// Converts complex description to plain text:
    /// removes HTML/BBCode tags, removes embedded images and their URLs,
    /// preserves basic line breaks.
    /// </summary>
    public static string ToPlainText(string? rawDescription, IReadOnlyList<string>? imageUrlsToRemove = null)
    {
        if (string.IsNullOrWhiteSpace(rawDescription))
        {
            return string.Empty;
        }

        var text = rawDescription;

        // 1) Normalize line endings and <br> into newlines, strip HTML-related parts.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // 1.1) <br> -> newline (before removing all tags).
        text = HtmlBrRegex.Replace(text, "\n");

        // 1.2) closing </p> -> double newline, opening <p ...> removed with all tags via HtmlTagRegex.
        text = HtmlPClosingRegex.Replace(text, "\n\n");

        // 1.3) remove all HTML <img> tags (any attributes/formatting).
        text = HtmlImgTagRegex.Replace(text, string.Empty);

        // 1.4) BBCode [img]url[/img] and [img src="..."] tags entirely.
        text = BbImgTagRegex.Replace(text, string.Empty);
        text = BbImgSrcRegex.Replace(text, string.Empty);

        // Image tags are removed whole above. If this tag pass and BbCodeRegex ran first, only the
        // brackets would go and the bare image URL would stay in the text.
        text = HtmlTagRegex.Replace(text, string.Empty);
        // This drops any bracketed text, including [url=...] targets. The text between [url] and
        // [/url] is not a tag, so it stays.
        text = BbCodeRegex.Replace(text, string.Empty);

        // 2) Decode HTML entities (&nbsp;, &amp;, etc.).
        text = System.Net.WebUtility.HtmlDecode(text);

        // 3) Remove image URLs that were already extracted (to avoid duplicating in plain text).
        if (imageUrlsToRemove is not null)
        {
            foreach (var url in imageUrlsToRemove)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                // This runs after entity decoding, so an &amp; in the body matches the decoded
                // URLs that NormalizeUrl produces.
                text = text.Replace(url, string.Empty, StringComparison.OrdinalIgnoreCase);
            }
        }

        // 4) Clean up remaining whitespace / duplicate line breaks while preserving structure.
        text = NormalizeWhitespacePreservingNewlines(text);

        return text;
    }

    /// <summary>
    /// Wraps text by words so the same word is not split across lines (unlike character-based wrapping).
    /// Existing line breaks are preserved.
    /// </summary>
    public static string WrapByWords(string? text, int maxLineLength)
    {
        if (string.IsNullOrWhiteSpace(text) || maxLineLength <= 0)
        {
            // Whitespace-only text is returned unchanged, not wrapped.
            return text ?? string.Empty;
        }

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var result = new List<string>(lines.Length);

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                result.Add(string.Empty);
                continue;
            }

            // Only spaces separate words; tabs stay inside a word.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var current = new StringBuilder();

            foreach (var word in words)
            {
                if (current.Length == 0)
                {
                    current.Append(word);
                    continue;
                }

                // The 1 is the joining space. For example, "abc" plus "de" gives 3 + 1 + 2 = 6,
                // which fits a limit of 6. A single word longer than the limit is never split and
                // takes a line of its own.
                var len = current.Length + 1 + word.Length;
                if (len <= maxLineLength)
                {
                    current.Append(' ').Append(word);
                }
                else
                {
                    result.Add(current.ToString());
                    current.Clear();
                    current.Append(word);
                }
            }

            if (current.Length > 0)
            {
                result.Add(current.ToString());
            }
        }

        // Blank lines are trimmed only at the ends; blank lines between paragraphs stay.
        while (result.Count > 0 && result[0].Length == 0)
        {
            result.RemoveAt(0);
        }

        while (result.Count > 0 && result[^1].Length == 0)
        {
            result.RemoveAt(result.Count - 1);
        }

        return string.Join(Environment.NewLine, result);
    }

    private static string NormalizeWhitespacePreservingNewlines(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var lines = text
            .Split('\n');

        var normalized = new List<string>(lines.Length);
        // Starting as true drops leading blank lines. A run of blank lines collapses to one.
        var lastWasEmpty = true;

        foreach (var rawLine in lines)
        {
            // Trim trailing/leading whitespace on each line.
            var line = rawLine.Trim();

            if (line.Length == 0)
            {
                if (!lastWasEmpty)
                {
                    normalized.Add(string.Empty);
                }

                lastWasEmpty = true;
                continue;
            }

            normalized.Add(line);
            lastWasEmpty = false;
        }

        // Remove trailing empty lines.
        while (normalized.Count > 0 && normalized[^1].Length == 0)
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        // A join of zero lines gives an empty string.
        return string.Join(Environment.NewLine, normalized).Trim();
    }

    private static string? NormalizeUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Steam can encode & as &amp; in HTML/BBCode; decode for correct URL and comparison.
        var url = System.Net.WebUtility.HtmlDecode(raw).Trim();

        // Decoding can turn &quot; into a real quote, so quotes are trimmed after HtmlDecode.
        url = url.Trim('"', '\'');

        // For //host/path add https:
        if (url.StartsWith("//", StringComparison.Ordinal))
        {
            url = "https:" + url;
        }

        // Remove trailing punctuation/BBCode characters:
        // ")" "," "." ":" ";" "\"" "'" "]" ">"
        while (url.Length > 0 && IsTrailingPunctuation(url[^1]))
        {
            url = url[..^1];
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only http and https pass; an absolute URL with any other scheme gives null.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The Uri's string form is what callers dedupe, compare and return.
        return uri.ToString();
    }

    private static bool IsTrailingPunctuation(char c) =>
        c is '"' or '\'' or ')' or ',' or '.' or ':' or ';' or '>' or ']';

    private static bool IsLikelyImageUri(Uri uri)
    {
        // AbsolutePath leaves out the query, so "a.png?size=1" still counts as an image.
        var path = uri.AbsolutePath;
        return path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
    }
}
