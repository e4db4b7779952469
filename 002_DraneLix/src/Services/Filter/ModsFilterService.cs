/*
 * Decides which workshop mods pass a mods filter. Filter can first narrow the list with a Lucene
 * text search on PublishedFileId, then applies IsMatch to each remaining mod. Within one checkbox
 * group, any checked option is enough; across groups, every active group must pass. A group with
 * nothing checked is ignored.
 */
using DraneLix.DTO;

namespace DraneLix.Services.Filter;

public class ModsFilterService : IModsFilterService
{
    private readonly LuceneModsIndexService _luceneModsIndexService;

    public ModsFilterService(LuceneModsIndexService luceneModsIndexService)
    {
        _luceneModsIndexService = luceneModsIndexService;
    }

    public bool IsMatch(WorkshopItem mod, ModsFilter filter, DateTime now)
    {
        var hasAnyStatus = filter.StatusLoading
                           || filter.StatusWaitingUpdate
                           || filter.StatusError
                           || filter.StatusInstalled;

        var hasAnySize = filter.SizeUpTo1Mb
                         || filter.SizeUpTo10Mb
                         || filter.SizeUpTo100Mb
                         || filter.SizeUpTo1000Mb
                         || filter.SizeOver1000Mb;

        var hasAnyUpdate = filter.UpdatedLast1D
                           || filter.UpdatedLast7D
                           || filter.UpdatedLast30D
                           || filter.UpdatedThisYear;

        var selectedTags = filter.GetSelectedTags();
        var hasAnyTags = selectedTags.Count > 0;

        if (hasAnyStatus)
        {
            // An error means the mod is subscribed but neither installed nor downloading.
            var hasError = mod.IsSubscribed && !mod.IsInstalled && !mod.IsDownloading;
            var modMatches =
                (filter.StatusLoading && mod.IsDownloading) ||
                (filter.StatusWaitingUpdate && mod.IsOutdated) ||
                (filter.StatusError && hasError) ||
                (filter.StatusInstalled && mod.IsInstalled);

            if (!modMatches)
                return false;
        }

        if (hasAnySize)
        {
            var size = mod.FileSize;
            // Limits are binary megabytes (1 MiB = 1,048,576 bytes, and "1000 Mb" = 1000 × 1 MiB).
            // They are cumulative, so a 5 MiB mod matches the 10, 100 and 1000 MB options.
            var sizeMatches =
                (filter.SizeUpTo1Mb && size <= 1_048_576L) ||
                (filter.SizeUpTo10Mb && size <= 10_485_760L) ||
                (filter.SizeUpTo100Mb && size <= 104_857_600L) ||
                (filter.SizeUpTo1000Mb && size <= 1_048_576_000L) ||
                (filter.SizeOver1000Mb && size > 1_048_576_000L);

            if (!sizeMatches)
                return false;
        }

        if (hasAnyUpdate)
        {
            var updated = mod.TimeUpdated;
            // The day windows are measured back from now, while "this year" compares calendar
            // years. On January 2, the 30-day window reaches into the previous year, but "this
            // year" does not.
            var updateMatches =
                (filter.UpdatedLast1D && updated >= now.AddDays(-1)) ||
                (filter.UpdatedLast7D && updated >= now.AddDays(-7)) ||
                (filter.UpdatedLast30D && updated >= now.AddDays(-30)) ||
                (filter.UpdatedThisYear && updated.Year == now.Year);

            if (!updateMatches)
                return false;
        }

        if (hasAnyTags && !HasAnyTag(mod, selectedTags))
            return false;

        return true;
    }

    public List<WorkshopItem> Filter(List<WorkshopItem> allMods, ModsFilter filter)
    {
        IEnumerable<WorkshopItem> query;

        if (!string.IsNullOrEmpty(filter.FilterText))
        {
            // The hit limit is the index's default, not this list's count: the grid filters in
            // chunks, and a chunk-sized limit would cut off matches of later chunks.
            var foundIds = _luceneModsIndexService.Search(filter.FilterText);
            // Materialized once so the mod list is not rescanned against the hits for every later
            // pass.
            query = allMods.Where(x => foundIds.Contains(x.PublishedFileId)).ToList();
        }
        else
        {
            query = allMods;
        }

        // Captured once so every mod is judged against the same instant.
        var now = DateTime.Now;

        return query.Where(m => IsMatch(m, filter, now)).ToList();
    }

    /// <summary>
    /// Returns true on the first case-insensitive overlap between the mod's tags and the selected
    /// ones. A mod with no tags never passes while tags are selected.
    /// </summary>
    private static bool HasAnyTag(WorkshopItem mod, List<string> selectedTags)
    {
        var modTags = GetTags(mod);
        if (modTags.Count == 0)
            return false;

        for (var i = 0; i < selectedTags.Count; i++)
        {
            var selectedTag = selectedTags[i];
            for (var j = 0; j < modTags.Count; j++)
                if (string.Equals(modTags[j], selectedTag, StringComparison.OrdinalIgnoreCase))
                    return true;
        }

        return false;
    }

    private static List<string> GetTags(WorkshopItem mod)
    {
        if (mod.Tags == null)
            return new List<string>();

        // Returns an existing list as is instead of copying it; callers only read it.
        if (mod.Tags is List<string> asList)
            return asList;

        return mod.Tags.ToList();
    }
}
