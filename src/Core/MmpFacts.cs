using System;
using System.Linq;

namespace MegaMudManager.Core;

/// <summary>
/// The pure half of every MMP consumer: MMP exports raw values and this turns
/// them into presentation, once, from a single bridge snapshot. No clock, no
/// P/Invoke, no Win32.
/// </summary>
public sealed record MmpFacts(
    MmpStateBlock State,
    long Kills,
    int Deaths,
    TimeSpan? Idle,
    string Target,
    string Encumbered,
    string Trend,
    double? ExpPerHour)
{
    /// <summary>Gathers the facts off a bridge at `nowUtc`.</summary>
    public static MmpFacts From(MmpBridge bridge, DateTime nowUtc)
    {
        // The bridge is read once, and each Activity call gets the same nowUtc, so all the facts
        // describe one moment.
        ArgumentNullException.ThrowIfNull(bridge);
        return new MmpFacts(
            State:        bridge.State,
            Kills:        bridge.CountedKills,
            Deaths:       bridge.Activity.Deaths,
            Idle:         bridge.Activity.IdleFor(nowUtc),
            Target:       bridge.Activity.Target(nowUtc),
            Encumbered:   bridge.Activity.EncumberedStatus(nowUtc),
            Trend:        bridge.Activity.Trend(nowUtc),
            ExpPerHour:   bridge.Activity.ExpPerHour(nowUtc));
    }

    /// <summary>Whole-percent HP, truncated. Null until MMP has published max HP.</summary>
    public int? HealthPercent => State.MaxHp > 0 ? (int)(100L * State.CurHp / State.MaxHp) : null;

    /// <summary>Whole-percent mana, truncated like HP.</summary>
    public int? ManaPercent => State.MaxMana > 0 ? (int)(100L * State.CurMana / State.MaxMana) : null;

    /// <summary>Exact HP for displays that render "cur/max". Null until MMP has
    /// published max HP.</summary>
    public VitalReading HpExact  => State.MaxHp   > 0
        ? new(State.CurHp, State.MaxHp)   : null;

    /// <summary>Exact mana, see <see cref="HpExact"/>.</summary>
    public VitalReading ManaExact => State.MaxMana > 0
        ? new(State.CurMana, State.MaxMana) : null;

    /// <summary>Time-to-level off the bridged XP/h.</summary>
    public string TimeToLevel => MmpActivity.TimeToLevel(State.Need, ExpPerHour);

    /// <summary>Idle as h/m/s.</summary>
    public string IdleText => Idle is { } t
        ? t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m"
          : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}m"
          : $"{(int)t.TotalSeconds}s"
        : null;

    /// <summary>Names of the ON auto flags. Unknown bits are shown in hex,
    /// not guessed.</summary>
    public string AutoFlagNames => DecodeAutoFlags(State.AutoFlags);

    /// <summary>Comma-joined, for a list-view column.</summary>
    public string AutoFlagColumn => DecodeAutoFlags(State.AutoFlags, includeUnknown: false);

    /// <summary>Party leader and headcount, or just the parenthesised count when
    /// no leader name is known. Null outside a party.</summary>
    public string PartyText => State.PartyCount > 0
        ? State.PartyLeader.Length > 0 ? $"{State.PartyLeader} ({State.PartyCount})" : $"({State.PartyCount})"
        : null;

    /// <summary>Round-timer seconds while a round is active, or null outside
    /// one — consumers suppress the line rather than printing zero.</summary>
    public string RoundTimerText => State.RoundActive
        ? $"{State.RoundTimerMs / 1000.0:0.0}s"
        : null;

    /// <summary>
    /// Bit i stands for names[i], so 0x3 gives "Combat, Heal". Bits above the ninth are added as
    /// hex, so 0x201 gives "Combat (+0x200)", and 0x200 alone gives "0x200".
    /// </summary>
    public static string DecodeAutoFlags(uint flags, bool includeUnknown = true)
    {
        // No flags gives an empty string, not null.
        if (flags == 0) return "";
        var names = new[] { "Combat", "Heal", "Bless", "Light", "Sneak", "Hide", "Search", "Cash", "Get" };
        var parts = names.Select((n, i) => (Bit: 1u << i, Name: n))
            .Where(p => (flags & p.Bit) != 0).Select(p => p.Name).ToList();
        // The mask of known bits is 0x1FF, the OR of the nine name bits.
        var unknown = flags & ~names.Select((_, i) => 1u << i).Aggregate(0u, (a, b) => a | b);
        var s = string.Join(", ", parts);
        return includeUnknown && unknown != 0
            ? (s.Length == 0 ? $"0x{unknown:X}" : $"{s} (+0x{unknown:X})") : s;
    }
}
