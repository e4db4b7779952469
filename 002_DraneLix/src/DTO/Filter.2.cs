/*
 * Holds a server filter's state: free text, a selected map and region, boolean flags, and lists of
 * selectable map and region items. The Update methods merge incoming names into those lists
 * without removing entries. Reset returns every filter to its default, and HasActiveFilters
 * reports whether any filter differs from that default. Generated observable properties and
 * OnFilterItemChanged raise change notifications for bound views.
 */
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using DraneLix.Utils;

namespace DraneLix.DTO;

public partial class Filter : ObservableObject
{
	/// <summary>
	/// Plain auto-property: changing it raises no notification, and neither Reset nor
	/// HasActiveFilters touches it.
	/// </summary>
	public int MaxPing { get; set; } = 100;

	public BulkObservableCollection<FilterItem> AvailableMaps { get; set; }

	public BulkObservableCollection<FilterItem> AvailableRegions { get; set; }

	public Filter()
	{
		AvailableMaps = [];
		AvailableRegions = [];
	}

	private void AvailableRegionsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		OnPropertyChanged(nameof(AvailableRegionsOnCollectionChanged));
	}

	private void AvailableMapsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		OnPropertyChanged(nameof(AvailableMapsOnCollectionChanged));
	}

	public List<string> GetSelectedMaps()
	{
		return AvailableMaps.Where(m => m.IsSelected).Select(m => m.Name).ToList();
	}

	public List<string> GetSelectedRegions()
	{
		return AvailableRegions.Where(r => r.IsSelected).Select(r => r.Name).ToList();
	}

	public void UpdateAvailableMaps(IEnumerable<string> maps)
	{
		var existingSelections = GetSelectedMaps();

		// Blank names are dropped, duplicates collapsed and the rest sorted. Names already in the
		// list are skipped, so existing items keep their own selection and nothing is removed.
		// Example: if the list holds Alpha and the input is Beta, blank, Alpha, Beta, filtering
		// gives Alpha, Beta, and only Beta is added.
		var newMaps = maps.Where(m => !string.IsNullOrWhiteSpace(m))
			.Distinct()
			.OrderBy(m => m);

		var itemsToAdd = new HashSet<FilterItem>();

		foreach (var mapName in newMaps)
		{
			bool isSelected = existingSelections.Contains(mapName);
			var mapItem = new FilterItem(mapName, isSelected, OnFilterItemChanged);

			// Only add if it doesn't already exist
			if (AvailableMaps.All(m => m.Name != mapItem.Name))
			{
				itemsToAdd.Add(mapItem);
			}
		}

		AvailableMaps.AddRange(itemsToAdd);
	}

	/// <summary>
	/// Same merge as UpdateAvailableMaps, applied to region names.
	/// </summary>
	public void UpdateAvailableRegions(IEnumerable<string> regions)
	{
		var existingRegionSelections = GetSelectedRegions();

		var newRegions = regions.Where(r => !string.IsNullOrWhiteSpace(r))
			.Distinct()
			.OrderBy(r => r);

		var itemsToAdd = new HashSet<FilterItem>();

		foreach (var s in newRegions)
		{
			bool isSelected = existingRegionSelections.Contains(s);

			var mapItem = new FilterItem(s, isSelected, OnFilterItemChanged);

			// Only add if it doesn't already exist
			if (AvailableRegions.All(m => m.Name != mapItem.Name))
			{
				itemsToAdd.Add(mapItem);
			}
		}

		AvailableRegions.AddRange(itemsToAdd);
	}

	/// <summary>
	/// Raises notifications for both collection properties whichever item changed, so bindings
	/// re-read both lists.
	/// </summary>
	private void OnFilterItemChanged()
	{
		OnPropertyChanged(nameof(AvailableMaps));
		OnPropertyChanged(nameof(AvailableRegions));
	}

	public void Reset()
	{
		FilterText = string.Empty;
		// These sentinel strings must match the field defaults below and the checks in
		// HasActiveFilters, or a reset filter would still count as active.
		SelectedMap = "All Maps";
		SelectedRegion = "All Regions";

		// Reset all map selections
		foreach (var map in AvailableMaps)
		{
			map.IsSelected = false;
		}

		// Reset all region selections
		foreach (var region in AvailableRegions)
		{
			region.IsSelected = false;
		}

		Favourite = false;
		Joined = false;
		Password = false;
		Modded = false;
		Offline = false;
		FirstPerson = false;
		ThirdPerson = false;
		NotFull = false;
		LowPing = false;
		AntiCheat = false;
	}

	public bool HasActiveFilters()
	{
		// True when any filter differs from the state Reset leaves; MaxPing is not considered.
		return !string.IsNullOrWhiteSpace(FilterText) ||
			   SelectedMap != "All Maps" ||
			   SelectedRegion != "All Regions" ||
			   GetSelectedMaps().Any() ||
			   GetSelectedRegions().Any() ||
			   Favourite ||
			   Joined ||
			   Password ||
			   Modded ||
			   Offline ||
			   FirstPerson ||
			   ThirdPerson ||
			   NotFull ||
			   LowPing ||
			   AntiCheat;
	}

	/// <summary>
	/// The toolkit generates a public property for each field below that raises PropertyChanged
	/// when its value changes.
	/// </summary>
	[ObservableProperty]
	private bool _antiCheat;

	[ObservableProperty]
	private bool _favourite;

	[ObservableProperty]
	private string _filterText = string.Empty;

	[ObservableProperty]
	private bool _firstPerson;

	[ObservableProperty]
	private bool _joined;

	[ObservableProperty]
	private bool _lowPing;

	[ObservableProperty]
	private bool _modded;

	[ObservableProperty]
	private bool _notFull;

	[ObservableProperty]
	private bool _offline;

	[ObservableProperty]
	private bool _password;

	[ObservableProperty]
	private string _selectedMap = "All Maps";

	[ObservableProperty]
	private string _selectedRegion = "All Regions";

	[ObservableProperty]
	private bool _thirdPerson;
}
