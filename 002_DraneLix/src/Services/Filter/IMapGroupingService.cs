/*
 * Contract that groups map filter items, with popularTake passed as a count.
 */
using DraneLix.DTO;
using System.Collections.Generic;

namespace DraneLix.Services.Filter;

public interface IMapGroupingService
{
    MapGroupingResult GroupMaps(IEnumerable<FilterItem> maps, int popularTake);
}
