/*
 * Runs ModsFilterService with a LuceneModsIndexService: text search through the index, status and
 * size checkboxes, and tag filters built from the tags of the listed mods. Filter takes one chunk
 * of items and returns the ones that pass. The index holds all mods, while each call sees only
 * part of them.
 */
using DraneLix.DTO;
using DraneLix.Services.Filter;

namespace DraneLix.Tests;

/// <summary>
/// Mod search and filters as the mods grid runs them: the manager indexes the Workshop mods, and
/// the grid filters the list in chunks.
/// </summary>
public class ModsFilterTests
{
    [Fact]
    public void SearchFindsAModByAWordOfItsTitleInAnyChunk()
    {
        using var index = new LuceneModsIndexService();
        WorkshopItem[] mods =
        [
            new() { PublishedFileId = 1, Title = "DayZ Expansion Core" },
            new() { PublishedFileId = 2, Title = "Community Framework" },
            new() { PublishedFileId = 3, Title = "DayZ Expansion Vehicles" },
        ];
        // The index is built from all three mods once, before any chunk is filtered.
        index.IndexMods([.. mods]);
        var filter = new ModsFilter { FilterText = "expansion" };
        var service = new ModsFilterService(index);

        // "expansion" matches "Expansion" in the titles. The chunk of mods 0 and 1 returns only
        // mod 0, and mod 2 is found when it is filtered alone.
        Assert.Equal([mods[0]], service.Filter([mods[0], mods[1]], filter));
        Assert.Equal([mods[2]], service.Filter([mods[2]], filter));
    }

    [Fact]
    public void FiltersByStatusAndSize()
    {
        WorkshopItem smallInstalled = new() { PublishedFileId = 1, IsSubscribed = true, IsInstalled = true, FileSize = 500_000 };
        WorkshopItem bigInstalled = new() { PublishedFileId = 2, IsSubscribed = true, IsInstalled = true, FileSize = 2_000_000_000 };
        WorkshopItem downloading = new() { PublishedFileId = 3, IsSubscribed = true, IsDownloading = true, FileSize = 5_000_000 };
        WorkshopItem failed = new() { PublishedFileId = 4, IsSubscribed = true, FileSize = 1_000 };
        using var index = new LuceneModsIndexService();
        // Traced: smallInstalled is installed and 500 KB. bigInstalled is installed but 2 GB, over
        // 10 MB. downloading is 5 MB and counts as loading. failed is small but neither installed
        // nor downloading, so two items pass.
        var filter = new ModsFilter { StatusInstalled = true, StatusLoading = true, SizeUpTo10Mb = true };

        var shown = new ModsFilterService(index).Filter([smallInstalled, bigInstalled, downloading, failed], filter);

        Assert.Equal([smallInstalled, downloading], shown);
    }

    [Fact]
    public void TagsOfTheListedModsAreOfferedAndATickedTagFiltersTheListAgain()
    {
        WorkshopItem map = new() { PublishedFileId = 1, Tags = ["Map", "Mod"] };
        WorkshopItem weapons = new() { PublishedFileId = 2, Tags = ["Weapons", "mod"] };
        var filter = new ModsFilter();
        // Tags are gathered from all listed mods. "Mod" and "mod" become one entry, keeping the
        // first spelling, so three names remain.
        filter.UpdateAvailableTags(new[] { map, weapons }.SelectMany(m => m.Tags));
        Assert.Equal(["Map", "Mod", "Weapons"], filter.AvailableTags.Select(t => t.Name));

        var changed = new List<string?>();
        filter.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        filter.AvailableTags[2].IsSelected = true;
        using var index = new LuceneModsIndexService();

        // Ticking a tag raises exactly one PropertyChanged on the filter, naming AvailableTags.
        Assert.Equal([nameof(ModsFilter.AvailableTags)], changed);
        Assert.Equal([weapons], new ModsFilterService(index).Filter([map, weapons], filter));
        // Rebuilding the list keeps the tick on Weapons, since Weapons is still offered.
        filter.UpdateAvailableTags(["Weapons", "Map"]);
        Assert.Equal(["Weapons"], filter.GetSelectedTags());
    }
}
