/*
 * Keeps a set of workshop ids marked for removal in step with each WorkshopItem's
 * IsSelectedForRemoval flag. Items are hooked as they enter WorkshopItems, and newly added items
 * take on the stored selection; toggles made on items update the set. ClearSelectedForRemoval and
 * PruneSelectionToExistingItems change the set from outside and push it back to items.
 * _isSyncingSelection stops the store's own writes from echoing back through the item handler. Id
 * 0 is ignored everywhere, and SelectedForRemovalChanged fires only when the set actually changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using DraneLix.DTO;

namespace DraneLix.Services.stores;

public class ModStore {
    /// <summary>
    /// Ids rather than items are stored, so a selection carries over to a new item instance with
    /// the same id once TrackItem applies it.
    /// </summary>
    private readonly HashSet<ulong> _selectedForRemovalIds = new();
    /// <summary>
    /// Records which items carry the handler, so it is attached once and can be detached on a
    /// reset.
    /// </summary>
    private readonly HashSet<WorkshopItem> _subscribedItems = new();
    private bool _isSyncingSelection;
    public ObservableCollection<WorkshopItem> WorkshopItems { get; } = new();

    public ModStore() {
        WorkshopItems.CollectionChanged += WorkshopItemsOnCollectionChanged;
    }

    public int SelectedForRemovalCount => _selectedForRemovalIds.Count;
    /// <summary>
    /// A live read-only view, so later changes show through; GetSelectedForRemovalIdsSnapshot gives
    /// a stable copy.
    /// </summary>
    public IReadOnlyCollection<ulong> SelectedForRemovalIds => _selectedForRemovalIds;

    public event EventHandler? SelectedForRemovalChanged;

    public List<ulong> GetSelectedForRemovalIdsSnapshot() {
        return _selectedForRemovalIds.Count == 0 ? [] : [.. _selectedForRemovalIds];
    }

    public void ClearSelectedForRemoval(IEnumerable<ulong> ids) {
        // A set passed in is reused as is, unless it is the store's own set, which is copied.
        // Any other sequence is deduplicated, so duplicate ids are harmless.
        var idSet = ids is ISet<ulong> s && !ReferenceEquals(s, _selectedForRemovalIds) ? s : new HashSet<ulong>(ids);
        // Returns without an event when no id is given.
        if (idSet.Count == 0) return;

        var changed = false;
        foreach (var id in idSet) changed |= _selectedForRemovalIds.Remove(id);

        // When none of the ids was selected, no items are touched and no event fires.
        if (!changed) return;

        _isSyncingSelection = true;
        try {
            // Items are unflagged under the sync flag so the handler does not re-process ids
            // already removed from the set.
            foreach (var wi in WorkshopItems)
                if (wi.PublishedFileId != 0 && idSet.Contains(wi.PublishedFileId) && wi.IsSelectedForRemoval)
                    wi.IsSelectedForRemoval = false;
        }
        finally {
            _isSyncingSelection = false;
        }

        SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Drops selected ids that no longer match any item; with selected {5, 9} and item ids {5, 7},
    /// 9 is removed and one event fires.
    /// </summary>
    public void PruneSelectionToExistingItems() {
        if (_selectedForRemovalIds.Count == 0) return;

        var present = new HashSet<ulong>(
            WorkshopItems.Where(x => x.PublishedFileId != 0).Select(x => x.PublishedFileId));

        var changed = false;
        // Iterates a copy because the set is modified inside the loop.
        foreach (var id in _selectedForRemovalIds.ToList())
            if (!present.Contains(id)) {
                _selectedForRemovalIds.Remove(id);
                changed = true;
            }

        if (changed) SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
    }

    private void WorkshopItemsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        // A reset carries no old items, so every hooked item is unhooked and whatever is now in
        // the collection is hooked again.
        if (e.Action == NotifyCollectionChangedAction.Reset) {
            foreach (var item in _subscribedItems) item.PropertyChanged -= WorkshopItemOnPropertyChanged;

            _subscribedItems.Clear();
            foreach (var item in WorkshopItems) TrackItem(item);

            return;
        }

        if (e.OldItems is not null)
            foreach (WorkshopItem old in e.OldItems)
                UntrackItem(old);

        if (e.NewItems is not null)
            foreach (WorkshopItem neew in e.NewItems)
                TrackItem(neew);
    }

    private void TrackItem(WorkshopItem item) {
        // Add returns false for an item already tracked, so the handler is not attached twice; the
        // selection is still applied.
        if (_subscribedItems.Add(item)) item.PropertyChanged += WorkshopItemOnPropertyChanged;

        ApplySelectionToItem(item);
    }

    private void UntrackItem(WorkshopItem item) {
        if (_subscribedItems.Remove(item)) item.PropertyChanged -= WorkshopItemOnPropertyChanged;
    }

    /// <summary>
    /// Sets the item's flag to match set membership; a new item with id 42, while 42 is selected,
    /// is switched to selected.
    /// </summary>
    private void ApplySelectionToItem(WorkshopItem item) {
        var id = item.PublishedFileId;
        if (id == 0) return;

        var shouldBeSelected = _selectedForRemovalIds.Contains(id);
        if (item.IsSelectedForRemoval == shouldBeSelected) return;

        _isSyncingSelection = true;
        try {
            item.IsSelectedForRemoval = shouldBeSelected;
        }
        finally {
            _isSyncingSelection = false;
        }
    }

    private void WorkshopItemOnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // Ignores changes the store makes itself.
        if (_isSyncingSelection) return;
        if (e.PropertyName != nameof(WorkshopItem.IsSelectedForRemoval)) return;
        if (sender is not WorkshopItem item) return;

        var id = item.PublishedFileId;
        if (id == 0) return;

        // Add and Remove report whether the set changed, so flagging an item whose id is already
        // selected raises no event.
        var changed = item.IsSelectedForRemoval ? _selectedForRemovalIds.Add(id) : _selectedForRemovalIds.Remove(id);
        if (changed) SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
    }
}
