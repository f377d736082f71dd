namespace MegaMudManager.Core;

/// <summary>
/// A reported figure together with where it came from.
/// </summary>
public readonly record struct Figure(string Text, FigureSource Source)
{
    /// <summary>
    /// A figure reported by MegaMud, or <see cref="Unknown"/> when the text is blank.
    /// </summary>
    public static Figure FromMegaMud(string text) =>
        string.IsNullOrWhiteSpace(text) ? Unknown : new Figure(text.Trim(), FigureSource.MegaMud);

    /// <summary>
    /// A figure counted by the relay, or <see cref="Unknown"/> when the text is blank.
    /// </summary>
    public static Figure FromRelay(string text) =>
        string.IsNullOrWhiteSpace(text) ? Unknown : new Figure(text.Trim(), FigureSource.Relay);

    /// <summary>
    /// True when <see cref="Text"/> came from a known source.
    /// </summary>
    public bool IsKnown => Source != FigureSource.Unknown;

    /// <summary>
    /// No figure: a character MegaMud has not reported, or a connection where it is absent.
    /// </summary>
    public static readonly Figure Unknown = new("", FigureSource.Unknown);
}

/// <summary>
/// One titled block of rows.
/// </summary>
public sealed record ReportSection(string Heading, IReadOnlyList<ReportRow> Rows);

/// <summary>
/// One Name/Value pair.
/// </summary>
public sealed record ReportRow(string Name, string Value);
