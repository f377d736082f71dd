/*
 * Checks how SessionReport turns a HistoryEntry, with its relay counts and a MegaMUD snapshot,
 * into table cells, detail sections and "what happened" text. It also checks how MegaMUD figure
 * text is grouped by window and read as numbers. Cells renders each unknown cell as "-", so a
 * missing figure can be told apart from a 0.
 */
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

public class SessionReportTests
{
    private static readonly DateTime T0 = new(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ReportPrefersMegaMudsFiguresAndTellsWhatHappened()
    {
        // The relay's 2-hour span and 5000 experience lose to MegaMUD's 01:59:00 and 24,385 in the
        // cells. The kills cell, however, shows the relay's 40, not the snapshot's
        // Session/Killed=41.
        var entry = new HistoryEntry
        {
            Character = "Sam", Config = "sam", Loop = "Deep Halls", StartedUtc = T0, EndedUtc = T0.AddHours(2),
            Kills = 40, DamageTaken = 900, Healing = 300, ExperienceCountedByRelay = 5000,
            MegaMud = Snapshot("Stats/Duration=01:59:00", "Stats/Exp. made=24,385", "Stats/Exp. rate=12 k/hr",
                "Stats/Will level in=2 days", "Time/Attacking=00:40:00", "Session/Killed=41"),
            Killed = { ["orc"] = 30, ["troll"] = 10 },
        };
        // The disconnect an hour before StartedUtc falls outside the session, so Happened counts
        // only the death and the escape.
        LoggedEvent[] events =
        [
            new() { AtUtc = T0.AddHours(1), Kind = EventLog.Death, Reason = "troll" },
            new() { AtUtc = T0.AddMinutes(90), Kind = EventLog.Escape },
            new() { AtUtc = T0.AddHours(-1), Kind = EventLog.Disconnected },   // before the session
        ];

        var report = SessionReport.For(entry, events);

        Assert.Equal("sam|01:59:00|24,385|12 k/hr|2 days|40|Deep Halls|-|900|300", Cells(report));
        Assert.Equal(FigureSource.MegaMud, report.Experience.Source);
        Assert.Equal("1 death, 1 escape", report.Happened);
        Assert.Equal(new[] { "Statistics", "Session", "Time analysis", SessionReport.KilledHeading, "What happened" },
            report.Detail.Select(s => s.Heading));
    }

    /// <summary>A session the relay counted nothing for shows "-", not a 0 this manager made up.</summary>
    [Fact]
    public void WithNothingRelayedFiguresAreUnknownNotZero()
    {
        // With no snapshot and no relay counts, only the config and the 72-minute span from the
        // start and end times are known.
        var report = SessionReport.For(new HistoryEntry { Config = "sam", StartedUtc = T0, EndedUtc = T0.AddMinutes(72) });

        Assert.Equal("sam|1h 12m|-|-|-|-|-|-|-|-", Cells(report));
        Assert.Equal(FigureSource.Relay, report.Ran.Source);
    }

    /// <summary>MegaMUD's windows become sections; columns it split a value into are set back together.</summary>
    [Theory]
    [InlineData("Stats/Hit=53%;Stats/Hit [2]=26;Stats/Hit [1]=5-49", "Statistics: Hit=53%    5-49    26")]
    [InlineData("Stats/Hit [a]=x", "Statistics: Hit [a]=x")]
    [InlineData("Level=47;Stats/Blank= ", "MegaMUD: Level=47")]
    [InlineData("Misc/A=1;Time/B=2;Stats/C=3", "Statistics: C=3 | Time analysis: B=2 | Misc: A=1")]
    public void FiguresAreGroupedByWindow(string figures, string sections) =>
        Assert.Equal(sections, string.Join(" | ", SessionReport.FiguresOf(Snapshot(figures.Split(';')))
            .Select(s => s.Heading + ": " + string.Join(", ", s.Rows.Select(r => r.Name + "=" + r.Value)))));

    /// <summary>What a figure is worth when the History window totals or sorts by it.</summary>
    [Theory]
    [InlineData("1.2k/hr", 1200d)]
    [InlineData("850 exp/hr", 850d)]
    [InlineData("01:30:00", 5400d)]
    [InlineData("1h 12m", 4320d)]
    [InlineData("under a minute", 0d)]
    [InlineData("12", 12d)]
    [InlineData("1,234 left", 1234d)]
    [InlineData("n/a", null)]
    public void FiguresReadAsNumbers(string text, double? number) =>
        Assert.Equal(number, SessionReport.AsNumber(Figure.FromMegaMud(text)));

    private static MegaMudSnapshot Snapshot(params string[] figures)
    {
        var snapshot = new MegaMudSnapshot();
        // The split is at the first '=', so everything after it, including any later '=', becomes
        // the value.
        foreach (var pair in figures)
            snapshot.Figures[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
        return snapshot;
    }

    /// <summary>
    /// Joining with '|' gives one string per report, so a whole row can be compared in one
    /// assertion.
    /// </summary>
    private static string Cells(SessionReport report) =>
        string.Join("|", report.Cells.Select(c => c.IsKnown ? c.Text : "-"));
}
