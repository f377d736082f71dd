namespace MegaMudManager.Gui;

/// <summary>
/// A list that repaints off screen. The monitor and the history lists rewrite their cells every
/// few seconds, and a plain ListView flickers on every one of those passes.
/// </summary>
public class BufferedListView : ListView
{
    public BufferedListView()
    {
        DoubleBuffered = true;
    }
}
