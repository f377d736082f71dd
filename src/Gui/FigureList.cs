using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>
/// Every figure kept for one session, section by section: a heading, then its rows of name and
/// value. Read-only, one line per figure, so a long list of creatures killed scrolls rather than
/// stretching the window.
/// </summary>
public sealed class FigureList : BufferedListView
{
    /// <param name="nameWidth">Width, in logical pixels, the names want.</param>
    /// <param name="valueWidth">Width, in logical pixels, of the value beside each name.</param>
    public FigureList(int nameWidth, int valueWidth)
    {
        View = View.Details;
        FullRowSelect = true;
        HeaderStyle = ColumnHeaderStyle.None;
        Columns.Add("Figure", LogicalToDeviceUnits(nameWidth));
        Columns.Add("Value", LogicalToDeviceUnits(valueWidth));
    }

    /// <summary>Show these sections, in their order, in place of whatever was shown.</summary>
    public void Draw(IReadOnlyList<ReportSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        BeginUpdate();
        try
        {
            Items.Clear();
            foreach (ReportSection section in sections)
            {
                // A blank line between sections, none before the first.
                if (Items.Count > 0)
                {
                    Items.Add(new ListViewItem(""));
                }
                Items.Add(new ListViewItem(section.Heading)
                {
                    Font = new Font(Font, FontStyle.Bold),
                    ForeColor = Theme.Accent,
                });
                foreach (ReportRow row in section.Rows)
                {
                    // Indented under the heading, so the sections read apart at a glance.
                    Items.Add(new ListViewItem(["   " + row.Name, row.Value]));
                }
            }
        }
        finally
        {
            EndUpdate();
        }
    }
}
