/*
 * Tests CollectionDiffer.ApplyDiffWithMove, which reshapes an ObservableCollection by key to match
 * a fresh list, with and without an action that copies fresh values into the kept items.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using DraneLix.utils;

namespace DraneLix.Tests;

public class CollectionDifferTests
{
    private sealed class Item(string key, int value)
    {
        public string Key { get; } = key;
        public int Value { get; set; } = value;
    }

    [Fact]
    public void RemovesInsertsMovesAndUpdatesInPlace()
    {
        var a = new Item("A", 1);
        var c = new Item("C", 1);
        var existing = new ObservableCollection<Item> { a, new("B", 1), c };
        var actions = new List<NotifyCollectionChangedAction>();
        existing.CollectionChanged += (_, e) => actions.Add(e.Action);

        // Traced: B is missing from the fresh list and is removed, C moves to index 0, D is new
        // and is inserted, and A ends last. The events therefore come as Remove, Move, Add.
        CollectionDiffer.ApplyDiffWithMove(existing, [new Item("C", 2), new Item("D", 2), new Item("A", 2)],
            item => item.Key, (old, fresh) => old.Value = fresh.Value);

        Assert.Equal(["C", "D", "A"], existing.Select(i => i.Key));
        // The kept items are the same instances, and the update action copied Value 2 into them.
        Assert.Same(c, existing[0]);
        Assert.Same(a, existing[2]);
        Assert.All(existing, i => Assert.Equal(2, i.Value));
        Assert.Equal([NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Move, NotifyCollectionChangedAction.Add], actions);
    }

    [Fact]
    public void WithoutUpdateActionTakesTheFreshItemsAndToleratesRepeatedKeys()
    {
        var existing = new ObservableCollection<Item> { new("0", 1), new("0", 1), new("7", 1) };
        Item[] fresh = [new("7", 2), new("0", 2)];

        // Without an update action the fresh instances themselves end up in the collection, and
        // the two old items keyed "0" cause no exception.
        CollectionDiffer.ApplyDiffWithMove(existing, fresh, item => item.Key);

        Assert.Equal(fresh, existing);
    }
}
