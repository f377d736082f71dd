namespace MegaMudManager.Core;

/// <summary>
/// Resolves where a dragged row should land, as an index into the set of <i>docked</i> windows.
/// </summary>
/// <remarks>
/// The manager's window list shows every window it knows about, docked or not, because docking
/// is optional and a user may want to wrangle a client from here. But the order it holds is the
/// wrangler's docking order, and the configurations in the middle of that order may be undocked
/// right now.
///
/// So a drop aimed at a docked row has to be translated. The user sees where it will go among
/// what they can see; <c>MoveDocked</c> needs to know where among <i>docked</i> windows it goes.
/// Those two answers differ whenever something above the target is undocked, and handing the
/// row index straight through is what produced an off-by-something on any list containing one.
/// </remarks>
public static class DropTarget
{
    /// <summary>
    /// The docked index a drop resolves to, or <c>-1</c> when it should not move anything.
    /// </summary>
    /// <param name="rowIsDocked">Whether each row is docked, in display order.</param>
    /// <param name="draggedRow">The row that was grabbed, in display order.</param>
    /// <param name="overRow">The row the drop landed on.</param>
    /// <param name="after">
    /// Whether the drop landed in the lower half of its row, meaning the client goes after it
    /// rather than before.
    /// </param>
    public static int DockedIndexFor(
        IReadOnlyList<bool> rowIsDocked,
        int draggedRow,
        int overRow,
        bool after)
    {
        ArgumentNullException.ThrowIfNull(rowIsDocked);

        // A dragged row outside the list means there is nothing to move.
        if (draggedRow < 0 || draggedRow >= rowIsDocked.Count) return -1;

        // A window that is not docked takes no part in the order, so there is nothing to
        // move.
        if (!rowIsDocked[draggedRow]) return -1;

        // A drop outside the rows, or back onto the dragged row itself, leaves the order as it is.
        if (overRow < 0 || overRow >= rowIsDocked.Count) return -1;
        if (overRow == draggedRow) return -1;

        // Place it relative to the row's far side when the drop was in that half — which for
        // the last row means after it, where the row's own index cannot express that at all.
        var target = after ? overRow + 1 : overRow;

        // How many docked windows sit in front of that row ends up as the docked index,
        // because undocked ones occupy no slot of their own. Counting them, rather than
        // subtracting, is what stops an undocked row in the way from throwing the answer off.
        var docked = 0;
        // Example: rows docked [T, F, T, T], dragging row 0 and dropping after row 2 gives target
        // 3; rows 1 and 2 are counted, but only row 2 is docked, so the answer is docked index 1.
        for (var i = 0; i < target; i++)
        {
            // The grabbed row counts itself out: if it is above the target, its departure is
            // already reflected in the slot the client is arriving in.
            if (i != draggedRow && rowIsDocked[i]) docked++;
        }

        // At least one row is docked here, because the dragged row is, so this check only guards
        // the clamp below.
        var total = rowIsDocked.Count(d => d);

        // Nothing is docked, so there is no slot to move into.
        if (total == 0) return -1;

        // Up to and including the end. Dropping on the last row when it is the last one
        // there can be is "after it", and that too is the end, not an error.
        return Math.Clamp(docked, 0, total - 1);
    }
}
