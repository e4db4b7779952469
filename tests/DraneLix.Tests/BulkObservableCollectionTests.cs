/*
 * Checks that a BulkObservableCollection with a key selector keeps one item per key. A later item
 * with a key already present takes the earlier one's place, and Add then raises Replace instead of
 * Add.
 */
using System.Collections.Specialized;
using DraneLix.Utils;

namespace DraneLix.Tests;

public class BulkObservableCollectionTests
{
    private sealed record Item(string Key, int Value);

    [Fact]
    public void RepeatedKeysReplaceTheItemAndAnnounceIt()
    {
        var items = new BulkObservableCollection<Item>(i => i.Key);
        // The second A replaces the first during AddRange, so two items remain before the handler
        // is attached.
        items.AddRange([new Item("A", 1), new Item("B", 1), new Item("A", 2)]);
        var actions = new List<NotifyCollectionChangedAction>();
        items.CollectionChanged += (_, e) => actions.Add(e.Action);

        items.Add(new Item("B", 3));

        Assert.Equal([new Item("A", 2), new Item("B", 3)], items);
        Assert.Equal([NotifyCollectionChangedAction.Replace], actions);
    }
}
