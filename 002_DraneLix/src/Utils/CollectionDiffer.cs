using System.Collections.ObjectModel;

namespace DraneLix.utils;

public static class CollectionDiffer
{
    /// <summary>
    /// Makes existingList hold the items of newList in newList's order with as few changes as
    /// possible: items whose key is not in newList are removed, new keys are inserted, and matched
    /// items are moved into place (Move on an ObservableCollection, so bound views keep them).
    /// A matched key keeps the existing item when updateAction is given, after calling
    /// updateAction(existing, fresh); without it the fresh item takes its place. Repeated keys are
    /// matched in order of appearance.
    /// </summary>
    public static void ApplyDiffWithMove<T>(
        IList<T> existingList,
        IList<T> newList,
        Func<T, string> getKey,
        Action<T, T>? updateAction = null) where T : class
    {
        var existingByKey = new Dictionary<string, Queue<T>>();
        foreach (var item in existingList)
        {
            var key = getKey(item);
            if (!existingByKey.TryGetValue(key, out var queue))
                existingByKey[key] = queue = new Queue<T>();
            queue.Enqueue(item);
        }

        // Each target entry is the existing item matched for that position (if any) and the item
        // that ends up there.
        var target = new List<(T? Match, T Item)>(newList.Count);
        var matched = new HashSet<T>(ReferenceEqualityComparer.Instance);
        foreach (var fresh in newList)
        {
            if (existingByKey.TryGetValue(getKey(fresh), out var queue) && queue.Count > 0)
            {
                var existing = queue.Dequeue();
                matched.Add(existing);
                if (updateAction != null)
                {
                    updateAction(existing, fresh);
                    target.Add((existing, existing));
                }
                else
                {
                    target.Add((existing, fresh));
                }
            }
            else
            {
                target.Add((default, fresh));
            }
        }

        for (var i = existingList.Count - 1; i >= 0; i--)
        {
            if (!matched.Contains(existingList[i]))
                existingList.RemoveAt(i);
        }

        for (var i = 0; i < target.Count; i++)
        {
            var (match, item) = target[i];
            if (match is null)
            {
                existingList.Insert(i, item);
                continue;
            }

            var current = i;
            while (!ReferenceEquals(existingList[current], match))
                current++;

            if (current != i)
            {
                if (existingList is ObservableCollection<T> observable)
                    observable.Move(current, i);
                else
                {
                    existingList.RemoveAt(current);
                    existingList.Insert(i, match);
                }
            }

            if (!ReferenceEquals(match, item))
                existingList[i] = item;
        }
    }
}
