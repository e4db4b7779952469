/*
 * Keeps a set of Workshop ids marked for removal in step with each item's IsSelectedForRemoval
 * flag, in both directions. Items entering WorkshopItems are subscribed to and given the flag
 * their id implies, while flag changes made on an item update the id set and raise
 * SelectedForRemovalChanged. Writes the store makes itself are wrapped in _isSyncingSelection so
 * the property handler ignores them. An id of 0 is skipped everywhere and so never enters the set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DraneLix.DTO;

namespace DraneLix.Services;

public class ModStore
{
    /// <summary>
    /// Ids stay here after their item leaves the collection, so a re-added item regains its
    /// selection; PruneSelectionToExistingItems drops such orphans.
    /// </summary>
    private readonly HashSet<ulong> _selectedForRemovalIds = new();
    /// <summary>
    /// Records which items already have the handler attached, so tracking the same instance twice
    /// subscribes only once.
    /// </summary>
    private readonly HashSet<WorkshopItem> _subscribedItems = new();
    /// <summary>
    /// True only while this store writes IsSelectedForRemoval, so WorkshopItemOnPropertyChanged
    /// does not feed that write back into the id set.
    /// </summary>
    private bool _isSyncingSelection;

    public ObservableCollection<WorkshopItem> WorkshopItems { get; } = new();

    public event EventHandler? SelectedForRemovalChanged;

    public int SelectedForRemovalCount => _selectedForRemovalIds.Count;

    /// <summary>
    /// Returns the live set rather than a copy; take GetSelectedForRemovalIdsSnapshot before
    /// iterating if selections may change meanwhile.
    /// </summary>
    public IReadOnlyCollection<ulong> SelectedForRemovalIds => _selectedForRemovalIds;

    public ModStore()
    {
        WorkshopItems.CollectionChanged += WorkshopItemsOnCollectionChanged;
    }

    public List<ulong> GetSelectedForRemovalIdsSnapshot()
    {
        return _selectedForRemovalIds.Count == 0 ? new List<ulong>() : _selectedForRemovalIds.ToList();
    }

    public void ClearSelectedForRemoval(IEnumerable<ulong> ids)
    {
        // An ISet argument is used as is; any other sequence is enumerated once into a HashSet so
        // the Contains checks below stay cheap.
        var idSet = ids as ISet<ulong> ?? new HashSet<ulong>(ids);
        if (idSet.Count == 0)
        {
            return;
        }

        var changed = false;
        foreach (var id in idSet)
        {
            // Stays true once any id was really removed: ids {5, 9} with only 5 selected leaves
            // changed true.
            changed |= _selectedForRemovalIds.Remove(id);
        }

        if (!changed)
        {
            return;
        }

        // The ids are already gone from the set, so the guard keeps the handler out while items
        // are cleared, and the single event fires after the loop.
        _isSyncingSelection = true;
        try
        {
            foreach (var item in WorkshopItems)
            {
                if (item.PublishedFileId != 0 &&
                    idSet.Contains(item.PublishedFileId) &&
                    item.IsSelectedForRemoval)
                {
                    item.IsSelectedForRemoval = false;
                }
            }
        }
        finally
        {
            _isSyncingSelection = false;
        }

        SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
    }

    public void PruneSelectionToExistingItems()
    {
        if (_selectedForRemovalIds.Count == 0)
        {
            return;
        }

        // Ids currently present in the collection, ignoring items whose id is 0.
        var existing = new HashSet<ulong>(WorkshopItems.Where(x => x.PublishedFileId != 0).Select(x => x.PublishedFileId));
        var changed = false;

        // Iterates a copy because the loop removes from the set it would otherwise be enumerating.
        foreach (var id in _selectedForRemovalIds.ToList())
        {
            if (existing.Contains(id))
            {
                continue;
            }

            _selectedForRemovalIds.Remove(id);
            changed = true;
        }

        if (changed)
        {
            SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void WorkshopItemsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no OldItems, so every subscription is dropped and rebuilt from the
        // collection's current contents.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var subscribed in _subscribedItems)
            {
                subscribed.PropertyChanged -= WorkshopItemOnPropertyChanged;
            }
            _subscribedItems.Clear();

            foreach (var item in WorkshopItems)
            {
                TrackItem(item);
            }
            return;
        }

        if (e.OldItems != null)
        {
            foreach (WorkshopItem item in e.OldItems)
            {
                UntrackItem(item);
            }
        }

        if (e.NewItems != null)
        {
            foreach (WorkshopItem item in e.NewItems)
            {
                TrackItem(item);
            }
        }
    }

    /// <summary>
    /// Also pushes the stored selection onto the item, whether or not it was newly subscribed.
    /// </summary>
    private void TrackItem(WorkshopItem item)
    {
        if (_subscribedItems.Add(item))
        {
            item.PropertyChanged += WorkshopItemOnPropertyChanged;
        }

        ApplySelectionToItem(item);
    }

    private void UntrackItem(WorkshopItem item)
    {
        if (_subscribedItems.Remove(item))
        {
            item.PropertyChanged -= WorkshopItemOnPropertyChanged;
        }
    }

    /// <summary>
    /// Example: id 42 is in the set and the item's flag is false, so the flag is set to true under
    /// the guard, raising no store event.
    /// </summary>
    private void ApplySelectionToItem(WorkshopItem item)
    {
        var id = item.PublishedFileId;
        if (id == 0)
        {
            return;
        }

        var shouldBeSelected = _selectedForRemovalIds.Contains(id);
        if (item.IsSelectedForRemoval == shouldBeSelected)
        {
            return;
        }

        _isSyncingSelection = true;
        try
        {
            item.IsSelectedForRemoval = shouldBeSelected;
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    private void WorkshopItemOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isSyncingSelection)
        {
            return;
        }

        if (e.PropertyName != nameof(WorkshopItem.IsSelectedForRemoval))
        {
            return;
        }

        if (sender is not WorkshopItem item)
        {
            return;
        }

        var id = item.PublishedFileId;
        if (id == 0)
        {
            return;
        }

        // Add and Remove return false when the set already agrees, so repeating the same flag
        // value raises no event.
        var changed = item.IsSelectedForRemoval
            ? _selectedForRemovalIds.Add(id)
            : _selectedForRemovalIds.Remove(id);

        if (changed)
        {
            SelectedForRemovalChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
