/*
 * Keeps an ObservableCollection free of items that its comparer treats as equal, and adds batch
 * add, remove and replace operations that raise one Reset instead of per-item events. A dictionary
 * from item to index is checked before each insert and kept in step with the list, mostly by
 * rebuilding it from scratch after a change. The single-item overrides turn an add that hits an
 * existing key into an in-place replacement. The batch methods write the underlying Items list
 * while notifications are suppressed, rebuild the map, and then call RaiseReset inside a
 * BlockReentrancy scope.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DraneLix.Utils
{
    /// <summary>
    /// Версия ObservableCollection без дублей и с пакетными операциями.
    ///
    /// Использование:
    ///     public BulkObservableCollection&lt;Item&gt; Items { get; } = new();
    ///
    ///     // Заполнение с одним Reset-уведомлением:
    ///     Items.AddRange(items);
    /// </summary>
    public class BulkObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Decides which items count as duplicates, and is also used by the index map and the batch
        /// lookups, so with a key-based comparer two different objects with the same key become one
        /// entry.
        /// </summary>
        private readonly IEqualityComparer<T> _comparer;
        /// <summary>
        /// Maps each stored item to its position in Items; it must be rebuilt after any change that
        /// shifts positions, or a duplicate check may replace the wrong slot.
        /// </summary>
        private readonly Dictionary<T, int> _itemIndexMap;
        /// <summary>
        /// While true, OnCollectionChanged drops events; the batch methods set it around their
        /// edits and clear it before RaiseReset.
        /// </summary>
        private bool _suppressNotification;

        public BulkObservableCollection() : this(EqualityComparer<T>.Default) { }

        public BulkObservableCollection(IEqualityComparer<T> comparer)
        {
            // A null comparer falls back to the type's default equality.
            _comparer = comparer ?? EqualityComparer<T>.Default;
            _itemIndexMap = new Dictionary<T, int>(_comparer);
        }

        /// <summary>
        /// Items are equal when keySelector returns equal keys, e.g. with x =&gt; x.Name two
        /// objects with the same Name are one entry.
        /// </summary>
        public BulkObservableCollection(Func<T, object> keySelector)
            : this(new KeyEqualityComparer<T>(keySelector)) { }

        /// <summary>
        /// Добавление с обновлением уведомлений.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            // Null items are dropped silently, so Add(null) leaves Count unchanged and raises
            // nothing.
            if (item == null) return;

            // Проверяем, нет ли уже такого элемента
            if (_itemIndexMap.TryGetValue(item, out int existingIndex))
            {
                // Обновляем существующий элемент
                SetItem(existingIndex, item);
                return;
            }

            // Only a new key reaches the base insert; an equal item has already become a
            // replacement at its existing position, and the requested index was ignored.
            base.InsertItem(index, item);
            // Inserting shifts every later item up by one, so the whole map is rebuilt (O(n) per
            // insert) rather than patched.
            RebuildIndexMap();
        }

        /// <summary>
        /// Обновление с обновлением уведомлений.
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            if (item == null) return;

            var oldItem = this[index];

            // Same key at the same slot: the new instance replaces the old one, and the map entry
            // keeps pointing at index.
            if (_comparer.Equals(oldItem, item))
            {
                base.SetItem(index, item);
                _itemIndexMap[item] = index;
                return;
            }

            // Проверяем, существует ли элемент с таким ключом в другом месте
            if (_itemIndexMap.TryGetValue(item, out int otherIndex))
            {
                // The new value duplicates the item at otherIndex, so the slot at index is removed
                // (raising Remove) and that duplicate takes the new value; the list shrinks by
                // one.
                _itemIndexMap.Remove(oldItem);
                base.RemoveItem(index);

                // Removing at index shifts later items down. Example: index 1 and otherIndex 3
                // leave the duplicate at 2, while otherIndex 0 stays 0.
                int insertIndex = otherIndex > index ? otherIndex - 1 : otherIndex;
                UpdateItemAt(insertIndex, item);
                RebuildIndexMap();
                return;
            }

            // The key differs and is not used elsewhere: the old key leaves the map and the new
            // one takes the same index, so no other position changes.
            _itemIndexMap.Remove(oldItem);
            base.SetItem(index, item);
            _itemIndexMap[item] = index;
        }

        /// <summary>
        /// Удаление с обновлением уведомлений.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            // The item is read before removal so its map entry can be dropped; the rebuild then
            // renumbers every later item.
            T item = this[index];
            _itemIndexMap.Remove(item);
            base.RemoveItem(index);
            RebuildIndexMap();
        }

        protected override void ClearItems()
        {
            // Emptying the list makes every index invalid, so the map is cleared with it.
            _itemIndexMap.Clear();
            base.ClearItems();
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            // A move shifts every item between oldIndex and newIndex, so the map is rebuilt.
            base.MoveItem(oldIndex, newIndex);
            RebuildIndexMap();
        }

        /// <summary>
        /// Добавление диапазона с join-с-существующим, нативным Replace и одним Reset-уведомлением.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            if (items == null) return;

            // Nulls are filtered out first; an empty or all-null input returns without raising any
            // event.
            var list = items.Where(item => item != null).ToList();
            if (list.Count == 0) return;

            using (BlockReentrancyScope())
            {
                // The writes below go straight to the underlying Items list, bypassing InsertItem,
                // SetItem and their per-item events.
                _suppressNotification = true;

                foreach (var item in list)
                {
                    if (_itemIndexMap.TryGetValue(item, out int existingIndex))
                    {
                        // Example: with [A] stored and input [A', B, B'], where A' equals A and B'
                        // equals B, the result is [A', B'] and one Reset is raised.
                        this.Items[existingIndex] = item;
                    }
                    else
                    {
                        // The new key is mapped at once, so a later equal item in the same input
                        // replaces this one instead of being added again.
                        this.Items.Add(item);
                        _itemIndexMap[item] = this.Items.Count - 1;
                    }
                }

                RebuildIndexMap();
                _suppressNotification = false;
                // Raised even when every input item only replaced an existing one.
                RaiseReset();
            }
        }

        /// <summary>
        /// Добавление уникальных элементов диапазона.
        /// </summary>
        public void AddRangeUnique(IEnumerable<T> items)
        {
            AddRange(items);
        }

        /// <summary>
        /// Удаление множества с семантикой HashSet и одним уведомлением.
        /// </summary>
        public void RemoveRange(IEnumerable<T> items)
        {
            if (items == null) return;

            // The set uses the collection's comparer, so items are removed by key equality, not by
            // reference.
            var itemsSet = items is ICollection<T> collection
                ? new HashSet<T>(collection, _comparer)
                : new HashSet<T>(items, _comparer);

            // An empty input raises nothing; a non-empty input raises one Reset even if no stored
            // item matched.
            if (itemsSet.Count == 0) return;

            using (BlockReentrancyScope())
            {
                _suppressNotification = true;
                // Walking from the end keeps the indexes not yet visited valid after each
                // RemoveAt.
                for (int i = this.Items.Count - 1; i >= 0; i--)
                {
                    if (itemsSet.Contains(this.Items[i]))
                    {
                        _itemIndexMap.Remove(this.Items[i]);
                        this.Items.RemoveAt(i);
                    }
                }
                RebuildIndexMap();
                _suppressNotification = false;
                RaiseReset();
            }
        }

        /// <summary>
        /// Удаление элементов по предикату с одним уведомлением.
        /// </summary>
        public void RemoveWhere(Func<T, bool> predicate)
        {
            // A null predicate leaves the collection as it is and raises no event.
            if (predicate == null) return;

            using (BlockReentrancyScope())
            {
                _suppressNotification = true;
                for (int i = this.Items.Count - 1; i >= 0; i--)
                {
                    if (predicate(this.Items[i]))
                    {
                        _itemIndexMap.Remove(this.Items[i]);
                        this.Items.RemoveAt(i);
                    }
                }
                RebuildIndexMap();
                _suppressNotification = false;
                // Reset is raised even when the predicate matched nothing.
                RaiseReset();
            }
        }

        /// <summary>
        /// Замена содержимого с дедупликацией по _comparer (последний побеждает) и одним Reset.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> newItems)
        {
            using (BlockReentrancyScope())
            {
                _suppressNotification = true;
                // List and map are emptied first; a null newItems leaves the collection empty and
                // still raises Reset.
                _itemIndexMap.Clear();
                this.Items.Clear();

                if (newItems != null)
                {
                    var seen = new Dictionary<T, T>(_comparer);
                    foreach (var item in newItems)
                    {
                        if (item == null) continue;
                        // Assigning by key keeps only the last of several equal items: [A1, B, A2]
                        // stores the values A2 and B, in the order seen.Values enumerates them.
                        seen[item] = item;
                    }

                    foreach (var item in seen.Values)
                    {
                        this.Items.Add(item);
                    }
                }

                RebuildIndexMap();
                _suppressNotification = false;
                RaiseReset();
            }
        }

        /// <summary>
        /// Очищает коллекцию и добавляет новые элементы с одним Reset-уведомлением.
        /// </summary>
        public void ClearAndAddRange(IEnumerable<T> newItems)
        {
            ReplaceRange(newItems);
        }

        /// <summary>
        /// Добавление с проверкой существования.
        /// </summary>
        public bool TryAdd(T item)
        {
            // Returns true only when a new item was appended; null returns false and changes
            // nothing.
            if (item == null) return false;

            if (_itemIndexMap.TryGetValue(item, out int existingIndex))
            {
                // Goes through the indexer, so SetItem raises a per-item Replace, yet the call
                // still reports false.
                this[existingIndex] = item;
                return false;
            }

            // base.Add still dispatches to the overridden InsertItem, which rebuilds the map.
            base.Add(item);
            return true;
        }

        /// <summary>
        /// Добавление диапазона с дедупликацией по _comparer (последний побеждает),
        /// без дублей и с одним Reset-уведомлением.
        /// </summary>
        public int AddRangeDistinct(IEnumerable<T> items)
        {
            if (items == null) return 0;

            // GroupBy yields groups in order of each key's first appearance, and Last() takes the
            // latest value: [A1, B, A2] becomes [A2, B]. Since the list is already distinct, an
            // appended item needs no immediate map entry.
            var list = items
                .Where(item => item != null)
                .GroupBy(item => item, _comparer)
                .Select(g => g.Last())
                .ToList();

            if (list.Count == 0) return 0;

            int added = 0;
            using (BlockReentrancyScope())
            {
                _suppressNotification = true;
                foreach (var item in list)
                {
                    if (_itemIndexMap.TryGetValue(item, out int existingIndex))
                    {
                        this.Items[existingIndex] = item;
                    }
                    else
                    {
                        this.Items.Add(item);
                        // Only appended items are counted, not in-place replacements, so the
                        // result can be 0 while a Reset is still raised.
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
        /// Проверка содержания.
        /// </summary>
        public bool Contains(T item)
        {
            // Answers by a comparer lookup in the map, not a list scan, so any object with an
            // equal key counts as contained.
            return _itemIndexMap.ContainsKey(item);
        }

        /// <summary>
        /// Добавление или обновление элемента.
        /// </summary>
        public void AddOrUpdate(T item)
        {
            if (item == null) return;

            if (_itemIndexMap.TryGetValue(item, out int existingIndex))
            {
                // An existing key is replaced in place through SetItem; otherwise Add goes through
                // InsertItem.
                this[existingIndex] = item;
            }
            else
            {
                this.Add(item);
            }
        }

        private void UpdateItemAt(int index, T newItem)
        {
            var oldItem = this.Items[index];

            // When the keys differ, the old key is dropped; when they are equal, the assignment
            // below only repoints the existing entry.
            if (!_comparer.Equals(oldItem, newItem))
            {
                _itemIndexMap.Remove(oldItem);
            }

            this.Items[index] = newItem;
            _itemIndexMap[newItem] = index;
        }

        private void RebuildIndexMap()
        {
            _itemIndexMap.Clear();
            for (int i = 0; i < this.Items.Count; i++)
            {
                // If Items held two equal items, the later index would win here.
                _itemIndexMap[this.Items[i]] = i;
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
            // Count and the indexer name "Item[]" are raised so that bindings to Count and to
            // indexed values refresh.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Calls the base directly, so the Reset goes out whatever _suppressNotification holds.
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private IDisposable BlockReentrancyScope() => BlockReentrancy();

        private class KeyEqualityComparer<T1> : IEqualityComparer<T1>
        {
            private readonly Func<T1, object> _keySelector;

            public KeyEqualityComparer(Func<T1, object> keySelector)
            {
                _keySelector = keySelector;
            }

            public bool Equals(T1 x, T1 y)
            {
                // The same reference, including both being null, counts as equal without calling
                // the selector.
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;

                var keyX = _keySelector(x);
                var keyY = _keySelector(y);
                // Compares the selected keys with object.Equals, so two null keys are equal.
                return Equals(keyX, keyY);
            }

            public int GetHashCode(T1 obj)
            {
                if (obj == null) return 0;
                // A null item or null key hashes to 0, which matches Equals treating null keys as
                // equal.
                return _keySelector(obj)?.GetHashCode() ?? 0;
            }
        }
    }
}
