/*
 * Contract that checks one server against a filter, given sets of favorite and history strings.
 */
using DraneLix.DTO;
using System.Collections.Generic;

namespace DraneLix.Services.Filter;

public interface IServerFilterMatcher
{
    bool Matches(
        DayZServer server,
        HashSet<string> favorites,
        HashSet<string> history,
        DTO.Filter filter);
}
