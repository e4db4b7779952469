using DraneLix.DTO;
using System.Collections.Generic;

namespace DraneLix.Services.Filter
{
    /// <summary>
    /// Result of grouping map facet items into popular and other categories.
    /// </summary>
    /// <param name="Popular">Recommended/core maps that always show at top</param>
    /// <param name="Other">Remaining rare maps</param>
    public sealed record MapGroupingResult(
        IReadOnlyList<FilterItem> Popular,
        IReadOnlyList<FilterItem> Other
    );
}
