/*
 * Contract that matches one mod against a filter at a given time, or filters a whole list.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Filter;

public interface IModsFilterService
{
    bool IsMatch(WorkshopItem mod, ModsFilter filter, DateTime now);
    List<WorkshopItem> Filter(List<WorkshopItem> allMods, ModsFilter filter);
}
