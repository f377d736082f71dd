namespace MegaMudManager.Core;

/// <summary>
/// A notable line that arrived and the lines around it: the lines before it, and
/// the following lines collected while the capture waits.
/// </summary>
public sealed record NotableCapture(
    DateTime AtUtc,
    NotableLine Line,
    IReadOnlyList<string> Before,
    int Wants)
{
    /// <summary>Following lines, filled in while the capture waits; then final.</summary>
    public List<string> After { get; } = [];

    /// <summary>Following lines still wanted before the capture completes.</summary>
    public int Wants { get; set; } = Wants;

    /// <summary>The reason line, its context, and whatever followed it.</summary>
    public IEnumerable<string> Lines => Before.Append(Line.Reason).Concat(After);
}
