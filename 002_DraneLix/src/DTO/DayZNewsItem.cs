/*
 * Init-only data for one news entry; strings default to empty, except the image link, which may be
 * null.
 */
namespace DraneLix.DTO;

public sealed class DayZNewsItem
{
    public string Title { get; init; } = string.Empty;
    public DateTime Date { get; init; }
    public string Url { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? ImageUrl { get; init; }
}
