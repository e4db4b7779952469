/*
 * Holds the server-list filter state for binding: search text, three dropdown values defaulting to
 * "All …" strings, boolean toggles, and three lists of checkable named items with counts. Callers
 * push fresh (name, count) tallies through the Update methods, which merge them into the lists in
 * place. Checkbox changes on items come back as notifications for all three lists. Reset and
 * HasActiveFilters share the same defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.Utils;

namespace DraneLix.DTO;

public partial class Filter : ObservableObject
{
    /// <summary>
    /// The lists start empty and are filled by the Update methods.
    /// </summary>
    public Filter()
    {
        AvailableMaps = new BulkObservableCollection<FilterItem>();
        AvailableRegions = new BulkObservableCollection<FilterItem>();
        AvailableVersions = new BulkObservableCollection<FilterItem>();
    }

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property, such as FilterText, that
    /// raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] 
    private string _filterText = string.Empty;

    [ObservableProperty] 
    private string _selectedMap = "All Maps";

    [ObservableProperty] 
    private string _selectedRegion = "All Regions";

    [ObservableProperty] 
    private string _selectedVersion = "All Versions";

    [ObservableProperty] 
    private bool _favourite;

    [ObservableProperty] 
    private bool _joined;

    [ObservableProperty] 
    private bool _password;

    [ObservableProperty] 
    private bool _modded;

    [ObservableProperty] 
    private bool _online;

    [ObservableProperty] 
    private bool _firstPerson;

    [ObservableProperty] 
    private bool _thirdPerson;

    [ObservableProperty] 
    private bool _official;

    [ObservableProperty] 
    private bool _notFull;

    [ObservableProperty] 
    private bool _lowPing;

    [ObservableProperty] 
    private bool _antiCheat;

    /// <summary>
    /// Plain property, not reset by Reset and not checked by HasActiveFilters.
    /// </summary>
    public int MaxPing { get; set; } = 100;

    public BulkObservableCollection<FilterItem> AvailableMaps { get; set; }
    
    public BulkObservableCollection<FilterItem> AvailableRegions { get; set; }
    
    public BulkObservableCollection<FilterItem> AvailableVersions { get; set; }

    private void AvailableRegionsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(AvailableRegionsOnCollectionChanged));
    }

    private void AvailableMapsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(AvailableMapsOnCollectionChanged));
    }

    /// <summary>
    /// Checked names in list order, or an empty list when none are checked; the region and version
    /// variants match.
    /// </summary>
    public List<string> GetSelectedMaps()
    {
        return AvailableMaps
            .Where(m => m.IsSelected)
            .Select(m => m.Name)
            .ToList();
    }

    public List<string> GetSelectedRegions()
    {
        return AvailableRegions
            .Where(r => r.IsSelected)
            .Select(r => r.Name)
            .ToList();
    }

    public List<string> GetSelectedVersions()
    {
        return AvailableVersions
            .Where(v => v.IsSelected)
            .Select(v => v.Name)
            .ToList();
    }

    public void UpdateAvailableMaps(IEnumerable<(string Name, int Count)> maps)
    {
        UpdateAvailableItems(AvailableMaps, maps, GetSelectedMaps());
    }

    public void UpdateAvailableRegions(IEnumerable<(string Name, int Count)> regions)
    {
        UpdateAvailableItems(AvailableRegions, regions, GetSelectedRegions());
    }

    public void UpdateAvailableVersions(IEnumerable<(string Name, int Count)> versions)
    {
        UpdateAvailableItems(AvailableVersions, versions, GetSelectedVersions());
    }

    /// <summary>
    /// Merges in place rather than clearing, so kept items retain their IsSelected state. Example:
    /// target [Alpha(5, checked), Beta(2)] with tallies [("alpha",7),("Gamma",1)] ends as [Alpha(7,
    /// checked), Gamma(1)].
    /// </summary>
    private void UpdateAvailableItems(
        BulkObservableCollection<FilterItem> target,
        IEnumerable<(string Name, int Count)> items,
        List<string> selectedNames)
    {
        // Case-insensitive keys collapse names that differ only in case, with the last tally
        // winning. Blank names are skipped, and negative counts are clamped to 0.
        var desired = new Dictionary<string, (string Name, int Count)>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
                continue;

            desired[item.Name] = (item.Name, Math.Max(0, item.Count));
        }

        // Removing first means the loops below see only the items that are still wanted. Null
        // entries go too.
        target.RemoveWhere(existing => existing is null || !desired.ContainsKey(existing.Name));

        // Kept items keep their original name casing; only the count changes.
        foreach (var existing in target)
        {
            if (existing is not null && desired.TryGetValue(existing.Name, out var updated))
            {
                existing.Count = updated.Count;
            }
        }

        var existingNames = new HashSet<string>(target.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        var newItems = new List<FilterItem>();

        // New items are appended after the survivors in case-insensitive name order, so the whole
        // list is not re-sorted.
        foreach (var it in desired.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (existingNames.Contains(it.Name))
                continue;

            var shouldSelect = selectedNames.Contains(it.Name, StringComparer.OrdinalIgnoreCase);
            // Each new item receives OnFilterItemChanged.
            newItems.Add(new FilterItem(it.Name, shouldSelect, it.Count, OnFilterItemChanged));
        }

        if (newItems.Count > 0)
        {
            target.AddRange(newItems);
        }
    }

    /// <summary>
    /// The parameterless callback does not say which list changed, so all three are announced.
    /// </summary>
    private void OnFilterItemChanged()
    {
        OnPropertyChanged(nameof(AvailableMaps));
        OnPropertyChanged(nameof(AvailableRegions));
        OnPropertyChanged(nameof(AvailableVersions));
    }

    /// <summary>
    /// Unchecks every item but leaves the lists, their counts and MaxPing untouched.
    /// </summary>
    public void Reset()
    {
        FilterText = string.Empty;
        SelectedMap = "All Maps";
        SelectedRegion = "All Regions";
        SelectedVersion = "All Versions";

        foreach (var map in AvailableMaps)
            map.IsSelected = false;
        
        foreach (var region in AvailableRegions)
            region.IsSelected = false;
        
        foreach (var version in AvailableVersions)
            version.IsSelected = false;
        
        Favourite = false;
        Joined = false;
        Password = false;
        Modded = false;
        Online = false;
        FirstPerson = false;
        ThirdPerson = false;
        Official = false;
        NotFull = false;
        LowPing = false;
        AntiCheat = false;
    }

    /// <summary>
    /// True when anything differs from Reset's defaults: non-blank text, a dropdown off its "All …"
    /// value, any checked item, or any toggle that is on.
    /// </summary>
    public bool HasActiveFilters()
    {
        return !string.IsNullOrWhiteSpace(FilterText) ||
               SelectedMap != "All Maps" ||
               SelectedRegion != "All Regions" ||
               SelectedVersion != "All Versions" ||
               GetSelectedMaps().Any() ||
               GetSelectedRegions().Any() ||
               GetSelectedVersions().Any() ||
               Favourite || Joined || Password || Modded || 
               Online || FirstPerson || ThirdPerson || 
               Official || NotFull || LowPing || AntiCheat;
    }
}
