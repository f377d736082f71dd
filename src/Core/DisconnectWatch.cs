namespace MegaMudManager.Core;

/// <summary>What one look at the sessions found about their connections.</summary>
/// <param name="WentQuiet">Sessions that dropped off their BBS since the last look.</param>
/// <param name="Recovered">Sessions that had dropped and are connected again.</param>
/// <param name="QuietCount">How many sessions are disconnected now, having been connected.</param>
public sealed record DisconnectReport(
    IReadOnlyList<SessionRow> WentQuiet,
    IReadOnlyList<SessionRow> Recovered,
    int QuietCount);

/// <summary>
/// Notices sessions dropping off their BBS, and coming back, from the rows each refresh shows.
/// </summary>
/// <remarks>
/// Only a session seen connected can go quiet: one that has never connected was never lost. A drop
/// is reported once it has lasted <see cref="Grace"/>, because the client hangs up and redials on
/// its own, and a redial that works at once is not worth flashing the taskbar over.
/// </remarks>
public sealed class DisconnectWatch
{
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    private sealed class Seen
    {
        public DateTime? DroppedUtc;
        public bool Reported;
    }

    private readonly Dictionary<nint, Seen> _seen = [];

    public DisconnectReport Observe(IReadOnlyList<SessionRow> rows, DateTime nowUtc)
    {
        var wentQuiet = new List<SessionRow>();
        var recovered = new List<SessionRow>();
        var present = new HashSet<nint>();

        foreach (var row in rows)
        {
            present.Add(row.WindowHandle);
            if (!_seen.TryGetValue(row.WindowHandle, out var seen))
            {
                // A session first seen offline is not yet known to have been connected.
                if (row.Connected) _seen[row.WindowHandle] = new Seen();
                continue;
            }

            if (row.Connected)
            {
                if (seen.Reported) recovered.Add(row);
                seen.DroppedUtc = null;
                seen.Reported = false;
                continue;
            }

            seen.DroppedUtc ??= nowUtc;
            if (!seen.Reported && nowUtc - seen.DroppedUtc >= Grace)
            {
                seen.Reported = true;
                wentQuiet.Add(row);
            }
        }

        // A session that has gone away entirely is no longer anyone's disconnection.
        foreach (var gone in _seen.Keys.Where(h => !present.Contains(h)).ToList())
            _seen.Remove(gone);

        return new DisconnectReport(wentQuiet, recovered, _seen.Values.Count(s => s.Reported));
    }
}
