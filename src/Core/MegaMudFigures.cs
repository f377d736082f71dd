namespace MegaMudManager.Core;

/// <summary>
/// One figure in one of the client's statistics windows: its label, the value beside it, and any
/// further values on the same line.
/// </summary>
public sealed record MegaMudFigure(string Name, string Value, IReadOnlyList<string> Extra);

/// <summary>
/// Turns the loose text controls of a statistics window into labelled figures. The window names
/// nothing: a label is only a label because of where it stands, so figures are paired by layout.
/// </summary>
public static class MegaMudFigures
{
    /// <summary>One text control of the window, with its position on screen.</summary>
    public sealed record Control(int Id, string Text, int Top, int Left);

    /// <summary>
    /// Controls whose tops are this close stand on one line; static labels and the values beside
    /// them are rarely laid out to the exact pixel.
    /// </summary>
    private const int SameLine = 4;

    /// <summary>
    /// Reads the window line by line, left to right. A text ending in a colon starts a figure, and
    /// every text after it on the line is its value; a line with no such label takes its first text
    /// as the label. A label with nothing after it is a heading, not a figure.
    /// </summary>
    public static IReadOnlyList<MegaMudFigure> From(IReadOnlyList<Control> controls)
    {
        var figures = new List<MegaMudFigure>();
        var ordered = controls.OrderBy(c => c.Top).ThenBy(c => c.Left).ToList();
        var i = 0;
        while (i < ordered.Count)
        {
            var line = new List<Control> { ordered[i] };
            for (i++; i < ordered.Count && ordered[i].Top - line[0].Top <= SameLine; i++)
                line.Add(ordered[i]);
            line.Sort((a, b) => a.Left.CompareTo(b.Left));
            Pair(line, figures);
        }
        return figures;
    }

    private static void Pair(List<Control> line, List<MegaMudFigure> figures)
    {
        string? label = null;
        var values = new List<string>();
        void Flush()
        {
            if (label is not null && values.Count > 0)
                figures.Add(new MegaMudFigure(label, values[0], values.Skip(1).ToList()));
            values.Clear();
        }

        foreach (var control in line)
        {
            var text = control.Text.Trim();
            if (text.EndsWith(':') || label is null)
            {
                Flush();
                label = text.TrimEnd(':').Trim();
            }
            else values.Add(text);
        }
        Flush();
    }

    /// <summary>The value labelled <paramref name="name"/>, ignoring case; null when it is not shown.</summary>
    public static string? Value(IReadOnlyList<MegaMudFigure> figures, string name)
        => figures.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
}
