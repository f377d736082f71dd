namespace MegaMudManager.Core;

/// <summary>
/// A session's combat totals at one moment, frozen so they can be shown or kept while the live
/// <see cref="SessionStats"/> goes on counting.
/// </summary>
public sealed record StatsSnapshot(
    long DamageTotal,
    long DamageCount,
    double DamageAverage,
    long BestHit,
    long TakenTotal,
    long TakenCount,
    double TakenAverage,
    long HealingTotal,
    long HealingCount,
    double HealingAverage,
    long OtherTotal,
    long OtherCount,
    double OtherAverage,
    long XpTotal,
    long KillTotal,
    TimeSpan Elapsed,
    IReadOnlyList<StatsRow> Rows);

/// <summary>One creature's line in a <see cref="StatsSnapshot"/>.</summary>
/// <param name="Average">Null when the player never hit it.</param>
/// <param name="Taken">Damage it dealt; null when it dealt none.</param>
public sealed record StatsRow(string Name, long Kills, long Hits, long Damage, double? Average, long? Taken);
