/*
 * Keeps the mod list filter as observable flags, text and selectable tags, so views bound to it
 * see each change. UpdateAvailableTags rebuilds the tag list from given tags and keeps existing
 * ticks. GetSelectedTags reads the ticked names back. Reset sets every flag to false, empties the
 * text and unticks every tag.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.Utils;

namespace DraneLix.DTO;

public partial class ModsFilter : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field here yields a public property, such as SizeOver1000Mb, that
    /// raises PropertyChanged only when its value changes; all flags start false.
    /// </summary>
    [ObservableProperty] private bool _sizeOver1000Mb;

    [ObservableProperty] private bool _sizeUpTo1000Mb;

    [ObservableProperty] private bool _sizeUpTo100Mb;

    [ObservableProperty] private bool _sizeUpTo10Mb;

    [ObservableProperty] private bool _sizeUpTo1Mb;

    [ObservableProperty] private bool _statusError;

    [ObservableProperty] private bool _statusInstalled;

    [ObservableProperty] private bool _statusLoading;

    [ObservableProperty] private bool _statusWaitingUpdate;

    [ObservableProperty] private bool _updatedLast1D;

    [ObservableProperty] private bool _updatedLast30D;

    [ObservableProperty] private bool _updatedLast7D;

    [ObservableProperty] private bool _updatedThisYear;

    public ModsFilter()
    {
        // Created here so that GetSelectedTags and Reset work on an empty list before any tags
        // arrive.
        AvailableTags = new BulkObservableCollection<FilterItem>();
    }

    public BulkObservableCollection<FilterItem> AvailableTags { get; set; }
    
    /// <summary>
    /// Starts null; Reset sets it to the empty string.
    /// </summary>
    [ObservableProperty] private string _filterText;

    /// <summary>
    /// Returns the ticked names in list order as a new list, which is empty when nothing is ticked.
    /// </summary>
    public List<string> GetSelectedTags()
    {
        return AvailableTags.Where(t => t.IsSelected).Select(t => t.Name).ToList();
    }

    /// <summary>
    /// Lists the given tags once each, ignoring case, in name order; a ticked tag that is still
    /// listed stays ticked. Ticking or unticking a tag raises AvailableTags, so the list is
    /// filtered again.
    /// </summary>
    public void UpdateAvailableTags(IEnumerable<string> tags)
    {
        // Read before the list is replaced, because the old items hold the ticks.
        var selected = GetSelectedTags();
        // For tags pvp, PvP and Base with PVP ticked, Distinct keeps pvp, Order gives Base then
        // pvp, and pvp comes back ticked.
        AvailableTags.ClearAndAddRange(tags
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(t => new FilterItem(t, selected.Contains(t, StringComparer.OrdinalIgnoreCase),
                onSelectionChanged: () => OnPropertyChanged(nameof(AvailableTags)))));
    }

    public void Reset()
    {
        FilterText = string.Empty;

        StatusLoading = false;
        StatusWaitingUpdate = false;
        StatusError = false;
        StatusInstalled = false;

        SizeUpTo1Mb = false;
        SizeUpTo10Mb = false;
        SizeUpTo100Mb = false;
        SizeUpTo1000Mb = false;
        SizeOver1000Mb = false;

        UpdatedLast1D = false;
        UpdatedLast7D = false;
        UpdatedLast30D = false;
        UpdatedThisYear = false;

        foreach (var tag in AvailableTags) tag.IsSelected = false;
    }
}
