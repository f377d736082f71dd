/*
 * Runs chat text through StatsParser.Apply into a fresh SessionStats and checks the result through
 * Totals, which flattens every running total into one string, so each assertion covers damage
 * dealt, damage taken per monster, healing, experience, kills and damage from other sources at
 * once. The other cases check that an overlong line counts for nothing, that a session's own
 * message file is consulted before the stock wording, and how hourly experience rates come out of
 * SessionStats and MmpActivity.
 */
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

public class StatsParserTests
{
    /// <summary>
    /// A fixed UTC instant, so the rate tests do not depend on the clock.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void FightTranscriptBecomesSessionTotals()
    {
        var stats = new SessionStats();

        // Apply reports whether any line was counted.
        var counted = StatsParser.Apply(stats,
            "You hit the troll for 12 damage.\r\nThe troll hits you for 8 damage.\r\n" +
            "The troll is dead!\r\nYou gain 150 experience.\r\nYou are healed for 5.\r\n");

        Assert.True(counted);
        // Worked: the 8 the troll hit for is filed under taken and under the troll, the death line
        // gives one troll kill, and the 150 experience goes to xp.
        Assert.Equal("dealt 12, taken 8 [troll:8], healed 5, xp 150, kills [troll:1], other []", Totals(stats));
    }

    /// <summary>Whose damage a line is, and what survives colour codes and the stats prompt.</summary>
    [Theory]
    [InlineData("\u001b[1;31m[HP=91/MA=20]:You hit the orc for 7 damage.\u001b[0m",
                "dealt 7, taken 0 [], healed 0, xp 0, kills [], other []")]
    [InlineData("The goblin takes 7 damage from poison.",           // over time: to its source
                "dealt 0, taken 0 [], healed 0, xp 0, kills [], other [poison:7]")]
    [InlineData("Aytheos slashes the big orc for 9 damage.",        // someone else's hit
                "dealt 0, taken 0 [], healed 0, xp 0, kills [], other [Aytheos:9]")]
    [InlineData("The nasty orc, king of pigs, hits you for 4 damage.",
                "dealt 0, taken 4 [orc:4], healed 0, xp 0, kills [], other []")]
    [InlineData("You gain 10 experience.",                          // no death line before it
                "dealt 0, taken 0 [], healed 0, xp 10, kills [unknown:1], other []")]
    public void LinesAreCreditedToWhoeverDealtThem(string text, string totals)
    {
        var stats = new SessionStats();
        StatsParser.Apply(stats, text);
        Assert.Equal(totals, Totals(stats));
    }

    [Fact]
    public void OverlongLineIsCutBeforeItIsMatched()
    {
        var stats = new SessionStats();

        // A name of 600 characters makes the line too long, so Apply reports nothing counted and
        // the 12 damage never reaches the totals.
        Assert.False(StatsParser.Apply(stats, "You hit the " + new string('x', 600) + " for 12 damage."));
        Assert.Equal(0, stats.DamageTotal);
    }

    /// <summary>A session's own message catalogue is consulted before the stock wording.</summary>
    [Fact]
    public void SessionCatalogueWinsOverStockWording()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "[Other]\r\nVenom=You are stung for %d damage by venom\r\n");
            // In the catalogue line, %d marks where the number is read, and the key, Venom,
            // becomes the source under other damage.
            var stats = new SessionStats { OwnCatalogue = MegaMudMessages.Load([file]) };

            Assert.True(StatsParser.Apply(stats, "You are stung for 6 damage by venom."));
            Assert.Equal("dealt 0, taken 0 [], healed 0, xp 0, kills [], other [Venom:6]", Totals(stats));
        }
        finally { File.Delete(file); }
    }

    /// <summary>The copy handed to the UI thread measures its rate from the same mark.</summary>
    [Fact]
    public void CopyMeasuresTheRateFromTheMark()
    {
        var stats = new SessionStats { StartedUtc = T0, XpTotal = 10_000 };
        stats.MarkRateBaseline(T0.AddHours(1));
        stats.XpTotal = 12_000;

        // Worked: the baseline is marked at one hour with 10,000 xp and xp is raised to 12,000
        // afterwards, so the copy has to carry that mark to give the same rate at an hour and a
        // half.
        Assert.Equal(stats.RatePerHour(T0.AddHours(1.5)), stats.CopyForReading().RatePerHour(T0.AddHours(1.5)));
    }

    /// <summary>Exp lost on a death makes the bridged rate negative, and gives no time to level.</summary>
    [Fact]
    public void ExpLostMakesTheRateNegative()
    {
        var activity = new MmpActivity();
        activity.OnExp(5_000, T0);
        activity.OnExp(4_000, T0.AddMinutes(6));

        // Worked: 1,000 experience lost over 6 minutes, a tenth of an hour, gives -10,000 per
        // hour.
        Assert.Equal(-10_000, activity.ExpPerHour(T0.AddMinutes(6)));
        // With a negative rate, TimeToLevel gives null rather than a time.
        Assert.Null(MmpActivity.TimeToLevel(1_000, activity.ExpPerHour(T0.AddMinutes(6))));
    }

    /// <summary>
    /// Entries appear in the order the dictionaries enumerate them, and an empty one prints as [].
    /// </summary>
    private static string Totals(SessionStats s) =>
        $"dealt {s.DamageTotal}, taken {s.TakenTotal} [{string.Join(",", s.MonsterHits.Select(m => $"{m.Key}:{m.Value.Total}"))}], " +
        $"healed {s.HealingTotal}, xp {s.XpTotal}, kills [{string.Join(",", s.Kills.Select(k => $"{k.Key}:{k.Value}"))}], " +
        $"other [{string.Join(",", s.OtherDamage.Select(o => $"{o.Key}:{o.Value.Total}"))}]";
}
