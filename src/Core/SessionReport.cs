using System.Globalization;
using MegaMudManager.Native;

namespace MegaMudManager.Core;

/// <summary>
/// The figures of one MegaMud session, gathered as MegaMud shows them.
///
/// It takes pieces rather than the window, so the mapping can be tested without
/// one. A figure MegaMud has not shown comes back as nothing, and nothing is
/// what is printed: the window opens on figures of 0, and a "0" there would be
/// this manager's invention rather than MegaMud's.
/// </summary>
public sealed class SessionReport
{
    /// <summary>
    /// The title of the list of creatures a report shows the figures of, so the
    /// report that puts it on the page and the report that reads it back look
    /// for the same thing.
    /// </summary>
    public const string KilledHeading = "Killed";

    /// <summary>
    /// What happened, in words: deaths, escapes, lost connections.
    /// </summary>
    public string Happened { get; private init; } = "";

    /// <summary>
    /// Ran. How long it has been going, as MegaMud shows it, and where MegaMud
    /// shows nothing, the session's own duration, with the figure saying which.
    /// </summary>
    public Figure Ran { get; private init; } = Figure.Unknown;

    /// <summary>
    /// Exp. The experience earned, as MegaMud shows it, or as relayed where it
    /// shows nothing.
    /// </summary>
    public Figure Experience { get; private init; } = Figure.Unknown;

    /// <summary>
    /// Rate. Earning, as MegaMud works it out.
    /// </summary>
    public Figure Rate { get; private init; } = Figure.Unknown;

    /// <summary>To level: how long until MegaMud expects to level.</summary>
    public Figure ToLevel { get; private init; } = Figure.Unknown;

    /// <summary>Kills, as relayed.</summary>
    public Figure Killed { get; private init; } = Figure.Unknown;

    /// <summary>Damage taken, as relayed.</summary>
    public Figure Taken { get; private init; } = Figure.Unknown;

    /// <summary>Healing, as relayed.</summary>
    public Figure Healed { get; private init; } = Figure.Unknown;

    /// <summary>The deaths relayed, or Unknown where there were none.</summary>
    public Figure Died { get; private init; } = Figure.Unknown;

    /// <summary>The loop running.</summary>
    public Figure Loop { get; private init; } = Figure.Unknown;

    /// <summary>The configuration running.</summary>
    public Figure Config { get; private init; } = Figure.Unknown;

    /// <summary>The level on the character's sheet, where it has one.</summary>
    public Figure Level { get; private init; } = Figure.Unknown;

    /// <summary>Where the session's figures came from.</summary>
    public Figure Source { get; private init; } = Figure.Unknown;

    private SessionReport(HistoryEntry entry)
    {
        Entry = entry;
    }

    public HistoryEntry Entry { get; }

    public DateTime EndedUtc => Entry.EndedUtc;

    /// <summary>
    /// Whether the session is still running, so the cells are the live window.
    /// </summary>
    public bool Running { get; private init; }

    /// <summary>
    /// Tells two readings of a session apart.
    /// </summary>
    public string Key => Running ? "live:" + Entry.Character + ":" + Entry.Config : $"done:{Entry.EndedUtc.Ticks}:{Entry.StartedUtc.Ticks}";

    /// <summary>Config, Ran, Exp, Rate, To lv, Killed, Loop, Level, Taken, Healed.</summary>
    public IReadOnlyList<Figure> Cells => [Config, Ran, Experience, Rate, ToLevel, Killed, Loop, Level, Taken, Healed];

    /// <summary>A fuller account of the same figures: every statistic, in windows of its own.</summary>
    public IReadOnlyList<ReportSection> Detail { get; private init; } = Array.Empty<ReportSection>();

    /// <summary>The events logged during the session, latest first.</summary>
    public IReadOnlyList<LoggedEvent> Events { get; private init; } = Array.Empty<LoggedEvent>();

    /// <summary>
    /// Whether the relay counted anything at all for the session.
    /// </summary>
    public static bool WasRelayed(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Any nonzero count, or any killed creature, makes every relayed figure print, including
        // zeros. With none, all of them stay Unknown rather than showing 0.
        return entry.DamageDealt > 0 || entry.DamageTaken > 0 || entry.Healing > 0 || entry.Kills > 0 || entry.ExperienceCountedByRelay > 0 || entry.Killed.Count > 0 || entry.Deaths > 0;
    }

    /// <summary>
    /// The word for what happened, in the words this manager uses.
    /// </summary>
    public static string Name(string kind) => kind switch
    {
        "death" => "Died",
        "escape" => "Got out",
        "disconnected" => "Went offline",
        "reconnected" => "Back online",
        "lives" => "Lives left",
        "party-down" => "Party member down",
        "stats-cleared" => "Figures started again",
        _ => kind,
    };

    /// <summary>
    /// What happened, in words: deaths, escapes, lost connections.
    /// </summary>
    public static string Summarise(IEnumerable<LoggedEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
        {
            // Kinds are counted ignoring case, so "Death" and "death" add up together. Kinds not
            // in Nouns are counted but never printed.
            counts[e.Kind] = counts.GetValueOrDefault(e.Kind) + 1;
        }

        var parts = new List<string>();
        // Parts follow the order of Nouns, not the order of the events.
        foreach (var (kind, noun) in Nouns)
        {
            if (counts.TryGetValue(kind, out var n) && n > 0)
            {
                parts.Add(SessionRows.Plural(n, noun));
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The report of one session, with the events that fell within it.
    /// </summary>
    public static SessionReport For(HistoryEntry entry, IEnumerable<LoggedEvent>? events = null, bool running = false)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var mm = entry.MegaMud;
        var during = During(entry, events);

        return new SessionReport(entry)
        {
            Ran = Figure.FromMegaMud(mm?.Duration) is { IsKnown: true } megaRan ? megaRan : new(Describe(entry.Duration), FigureSource.Relay),
            Experience = Figure.FromMegaMud(mm?.ExperienceMade) is { IsKnown: true } megaExperience ? megaExperience : Relayed(entry, entry.ExperienceCountedByRelay),
            Rate = Figure.FromMegaMud(mm?.ExperienceRate),
            ToLevel = Figure.FromMegaMud(mm?.WillLevelIn),
            Killed = Relayed(entry, entry.Kills),
            Taken = Relayed(entry, entry.DamageTaken),
            Healed = Relayed(entry, entry.Healing),
            Died = entry.Deaths > 0 ? Relayed(entry, entry.Deaths) : Figure.Unknown,
            Loop = Figure.FromMegaMud(entry.Loop),
            Config = Figure.FromMegaMud(entry.Config),
            Level = Figure.FromMegaMud(entry.Player?.Level is { } level ? level.ToString() : null),
            Source = string.IsNullOrWhiteSpace(entry.Source) ? Figure.Unknown : new(entry.Source, entry.Source == "Status Bar" ? FigureSource.MegaMud : FigureSource.Relay),
            Running = running,
            Happened = entry.KeptBeforeReset ? Join("kept before a reset", Summarise(during)) : Summarise(during),
            Events = during,
            Detail = DetailOf(entry, during),
        };
    }

    /// <summary>The events within the session, latest first.</summary>
    private static LoggedEvent[] During(HistoryEntry entry, IEnumerable<LoggedEvent>? events) =>
        events is null
            ? Array.Empty<LoggedEvent>()
            : events.Where(e => e.AtUtc >= entry.StartedUtc && e.AtUtc <= entry.EndedUtc).OrderByDescending(e => e.AtUtc).ToArray();

    private static string Join(string first, string second) => second.Length == 0 ? first : first + ", " + second;

    /// <summary>The windows below the headline, in the order they end up in the report.</summary>
    private static readonly string[] WindowOrder = ["Stats", "Session", "Time"];

    /// <summary>The words each kind of event reports under, singular and plural.</summary>
    private static readonly (string Kind, string Noun)[] Nouns =
        [("death", "death"), ("escape", "escape"), ("disconnected", "disconnect"), ("party-down", "party member down"), ("stats-cleared", "restart")];

    /// <summary>A relayed count, or Unknown where the relay counted nothing for the session.</summary>
    private static Figure Relayed(HistoryEntry entry, long value) =>
        WasRelayed(entry) ? Figure.FromRelay(value.ToString("N0")) : Figure.Unknown;

    /// <summary>
    /// MegaMud's own figures, the character sheet as saved, the creatures
    /// killed and what happened during the session.
    /// </summary>
    private static List<ReportSection> DetailOf(HistoryEntry entry, LoggedEvent[] during)
    {
        var sections = new List<ReportSection>();

        // MegaMud's figures come first, then the sheet, the creatures killed and the events. Each
        // section is left out when it would be empty.
        if (entry.MegaMud is { } snapshot && snapshot.HasAnything)
        {
            sections.AddRange(FiguresOf(snapshot));
        }

        if (entry.Player is { HasAnything: true } sheet)
        {
            var row = new List<ReportRow>();

            void By(string name, object? value)
            {
                if (value is not null)
                {
                    // N0 groups the thousands of numeric values, such as "12,345".
                    row.Add(new(name, $"{value:N0}"));
                }
            }

            By("Level", sheet.Level);
            By("Experience", sheet.Experience);
            By("Lives", sheet.Lives);
            By("Character points", sheet.CharacterPoints);
            By("Max health", sheet.MaxHealth);
            By("Max mana", sheet.MaxMana);
            if (row.Count > 0)
            {
                sections.Add(new("Character, as saved", row));
            }
        }

        if (entry.Killed.Count > 0)
        {
            // The most-killed creatures come first. Ties are broken by name, ignoring case, so the
            // order stays stable from one reading to the next.
            sections.Add(new(KilledHeading, entry.Killed.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => new ReportRow(k.Key, k.Value.ToString("N0"))).ToList()));
        }

        if (during.Length > 0)
        {
            // Events are shown by local short time. Any reason is appended after a dash.
            sections.Add(new("What happened", during.Select(e => new ReportRow(e.AtUtc.ToLocalTime().ToString("t"), string.IsNullOrWhiteSpace(e.Reason) ? Name(e.Kind) : $"{Name(e.Kind)} - {e.Reason}")).ToList()));
        }

        return sections;
    }

    /// <summary>
    /// MegaMud's own figures: every group the window shows, in its own rows,
    /// with columns it was split into set back together. What a row holds is
    /// still the scrap of text the window printed.
    /// </summary>
    public static IReadOnlyList<ReportSection> FiguresOf(MegaMudSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var windows = new List<string>();
        var rows = new Dictionary<string, List<ReportRow>>(StringComparer.OrdinalIgnoreCase);
        var columns = new Dictionary<string, List<(int Index, string Value)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (caption, value) in snapshot.Figures)
        {
            // Blank values are skipped before any window is recorded, so a window that showed only
            // blanks gets no section.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var slash = caption.IndexOf('/', StringComparison.Ordinal);
            // A caption with no slash belongs to the window named "MegaMUD". Only the first slash
            // splits, so "Stats/A/B" is window "Stats", name "A/B".
            var window = slash < 0 ? "MegaMUD" : caption[..slash];
            var name = slash < 0 ? caption : caption[(slash + 1)..];

            // A caption such as "Exp [2]" files its value under window/row and is folded into that
            // row at the end. If the window never shows the bare row, those column values are
            // never printed.
            var (row, index) = Column(name);
            if (row is not null)
            {
                if (!columns.TryGetValue(window + "/" + row, out var set))
                {
                    columns[window + "/" + row] = set = [];
                }

                set.Add((index, value));
                continue;
            }

            if (!rows.TryGetValue(window, out var list))
            {
                windows.Add(window);
                rows[window] = list = [];
            }

            list.Add(new(name, value));
        }

        // Windows named in WindowOrder come first, in that order; any other window sorts after
        // them in the order first met, since OrderBy is stable. Each row whose name has split
        // columns gets its own value first, then the columns by number, joined with four spaces:
        // "Exp" = "10", "Exp [2]" = "20", "Exp [1]" = "5" prints as "10    5    20".
        return windows.OrderBy(w => { var at = Array.IndexOf(WindowOrder, w); return at < 0 ? int.MaxValue : at; })
            .Select(w => new ReportSection(Heading(w), rows[w].Select(r => columns.TryGetValue(w + "/" + r.Name, out var set) ? r with { Value = string.Join("    ", set.OrderBy(x => x.Index).Select(x => x.Value).Prepend(r.Value)) } : r).ToList()))
            .ToList();
    }

    /// <summary>
    /// The name and the number MegaMud split a value into, where it did:
    /// "Name [2]" is column 2 of "Name".
    /// </summary>
    private static (string? Name, int Index) Column(string caption)
    {
        const string marker = " [";
        var start = caption.LastIndexOf(marker, StringComparison.Ordinal);
        // The marker must not start the caption, so " [3]" alone stays a plain row. LastIndexOf
        // means "A [x] [2]" reads as row "A [x]", column 2. A non-numeric index such as "Name [a]"
        // also leaves it a plain row.
        return start > 0 && caption.EndsWith(']') && int.TryParse(caption[(start + marker.Length)..^1], out var index) ? (caption[..start], index) : (null, 0);
    }

    /// <summary>The name a window's group is headed by.</summary>
    private static string Heading(string window) => window switch
    {
        "Stats" => "Statistics",
        "Session" => "Session",
        "Time" => "Time analysis",
        _ => window,
    };

    /// <summary>
    /// A MegaMud rate as a number, with "k/hr" taken as thousands.
    /// </summary>
    public static double? PerHour(string rate)
    {
        if (string.IsNullOrWhiteSpace(rate))
        {
            return null;
        }

        // Commas are kept so the invariant culture reads them as thousands separators: "2,500k/hr"
        // gives 2500000.
        var number = new string(rate.TakeWhile(c => char.IsDigit(c) || c is ',' or '.').ToArray());
        if (!double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // The "k/hr" check looks anywhere in the text, not only right after the number.
        return rate.Contains("k/hr", StringComparison.OrdinalIgnoreCase) ? value * 1000 : value;
    }

    /// <summary>Where the figure is a plain number, for totalling and sorting.</summary>
    public static double? AsNumber(Figure figure)
    {
        if (!figure.IsKnown)
        {
            return null;
        }

        // Only text with "/hr" is taken as a rate. "1.2k/hr" gives 1200. A plain "1,200" falls
        // through to the number parse below.
        if (PerHour(figure.Text) is { } rate && figure.Text.Contains("/hr", StringComparison.OrdinalIgnoreCase))
        {
            return rate;
        }

        // A time such as "01:30:00" reads as 5400 seconds. The colon check keeps plain numbers
        // away from TimeSpan.TryParse, which would read "12" as twelve days.
        if (figure.Text.Contains(':', StringComparison.Ordinal) && TimeSpan.TryParse(figure.Text, out var span))
        {
            return span.TotalSeconds;
        }

        // The report's own "1h 12m" or "12m" (Describe) reads as seconds as well, so a Ran column
        // that mixes it with MegaMud's clock sorts in one unit; its "under a minute" reads as 0,
        // below "1m".
        if (figure.Text == "under a minute") return 0;
        if (System.Text.RegularExpressions.Regex.Match(figure.Text, @"^(?:(\d+)h )?(\d+)m$") is { Success: true } ran)
        {
            return ((ran.Groups[1].Success ? int.Parse(ran.Groups[1].Value, CultureInfo.InvariantCulture) : 0) * 60
                + int.Parse(ran.Groups[2].Value, CultureInfo.InvariantCulture)) * 60d;
        }

        // Only the leading digits, commas and points count, so "1,234 left" gives 1234. Text that
        // starts with anything else gives null.
        var number = new string(figure.Text.TakeWhile(c => char.IsDigit(c) || c is ',' or '.').ToArray());
        return double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>How long, in the words the windows use: "1h 12m", "12m", "under a minute".</summary>
    public static string Describe(TimeSpan span) => span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m" : "under a minute";
}
