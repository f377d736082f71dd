namespace MegaMudManager.Gui;

/// <summary>
/// The window figures are read in: the history window and the detail boxes it opens. Nothing in
/// it is typed into, so Escape closes it, as it would a message box.
/// </summary>
public sealed class StatsForm : Form
{
    public StatsForm()
    {
        KeyPreview = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            Close();
        }
    }
}
