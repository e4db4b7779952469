/*
 * Splits map filter items into a popular list and an alphabetical list of the remaining maps,
 * after dropping items with blank names. The popular list holds up to popularTake items with Count
 * above zero, ordered by Count descending with ties broken by name, ignoring case. With
 * popularTake 0, every valid map goes into the second list.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Filter;

public sealed class MapGroupingService : IMapGroupingService
{
    public MapGroupingResult GroupMaps(IEnumerable<FilterItem> maps, int popularTake)
    {
        if (maps == null)
            throw new ArgumentNullException(nameof(maps));
        if (popularTake < 0)
            throw new ArgumentOutOfRangeException(nameof(popularTake));

        var valid = maps.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
        if (valid.Count == 0)
            return new MapGroupingResult(Array.Empty<FilterItem>(), Array.Empty<FilterItem>());

        var popularList = valid
            .OrderByDescending(m => m.Count)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Where(m => m.Count > 0)
            .Take(popularTake)
            .ToList();

        // Membership uses FilterItem equality, so any item equal to a popular one is excluded from
        // the second list.
        var popularSet = new HashSet<FilterItem>(popularList);
        var allList = valid
            .Where(m => !popularSet.Contains(m))
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new MapGroupingResult(popularList, allList);
    }
}
