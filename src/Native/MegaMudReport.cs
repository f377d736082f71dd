namespace MegaMudManager.Native;

/// <summary>What MegaMUD's statistics, time and session windows are showing right now, read from the
/// windows themselves.</summary>
public sealed record MegaMudReport(
    IReadOnlyList<Core.MegaMudFigure> Stats,
    IReadOnlyList<Core.MegaMudFigure> Time,
    IReadOnlyList<Core.MegaMudFigure> Session)
{
    /// <summary>A report with no figures from any window.</summary>
    public static MegaMudReport Empty { get; } = new(Array.Empty<Core.MegaMudFigure>(),
                                                     Array.Empty<Core.MegaMudFigure>(),
                                                     Array.Empty<Core.MegaMudFigure>());

    /// <summary>
    /// True only when all three windows gave nothing, so one window still showing keeps the report.
    /// </summary>
    public bool IsEmpty => Stats.Count == 0 && Time.Count == 0 && Session.Count == 0;

    /// <summary>The readings in the snapshot's own shape: <c>"{window}/{label}"</c>, with a figure's
    /// further values numbered after it.</summary>
    public Core.MegaMudSnapshot ToSnapshot(DateTime readAtUtc)
    {
        var snap = new Core.MegaMudSnapshot { ReadAtUtc = readAtUtc };
        void Take(string window, IReadOnlyList<Core.MegaMudFigure> figures)
        {
            foreach (var figure in figures)
            {
                // A later figure with the same window and label overwrites an earlier one.
                snap.Figures[window + "/" + figure.Name] = figure.Value;
                for (var n = 0; n < figure.Extra.Count; n++)
                    snap.Figures[$"{window}/{figure.Name} [{n + 1}]"] = figure.Extra[n];
            }
        }
        Take("Stats", Stats);
        Take("Time", Time);
        Take("Session", Session);
        return snap;
    }

    /// <summary>
    /// Looked up only in the Stats window's figures.
    /// </summary>
    public string? WillLevelIn => Core.MegaMudFigures.Value(Stats, "Will level in");
    public string? ExperienceMade => Core.MegaMudFigures.Value(Stats, "Exp. made");
    public string? ExperienceRate => Core.MegaMudFigures.Value(Stats, "Exp. rate");
}
