/*
 * Checks how finished sessions and logged events are written, filed by character and config, and
 * read back: start-time correction, trimming of kill lists, skipping of torn lines, and the
 * refiling of legacy flat files and unattributed records. Each test writes under the temporary
 * root that DataFolderScope sets up, then asserts both on what SessionHistory, EventLog and
 * HistoryStore return and on the files they leave on disk.
 */
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// Session history and the event log, as the History panel writes and reads them. Each test uses
/// its own character: both stores reorganise a character's files only once per process.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class HistoryTests : DataFolderScope
{
    /// <summary>
    /// A fixed UTC moment, so every duration and ordering below follows from known offsets rather
    /// than from the clock.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void FinishedSessionIsWrittenAndReadBackUnderItsConfig()
    {
        var stats = new SessionStats { StartedUtc = T0, DamageTotal = 500, XpTotal = 1200 };
        stats.Kills["orc"] = 3;

        // MegaMUD's own figure stays text exactly as shown, "1,200", kept beside the relay's count
        // and read back through MegaMud.ExperienceMade.
        var megaMud = new MegaMudSnapshot { Figures = { ["stats/exp. made"] = "1,200" } };
        // The config comes from the character file's name without its extension, so strider.ini
        // files this entry under "strider".
        SessionHistory.Append(SessionHistory.EntryFor(stats, "Aragorn", "Omniverse", T0.AddHours(2), megaMud,
            characterFile: Path.Combine(Root, "Chars", "strider.ini")));

        var read = Assert.Single(SessionHistory.ReadFor("Aragorn", "strider"));
        // Duration is end minus start: T0 plus 2 hours less T0 gives 2 hours; Kills is 3 from the
        // single orc entry.
        Assert.Equal(("strider", "Omniverse", 500L, 3L, 1200L, TimeSpan.FromHours(2), "1,200"),
            (read.Config, read.Bbs, read.DamageDealt, read.Kills, read.ExperienceCountedByRelay, read.Duration, read.MegaMud?.ExperienceMade));
        // Entries land in history/<character>/<config>.jsonl under the data root.
        Assert.True(File.Exists(Path.Combine(Root, "history", "Aragorn", "strider.jsonl")));
    }

    [Fact]
    public void EventsAreWrittenAndReadBackNewestFirst()
    {
        EventLog.Append(new LoggedEvent { AtUtc = T0, Kind = EventLog.Death, Character = "Boromir", Config = "boro", Reason = "orcs" });
        // Appended oldest first; the assertion below expects them back newest first.
        EventLog.Append(new LoggedEvent { AtUtc = T0.AddMinutes(5), Kind = EventLog.Reconnected, Character = "Boromir", Config = "boro" });

        Assert.Equal(new[] { EventLog.Reconnected, EventLog.Death }, EventLog.For("Boromir", "boro").Select(e => e.Kind));
    }

    /// <summary>Healing and a character sheet alone are not a session worth a line.</summary>
    [Fact]
    public void SessionThatCountedNothingIsNotRecorded()
    {
        // Only healing is counted here, with no damage, experience or kills.
        var stats = new SessionStats { StartedUtc = T0, HealingTotal = 40 };

        SessionHistory.Append(SessionHistory.EntryFor(stats, "Bilbo", "Omniverse", T0.AddHours(1),
            player: new PlayerRecord { Level = 3 }));

        Assert.Empty(SessionHistory.ReadFor("Bilbo"));
        // Not even the history folder is created for a session that is not kept.
        Assert.False(Directory.Exists(Path.Combine(Root, "history")));
    }

    /// <summary>The start goes back to the first sighting or MegaMUD's own duration, never forward.</summary>
    [Theory]
    [InlineData(null, null, 60)]
    [InlineData(90, null, 90)]
    [InlineData(90, "02:30:00", 150)]
    [InlineData(30, "00:10:00", 60)]
    [InlineData(null, "00:00:00", 60)]
    public void StartMovesBackToTheEarliestKnownMoment(int? seenMinutesBefore, string? duration, int startMinutesBefore)
    {
        var end = T0.AddHours(3);
        var snapshot = new MegaMudSnapshot();
        if (duration != null) snapshot.Figures["Stats/Duration"] = duration;

        var entry = SessionHistory.EntryFor(new SessionStats { StartedUtc = end.AddMinutes(-60) }, "Gandalf", "Omniverse", end,
            snapshot, seenMinutesBefore is { } m ? end.AddMinutes(-m) : null);

        // Stats start 60 minutes before the end; a sighting 90 minutes back moves it to 90, and a
        // duration of 2:30 to 150; a sighting at 30 and a duration of 10 minutes are both later
        // than 60, so the start stays put.
        Assert.Equal(end.AddMinutes(-startMinutesBefore), entry.StartedUtc);
    }

    [Fact]
    public void EntryKeepsOnlyTheMostKilled()
    {
        var stats = new SessionStats();
        // Thirty monsters with kill counts 1 to 30.
        for (var i = 1; i <= 30; i++) stats.Kills["monster " + i] = i;

        var entry = SessionHistory.EntryFor(stats, "Legolas", "Omniverse", DateTime.UtcNow);

        Assert.Equal(SessionHistory.MostKilled, entry.Killed.Count);
        // The smallest count kept is 6, so the kept entries are counts 6 to 30, the highest ones.
        Assert.Equal(6, entry.Killed.Values.Min());
    }

    /// <summary>One torn line, as a crash mid-append leaves, costs that line and not the file.</summary>
    [Fact]
    public void TornLinesAreSkippedNotFatal()
    {
        // The second line is cut off mid-string and is followed by a blank line; both are dropped,
        // while the records on either side survive.
        var history = Write("h.jsonl", "{\"character\":\"Gimli\",\"kills\":1}\n{\"character\":\"Gim\n\n{\"character\":\"Gimli\",\"kills\":2}\n");
        var events = Write("e.jsonl", "{\"kind\":\"death\"}\n{\"kind\":\"esc\n{\"kind\":\"escape\"}\n");

        Assert.Equal(new[] { 1L, 2L }, SessionHistory.Read(history).Select(e => e.Kills));
        // Events come back newest first, the reverse of file order, whereas session history keeps
        // file order.
        Assert.Equal(new[] { "escape", "death" }, EventLog.Read(events).Select(e => e.Kind));
    }

    /// <summary>An older build's one flat file per character is split by each record's config.</summary>
    [Fact]
    public void LegacyFlatFileIsSplitByConfigAndKept()
    {
        // One flat file per character: two records name different configs, and one names none.
        Write(Path.Combine("history", "Elrond.jsonl"),
            "{\"character\":\"Elrond\",\"kills\":1,\"config\":\"rivendell\"}\n" +
            "{\"character\":\"Elrond\",\"kills\":2,\"config\":\"lothlorien\"}\n" +
            "{\"character\":\"Elrond\",\"kills\":4}\n");

        var read = SessionHistory.ReadFor("Elrond", "rivendell");

        // The record with no config is read along with rivendell's, giving kills 1 and 4; order is
        // not part of the check.
        Assert.Equal(new[] { 1L, 4L }, read.Select(e => e.Kills).OrderBy(k => k));
        var folder = Path.Combine(Root, "history", "Elrond");
        Assert.True(File.Exists(Path.Combine(folder, "lothlorien.jsonl")));
        // The flat file is renamed with a .migrated suffix rather than deleted.
        Assert.True(File.Exists(Path.Combine(Root, "history", "Elrond.jsonl.migrated")));
        Assert.False(File.Exists(Path.Combine(Root, "history", "Elrond.jsonl")));
    }

    /// <summary>Unattributed records that do name a config are moved under it; the rest stay.</summary>
    [Fact]
    public void UnattributedRecordsNamingAConfigAreRefiled()
    {
        // One event names the ithilien config, and the other names no config at all.
        var unattributed = Write(Path.Combine("events", "Faramir", HistoryStore.Unattributed + ".jsonl"),
            "{\"kind\":\"death\",\"config\":\"ithilien\",\"at\":\"2024-03-01T12:00:00Z\"}\n" +
            "{\"kind\":\"escape\",\"at\":\"2024-03-01T13:00:00Z\"}\n");

        // Reading ithilien gives its own refiled death together with the still-unattributed
        // escape, newest first: 13:00 before 12:00.
        Assert.Equal(new[] { "escape", "death" }, EventLog.For("Faramir", "ithilien").Select(e => e.Kind));
        Assert.Equal("death", Assert.Single(EventLog.Read(Path.Combine(Root, "events", "Faramir", "ithilien.jsonl"))).Kind);
        Assert.Equal("escape", Assert.Single(EventLog.Read(unattributed)).Kind);
        // No intermediate .refiling file is left behind once the move is done.
        Assert.False(File.Exists(unattributed + ".refiling"));
    }

    /// <summary>Names off a window become safe folder and file names.</summary>
    [Theory]
    [InlineData("Sam/Wise", "cfg", "Sam_Wise", "cfg.jsonl")]
    [InlineData("  ", "cfg", "unnamed", "cfg.jsonl")]
    [InlineData("Sam", " ", "Sam", HistoryStore.Unattributed + ".jsonl")]
    public void FilesAreNamedSafely(string character, string? config, string folder, string file) =>
        Assert.Equal(Path.Combine("root", folder, file), HistoryStore.FileFor("root", character, config));
}
