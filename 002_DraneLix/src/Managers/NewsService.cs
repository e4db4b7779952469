/*
 * Wraps the news service so callers get a result object instead of exceptions: fetched items are
 * returned, while an empty fetch or any thrown error yields a "Failed to load news" message.
 */
using DraneLix.DTO;
using DraneLix.Services;
using Microsoft.Extensions.Logging;

namespace DraneLix.Managers;

public sealed class NewsManager : INewsManager
{
    private readonly DayZNewsService _dayZNewsService;
    private readonly ILogger<NewsManager> _logger;

    public NewsManager(DayZNewsService dayZNewsService, ILogger<NewsManager> logger)
    {
        _dayZNewsService = dayZNewsService;
        _logger = logger;
    }

    /// <summary>
    /// Loads the latest news items for the specified count.
    /// </summary>
    public async Task<NewsLoadResult> LoadLatestAsync(int count)
    {
        try
        {
            // The fetch uses CancellationToken.None, so the caller cannot cancel it.
            var items = (await _dayZNewsService.GetLatestAsync(count, 0, CancellationToken.None)).ToList();

            if (items.Count == 0)
                return new NewsLoadResult(items, "Failed to load news");

            return new NewsLoadResult(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load DayZ news");
            return new NewsLoadResult([], "Failed to load news");
        }
    }
}

/// <summary>
/// Error is null on success; when it is set, Items is empty.
/// </summary>
public sealed record NewsLoadResult(IReadOnlyList<DayZNewsItem> Items, string? Error = null);
