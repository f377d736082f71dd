using MegaMudManager.Native;

namespace MegaMudManager.Core;

/// <summary>
/// The pure decisions behind the manager's session list: which rows it carries,
/// in what order, with what flags. It holds no handles and creates no windows, so
/// it can be driven with plain values.
/// </summary>
public static class SessionRows
{
    /// <summary>
    /// What a docked session's row is marked with.
    /// </summary>
    public const string DockedMark = "■ ";

    /// <summary>
    /// The rows for the manager's list with the default columns: every facts the
    /// scanner found, ordered by where the window sits in the docked order, ties
    /// broken by name (ordinal, ignoring case) and then process id. A window the
    /// docked order does not list sorts last rather than first.
    /// </summary>
    public static List<SessionRow> Build(
        IEnumerable<SessionFacts> facts,
        IReadOnlyList<nint> dockedOrder)
        => Build(facts, dockedOrder, MonitorColumns.DefaultActive);

    /// <summary>
    /// The rows with the operator's own <paramref name="columns"/>, ordered as in
    /// the overload without them.
    /// </summary>
    public static List<SessionRow> Build(
        IEnumerable<SessionFacts> facts,
        IReadOnlyList<nint> dockedOrder,
        IReadOnlyList<ColumnDef> columns)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(dockedOrder);
        ArgumentNullException.ThrowIfNull(columns);

        // Maps each docked handle to its slot; a handle listed twice keeps its last index because
        // later writes overwrite earlier ones.
        var position = new Dictionary<nint, int>();
        for (var i = 0; i < dockedOrder.Count; i++)
        {
            position[dockedOrder[i]] = i;
        }

        // Unlisted windows get int.MaxValue so they follow every docked one; name and then process
        // id make the order total, so equal-slot rows never swap between refreshes.
        return facts
            .OrderBy(f => position.TryGetValue(f.WindowHandle, out var slot) ? slot : int.MaxValue)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.ProcessId)
            .Select(f => RowFor(f, columns))
            .ToList();
    }

    private static SessionRow RowFor(SessionFacts f, IReadOnlyList<ColumnDef> columns)
    {
        // A column that resolves to null shows as an empty cell, so every row has exactly one cell
        // per column.
        var cells = columns.Select(c => c.Resolve(f) ?? "").ToArray();
        var connected = IsConnected(f.State);
        // Below 20 percent, and only when there is a mana reading at all.
        var manaLow = f.Mmp?.ManaPercent is int pct && pct < 20;
        return new SessionRow(f.ProcessId, f.WindowHandle, cells, connected, f.IsDocked, f.Tooltip, f.PluginFed, manaLow);
    }

    /// <summary>
    /// Whether the session counts as connected: any state past offline.
    /// </summary>
    public static bool IsConnected(SessionState state)
        => state is SessionState.Connecting or
            SessionState.Online or
            SessionState.Active or
            SessionState.Manual;

    /// <summary>
    /// The plain-English line for the status bar: how many sessions, in what states,
    /// how many are docked, e.g.
    /// <c>25 sessions - 10 online, 13 active, 1 manual, 1 offline - 25 docked, 25 on MMP</c>.
    /// </summary>
    public static string Summarise(IReadOnlyList<SessionFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (facts.Count == 0)
        {
            // An empty list gets its own sentence rather than "0 sessions - - 0 docked".
            return "No MegaMUD sessions running.";
        }

        var counts = new Dictionary<SessionState, int>();
        foreach (var f in facts)
        {
            // GetValueOrDefault starts a state seen for the first time at zero.
            counts[f.State] = counts.GetValueOrDefault(f.State) + 1;
        }

        // In the order players think in, not in enum order.
        var order = new[]
        {
            SessionState.Active,
            SessionState.Online,
            SessionState.Manual,
            SessionState.Connecting,
            SessionState.Offline,
            SessionState.Unknown,
        };
        // States with no sessions are left out, so three online and one offline reads "3 online, 1
        // offline".
        var states = string.Join(
            ", ",
            order.Where(s => counts.GetValueOrDefault(s) > 0).Select(s => $"{counts[s]} {s.ToString().ToLowerInvariant()}"));

        var docked = facts.Count(f => f.IsDocked);
        var monitored = facts.Count(f => f.Mmp is not null);
        var tail = $"{docked} docked";
        // The MMP count is shown only when at least one session has a reading, so an unmonitored
        // fleet stays silent about it.
        if (monitored > 0)
        {
            tail += $", {monitored} on MMP";
        }

        return $"{Plural(facts.Count, "session")} - {states} - {tail}";
    }

    /// <summary>
    /// "1 session", "25 sessions".
    /// </summary>
    public static string Plural(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
