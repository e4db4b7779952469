/*
 * One selectable, counted name in a filter list; changing IsSelected runs the optional callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

public partial class FilterItem : ObservableObject
{
	private readonly Action? _onSelectionChanged;

	public FilterItem(string name, bool isSelected = false, int count = 0, Action? onSelectionChanged = null)
	{
		Name = name;
		_isSelected = isSelected;
		_count = count;
		_onSelectionChanged = onSelectionChanged;
	}

	[ObservableProperty]
	private bool _isSelected;

	[ObservableProperty]
	private string _name = string.Empty;

	[ObservableProperty]
	private int _count;

	/// <summary>
	/// Runs only on an actual change; the constructor sets the field directly, so construction
	/// never fires the callback.
	/// </summary>
	partial void OnIsSelectedChanged(bool value)
	{
		_onSelectionChanged?.Invoke();
	}
}
