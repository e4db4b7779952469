/*
 * Keeps an observable list with at most one entry per comparer-defined key, and lets callers
 * change many entries while raising a single Reset notification. A private dictionary maps each
 * item to its index, and every override and bulk method keeps it in step, mostly by rebuilding it
 * after positions shift. Single-item changes go through the overridden Insert, Set and Remove
 * hooks and raise normal events. Bulk methods edit the inner Items list directly under a
 * suppression flag with reentrancy blocked, then announce one Reset. Null items are dropped, and
 * adding an item equal to an existing one replaces that entry in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace DraneLix.Utils;

/// <summary>
/// Колекция с поддержкой массовых операций без UI-рассинхронизации.
/// Предоставляет методы AddRange, RemoveRange, ClearAndAddRange для минимизации
/// количества уведомлений об изменениях, которые могут вызывать проблемы
/// с привязкой к WPF DataGrid.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Decides item identity for the index map and the bulk helpers; with a key selector, two
    /// objects with the same key count as the same item.
    /// </summary>
    private readonly IEqualityComparer<T> _comparer;
    /// <summary>
    /// Item-to-position lookup; it must match Items exactly, so any path that shifts positions
    /// rebuilds it.
    /// </summary>
    private readonly Dictionary<T, int> _itemIndexMap;
    /// <summary>
    /// While true, OnCollectionChanged swallows events, so a bulk edit emits only its final Reset.
    /// </summary>
    private bool _suppressNotification;

    public BulkObservableCollection() : this(EqualityComparer<T>.Default)
    {
    }

    public BulkObservableCollection(IEqualityComparer<T> comparer)
    {
        _comparer = comparer ?? EqualityComparer<T>.Default;
        _itemIndexMap = new Dictionary<T, int>(_comparer);
    }

    /// <summary>
    /// Identity by a selected key: for example, x =&gt; x.Id makes two objects with Id 5 the same
    /// entry.
    /// </summary>
    public BulkObservableCollection(Func<T, object> keySelector) : this(new KeyEqualityComparer<T>(keySelector))
    {
    }

    protected override void InsertItem(int index, T item)
    {
        if (item == null)
            return;

        // An equal item already present is updated at its current index instead of being inserted
        // again, so adding a duplicate leaves Count unchanged.
        if (_itemIndexMap.TryGetValue(item, out var existingIndex))
        {
            SetItem(existingIndex, item);
            return;
        }

        base.InsertItem(index, item);
        // Inserting shifts every later index, so the whole map is rebuilt.
        RebuildIndexMap();
    }

    protected override void SetItem(int index, T item)
    {
        if (item == null)
            return;

        var oldItem = this[index];
        if (_comparer.Equals(oldItem, item))
        {
            base.SetItem(index, item);
            _itemIndexMap[item] = index;
            return;
        }

        // The new value equals an item held elsewhere, so the slot at index is dropped and the
        // existing entry is overwritten, keeping one copy. Example: with [A,B,C], SetItem(0, C2)
        // where C2 equals C removes A to give [B,C], then writes C2 at 2-1=1, giving [B,C2].
        if (_itemIndexMap.TryGetValue(item, out var existingIndex))
        {
            _itemIndexMap.Remove(oldItem);
            base.RemoveItem(index);
            // Removing index shifted later items left by one, hence the adjustment.
            base.SetItem(existingIndex > index ? existingIndex - 1 : existingIndex, item);
            RebuildIndexMap();
            return;
        }

        // Plain replacement: only the old and new keys change in the map.
        _itemIndexMap.Remove(oldItem);
        base.SetItem(index, item);
        _itemIndexMap[item] = index;
    }

    protected override void RemoveItem(int index)
    {
        var oldItem = this[index];
        _itemIndexMap.Remove(oldItem);
        base.RemoveItem(index);
        RebuildIndexMap();
    }

    protected override void ClearItems()
    {
        // No rebuild is needed here because the map is simply emptied along with the list.
        _itemIndexMap.Clear();
        base.ClearItems();
    }

    protected override void MoveItem(int oldIndex, int newIndex)
    {
        base.MoveItem(oldIndex, newIndex);
        RebuildIndexMap();
    }

    public void AddRange(IEnumerable<T> items)
    {
        if (items == null) return;
        
        var itemList = items.Where(item => item != null).ToList();
        if (itemList.Count == 0) return;

        // Handlers of the final Reset run while reentrancy is blocked, so changes they make to
        // this collection can be refused.
        using (BlockReentrancyScope())
        {
            _suppressNotification = true;
            foreach (var item in itemList)
            {
                if (_itemIndexMap.TryGetValue(item, out var index))
                {
                    // Writing to Items bypasses the overrides, so no per-item events are raised. A
                    // duplicate replaces its earlier entry, including one added earlier in the
                    // same call, because the map is updated right after each Add.
                    Items[index] = item;
                }
                else
                {
                    Items.Add(item);
                    _itemIndexMap[item] = Items.Count - 1;
                }
            }
            RebuildIndexMap();
            _suppressNotification = false;
            // One Reset stands in for what would otherwise be one event per item.
            RaiseReset();
        }
    }

    public void AddRangeUnique(IEnumerable<T> items)
    {
        AddRange(items);
    }

    public void RemoveRange(IEnumerable<T> items)
    {
        if (items == null) return;
        
        // Built with the collection's comparer, so items match by key, not by reference.
        var itemSet = items is ICollection<T> set ? new HashSet<T>(set, _comparer) : new HashSet<T>(items, _comparer);
        if (itemSet.Count == 0) return;

        using (BlockReentrancyScope())
        {
            _suppressNotification = true;
            // Walking backwards keeps the indices of unvisited items stable while RemoveAt shifts
            // later ones.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (itemSet.Contains(Items[i]))
                {
                    _itemIndexMap.Remove(Items[i]);
                    Items.RemoveAt(i);
                }
            }
            RebuildIndexMap();
            _suppressNotification = false;
            RaiseReset();
        }
    }

    public void RemoveWhere(Func<T, bool> predicate)
    {
        if (predicate == null) return;
        
        using (BlockReentrancyScope())
        {
            _suppressNotification = true;
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (predicate(Items[i]))
                {
                    _itemIndexMap.Remove(Items[i]);
                    Items.RemoveAt(i);
                }
            }
            RebuildIndexMap();
            _suppressNotification = false;
            RaiseReset();
        }
    }

    /// <summary>
    /// A null newItems argument just empties the collection, and Reset is still raised.
    /// </summary>
    public void ReplaceRange(IEnumerable<T> newItems)
    {
        using (BlockReentrancyScope())
        {
            _suppressNotification = true;
            
            _itemIndexMap.Clear();
            Items.Clear();
            
            if (newItems != null)
            {
                // Keyed by the comparer, so a later duplicate overwrites the earlier value and
                // only one copy per key is added.
                var distinctItems = new Dictionary<T, T>(_comparer);
                foreach (var item in newItems)
                {
                    if (item != null)
                    {
                        distinctItems[item] = item;
                    }
                }
                
                foreach (var item in distinctItems.Values)
                {
                    Items.Add(item);
                }
            }
            
            RebuildIndexMap();
            _suppressNotification = false;
            RaiseReset();
        }
    }

    public void ClearAndAddRange(IEnumerable<T> newItems)
    {
        ReplaceRange(newItems);
    }

    /// <summary>
    /// Returns true only when a new entry was appended; an equal existing item is replaced and
    /// false is returned, the same result as for null.
    /// </summary>
    public bool TryAdd(T item)
    {
        if (item == null)
            return false;
            
        if (_itemIndexMap.TryGetValue(item, out var index))
        {
            // Goes through SetItem, so a normal replace event is raised.
            this[index] = item;
            return false;
        }
        
        Add(item);
        return true;
    }

    /// <summary>
    /// Returns how many entries were new; replacements are not counted.
    /// </summary>
    public int AddRangeDistinct(IEnumerable<T> items)
    {
        if (items == null)
            return 0;
            
        // Collapses duplicates in the input to the last item of each key, in order of first key
        // appearance. Example: input [A1, B, A2] with B already present gives [A2, B]; A2 is
        // appended and B is replaced, so the method returns 1.
        var distinctItems = items
            .Where(item => item != null)
            .GroupBy(item => item, _comparer)
            .Select(g => g.Last())
            .ToList();

        if (distinctItems.Count == 0)
            return 0;

        int added = 0;
        
        using (BlockReentrancyScope())
        {
            _suppressNotification = true;
            foreach (var item in distinctItems)
            {
                if (_itemIndexMap.TryGetValue(item, out var index))
                {
                    Items[index] = item;
                }
                else
                {
                    Items.Add(item);
                    added++;
                }
            }
            RebuildIndexMap();
            _suppressNotification = false;
            RaiseReset();
        }
        
        return added;
    }

    /// <summary>
    /// Answered from the map with the comparer, so the check is by key and does not scan the list.
    /// </summary>
    public bool Contains(T item)
    {
        return _itemIndexMap.ContainsKey(item);
    }

    public void AddOrUpdate(T item)
    {
        if (item == null)
            return;
            
        if (_itemIndexMap.TryGetValue(item, out var index))
        {
            this[index] = item;
        }
        else
        {
            Add(item);
        }
    }

    /// <summary>
    /// Maps each item to its current position; this relies on items already being unique under the
    /// comparer.
    /// </summary>
    private void RebuildIndexMap()
    {
        _itemIndexMap.Clear();
        for (int i = 0; i < Items.Count; i++)
        {
            _itemIndexMap[Items[i]] = i;
        }
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!_suppressNotification)
        {
            base.OnCollectionChanged(e);
        }
    }

    private void RaiseReset()
    {
        // Count and "Item[]" are the property names ObservableCollection raises itself, so
        // bindings on them refresh; Reset then tells list controls to reread everything.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    private IDisposable BlockReentrancyScope()
    {
        return this.BlockReentrancy();
    }

    /// <summary>
    /// Compares items by the selected key using object.Equals, so two null keys compare equal.
    /// </summary>
    private class KeyEqualityComparer<T1> : IEqualityComparer<T1>
    {
        private readonly Func<T1, object> _keySelector;

        public KeyEqualityComparer(Func<T1, object> keySelector)
        {
            _keySelector = keySelector;
        }

        public bool Equals(T1 x, T1 y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            var keyX = _keySelector(x);
            var keyY = _keySelector(y);
            return Equals(keyX, keyY);
        }

        public int GetHashCode(T1 obj)
        {
            if (obj == null)
                return 0;
            // A null key hashes to 0, which is consistent with Equals treating two null keys as
            // equal.
            return _keySelector(obj)?.GetHashCode() ?? 0;
        }
    }
}
