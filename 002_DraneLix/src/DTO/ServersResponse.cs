/*
 * One page of fetched servers, whether another page follows, and the current page and page count.
 */
namespace DraneLix.DTO;

public class ServersResponse(List<DayZServer> servers, bool hasNext, int page, int totalPages)
{
    public List<DayZServer> Servers { get; } = servers;
    public bool HasNext { get; } = hasNext;
    public int Page { get; } = page;
    public int TotalPages { get; } = totalPages;
}
