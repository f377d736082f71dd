namespace MegaMudManager.Core;

using MegaMudManager.Native;

using System.Linq;
using System.Text.Json.Serialization;

/// <summary>One MMP channel that can become a manager column.</summary>
/// <param name="Id">Stable identifier - never changes or old layouts break.</param>
/// <param name="DisplayName">Header text.</param>
/// <param name="RequiresMmp">True when the value only exists with MPIncoming attached.</param>
/// <param name="DefaultVisible">In the first-run / Reset-to-defaults layout.</param>
/// <param name="Width">Default column width.</param>
/// <param name="RightAlign">Numeric counts read better right-aligned.</param>
/// <param name="Resolve">Reads this column out of a session's current facts.</param>
public sealed record ColumnDef(string Id, string DisplayName, bool RequiresMmp, bool DefaultVisible, int Width, bool RightAlign, Func<SessionFacts, string> Resolve);

/// <summary>What one column looks like to the user.</summary>
public sealed record MonitorColumnSetting(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("visible")] bool Visible);

/// <summary>The full set of columns the session monitor knows about.</summary>
/// <remarks>
/// Every channel already arrives in <see cref="MmpFacts"/>, so a column is a Resolve lambda away.
/// </remarks>
public static class MonitorColumns
{
    /// <summary>Everything available, in display order.</summary>
    public static readonly IReadOnlyList<ColumnDef> All = BuildRegistry();

    /// <summary>
    /// Built from All, so two columns with the same id would make ToDictionary throw while the type
    /// initializes, and the class would become unusable. Ids must stay unique.
    /// </summary>
    private static readonly Dictionary<string, ColumnDef> ById = All.ToDictionary(c => c.Id, StringComparer.Ordinal);

    /// <summary>
    /// A null count stays null so the cell shows blank, not zero. With the current culture's group
    /// separator, 12345 becomes "12,345".
    /// </summary>
    private static string? Count(long? n) => n.HasValue ? n.Value.ToString("N0") : null;

    /// <summary>
    /// List order is display order and the order Defaults and Effective append new columns, so a
    /// new column goes where it should first appear.
    /// </summary>
    private static List<ColumnDef> BuildRegistry()
    {
        // Resolve may return null; cells without an MMP attachment come back null rather than "-".
        List<ColumnDef> all =
        [
            new("char_name", "Character", RequiresMmp: false, DefaultVisible: true, Width: 140, RightAlign: false,
                f => (f.IsDocked ? SessionRows.DockedMark : "") + f.Name),

            new("class", "Class", false, true, 90, false, f => f.ClassName ?? "-"),

            new("health", "Health", false, true, 105, true,
                f => SessionVitals.Describe(f.Mmp?.HpExact, f.Health)),

            new("mana", "Mana", true, true, 105, true,
                f => SessionVitals.Describe(f.Mmp?.ManaExact, f.Mmp?.ManaPercent)),

            new("rate", "XP rate", false, true, 90, true, f => f.Rate ?? "-"),
            new("to_level", "To level", false, true, 90, true, f => f.ToLevel ?? "-"),
            new("state", "State", false, true, 70, false, f => f.State == SessionState.Unknown ? "-" : f.State.ToString()),

            new("room", "Room", true, true, 150, false,
                f => string.IsNullOrEmpty(f.Mmp?.State.RoomName) ? null : f.Mmp!.State.RoomName),

            new("loop", "Loop", false, true, 130, false, f => f.Loop ?? "-"),
            new("doing", "Doing", false, true, 180, false, f => f.Doing ?? "-"),
            new("bbs", "BBS", false, true, 170, false, f => f.Bbs),

            // MMP-only from here.
            new("kills", "Kills", true, false, 60, true, f => Count(f.Mmp?.Kills)),
            new("deaths", "Deaths", true, false, 60, true, f => Count(f.Mmp?.Deaths)),
            new("exp_trend", "Trend", true, false, 50, false, f => f.Mmp?.Trend),
            new("idle", "Idle", true, false, 60, true, f => f.Mmp?.IdleText),
            new("target", "Target", true, false, 130, false, f => f.Mmp?.Target),

            new("encumbered", "Encumbered", true, false, 85, false, f => f.Mmp?.Encumbered),
            new("party", "Party", true, false, 110, false, f => f.Mmp?.PartyText),
            new("round_timer", "Round", true, false, 55, true, f => f.Mmp?.RoundTimerText),

            new("auto_flags", "Auto-Flags", true, false, 160, false,
                f => f.Mmp is null || f.Mmp.AutoFlagColumn.Length == 0 ? null : f.Mmp.AutoFlagColumn),

            new("level", "Level", true, false, 55, true, f => Count(f.Mmp?.State.Level)),
            new("lives", "Lives", true, false, 55, true, f => Count(f.Mmp?.State.Lives)),
            new("ac", "AC", true, false, 65, true, f => f.Mmp is MmpFacts m ? $"{m.State.AcNum}/{m.State.AcDen}" : null),
            new("exp", "Exp", true, false, 110, true, f => f.Mmp?.State.Exp.ToString("N0")),

            new("need", "Need", true, false, 110, true,
                f => f.Mmp is { State.Need: >= 0 } m ? m.State.Need.ToString("N0") : null),

            new("ttl_mmp", "Time to level (MMP)", true, false, 100, true, f => f.Mmp?.TimeToLevel),
            new("cps", "CPs", true, false, 55, true, f => Count(f.Mmp?.State.Cps)),
            new("gang", "Gang", true, false, 110, false,
                f => string.IsNullOrEmpty(f.Mmp?.State.Gang) ? null : f.Mmp!.State.Gang),
        ];

        // The stats come as a block, one column each, headed by their MMP stat names.
        for (int slot = 0; slot < MmpStateBlock.StatNames.Length; slot++)
        {
            // Copying the loop variable keeps each lambda reading its own stat slot. Capturing
            // slot directly would leave every lambda reading the final value, one past the end of
            // Stats.
            int s = slot;                       // closure: one binding per iteration, not the loop's last value
            // The id is derived from the stat name, so "Max HP" would give "stat_max_hp". Renaming
            // a stat changes the id and drops any saved setting for it.
            var name = MmpStateBlock.StatNames[slot];
            all.Add(new ColumnDef(
                "stat_" + name.ToLowerInvariant().Replace(' ', '_'), name, true, false, 55, true,
                f => f.Mmp?.State.Stats[s].ToString()));
        }

        // Returns the List itself; All exposes it only as IReadOnlyList.
        return all;
    }

    /// <summary>The layout a character starts with and Reset-to-defaults returns to.</summary>
    public static List<ColumnDef> DefaultActive { get; } = All.Where(c => c.DefaultVisible).ToList();

    /// <summary>Defaults expressed as settings, in registry order.</summary>
    public static List<MonitorColumnSetting> Defaults() =>
        All.Select(c => new MonitorColumnSetting(c.Id, c.DefaultVisible)).ToList();

    /// <summary>
    /// Saved settings against the current registry: drops ids that no longer exist (a downgraded
    /// build meeting a newer layout), ignores duplicates, and appends anything the user has never
    /// seen at the end at its default visibility, so a new release's columns show up instead of
    /// being silently absent.
    /// </summary>
    public static List<MonitorColumnSetting> Effective(IEnumerable<MonitorColumnSetting> saved)
    {
        // The user's saved order comes first and is kept as given.
        var result = new List<MonitorColumnSetting>();
        // Ordinal matching means ids differing only in case are treated as different, and unknown
        // ones are dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // A null saved list acts as empty, so every column comes back at its default visibility.
        foreach (var s in saved ?? Enumerable.Empty<MonitorColumnSetting>())
        {
            // An unknown id is skipped before it is marked seen. For a duplicate, only the first
            // occurrence counts, with its visibility.
            if (!ById.ContainsKey(s.Id) || !seen.Add(s.Id)) continue;
            result.Add(s);
        }

        // This runs second so registry columns missing from the saved list land after the user's
        // own order.
        foreach (var def in All)
        {
            // Every id already placed from saved settings is skipped here, so each id appears
            // exactly once.
            if (!seen.Add(def.Id)) continue;
            result.Add(new MonitorColumnSetting(def.Id, def.DefaultVisible));
        }

        // This holds every registry id exactly once, so Active's ById lookup cannot fail.
        return result;
    }

    /// <summary>The columns to show right now, in the user's order.</summary>
    public static List<ColumnDef> Active(IEnumerable<MonitorColumnSetting> saved) =>
        Effective(saved).Where(s => s.Visible).Select(s => ById[s.Id]).ToList();

    /// <summary>
    /// Returns null for an unknown id instead of throwing; matching is case-sensitive.
    /// </summary>
    public static ColumnDef? Find(string id) => ById.GetValueOrDefault(id);
}
