namespace MegaMudManager.Core;

/// <summary>
/// What has to change, in the client's own list, to make it read as what the manager wants.
/// </summary>
/// <remarks>
/// A missing name is added, and only a missing one; a name the manager does not want is removed;
/// duplicates are pruned on the way through, and the order counts as changed only when the names
/// both lists hold stand in a different order.
/// </remarks>
public static class ListDiff
{
    /// <summary>Returns what must change so that <paramref name="current"/> reads as <paramref name="wanted"/>.</summary>
    /// <param name="current">What the client is holding, in the order it is holding it.</param>
    /// <param name="wanted">What the client should hold, in the order it should be held.</param>
    /// <param name="comparer">Equality between two names; null uses the default equality.</param>
    public static ListChange<T> Between<T>(
        IEnumerable<T> current,
        IEnumerable<T> wanted,
        IEqualityComparer<T>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(wanted);

        comparer ??= EqualityComparer<T>.Default;

        // Duplicates are folded before working out what the wanted state is, so the comparison is
        // between lists and not between a list and its own repeats.
        var have = Distinct(current, comparer);
        // Order of first appearance is kept, so a repeat later in the list does not move a name.
        var want = Distinct(wanted, comparer);

        var haveSet = new HashSet<T>(have, comparer);
        var wantSet = new HashSet<T>(want, comparer);

        // In wanted order, so additions can be made in the order they should appear.
        var added = want.Where(k => !haveSet.Contains(k)).ToList();
        var removed = have.Where(k => !wantSet.Contains(k)).ToList();

        // Only the common keys need agreeing on an order, because only they are present at both ends.
        var haveCommon = have.Where(wantSet.Contains).ToList();
        var wantCommon = want.Where(haveSet.Contains).ToList();
        var orderChanged = !haveCommon.SequenceEqual(wantCommon, comparer);

        return new ListChange<T>(added, removed, orderChanged);
    }

    static List<T> Distinct<T>(IEnumerable<T> items, IEqualityComparer<T> comparer)
    {
        var seen = new HashSet<T>(comparer);
        var list = new List<T>();
        foreach (var x in items)
            if (seen.Add(x)) list.Add(x);
        return list;
    }
}

/// <summary>The difference between a client's list and the one the manager wants it to hold.</summary>
public sealed record ListChange<T>(
    IReadOnlyList<T> Added,
    IReadOnlyList<T> Removed,
    bool OrderChanged)
{
    /// <summary>True when the client already reads as the manager wants it to.</summary>
    public bool IsEmpty => Added.Count == 0 && Removed.Count == 0 && !OrderChanged;
}
