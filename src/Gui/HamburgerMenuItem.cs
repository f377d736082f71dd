namespace MegaMudManager.Gui;

/// <summary>
/// The one item on the manager's menu strip: three bars that open everything else. The strip sits
/// above the tabs, so a single small button keeps it from costing a row of words.
/// </summary>
public sealed class HamburgerMenuItem : ToolStripMenuItem
{
    public HamburgerMenuItem()
    {
        // The text is kept for screen readers and the Alt key, but not drawn.
        Text = "&Menu";
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        Size = new Size(36, 22);
        ToolTipText = "Menu";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Three bars, centred, in the theme's text colour.
        int width = 16;
        int left = (Width - width) / 2;
        int top = (Height - 11) / 2;
        using Pen bar = new(Enabled ? Theme.Foreground : Theme.Muted, 2);
        for (int i = 0; i < 3; i++)
        {
            int y = top + 1 + i * 5;
            e.Graphics.DrawLine(bar, left, y, left + width, y);
        }
    }
}
