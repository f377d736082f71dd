namespace MegaMudManager.Gui;

/// <summary>
/// The line between two rows that says where a dragged row will land. It is a thin control laid
/// over the list rather than something painted into it, so the list's own drawing is untouched
/// and hiding the line puts everything back.
/// </summary>
public sealed class DropIndicator : Control
{
    private const int Thickness = 3;

    public DropIndicator()
    {
        // A disabled window is passed over when Windows looks for what is under the cursor, so
        // the drag keeps talking to the list even with the pointer right on the line.
        Enabled = false;
    }

    /// <summary>
    /// Show the line where a drop at <paramref name="clientPoint"/> would go: above the row under
    /// it when the point is in that row's upper half, below it in the lower half, and after the
    /// last row when it is over no row at all - the same rule the drop itself follows.
    /// </summary>
    public void ShowAt(ListView list, ListViewItem? over, Point clientPoint)
    {
        ArgumentNullException.ThrowIfNull(list);

        int y;
        if (over is not null)
        {
            Rectangle row = over.Bounds;
            y = clientPoint.Y > row.Top + row.Height / 2 ? row.Bottom : row.Top;
        }
        else if (list.Items.Count > 0)
        {
            y = list.Items[list.Items.Count - 1].Bounds.Bottom;
        }
        else
        {
            Hide();
            return;
        }

        if (Parent != list)
        {
            list.Controls.Add(this);
        }
        BackColor = Theme.Accent;
        Bounds = new Rectangle(0, y - Thickness / 2, list.ClientSize.Width, Thickness);
        Show();
        BringToFront();
    }
}
