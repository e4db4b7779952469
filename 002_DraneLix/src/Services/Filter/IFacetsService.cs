/*
 * Contract that computes facet results from servers, favorites, history and the current filter.
 */
using DraneLix.DTO;
using System.Collections.Generic;

namespace DraneLix.Services.Filter;

public interface IFacetsService
{
    FacetsResult Compute(
        IReadOnlyList<DayZServer> servers,
        IReadOnlyCollection<string> favorites,
        IReadOnlyCollection<string> history,
        DTO.Filter filter);
}
