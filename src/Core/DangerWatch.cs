namespace MegaMudManager.Core;

/// <summary>What a session was doing at one look: who, which window, its health and its connection.</summary>
/// <param name="Doing">What the status bar said it was doing.</param>
/// <param name="Health">Health as a percentage of maximum; null when nothing shows it.</param>
public sealed record SessionMoment(string Character, nint Session, string? Doing, int? Health, bool Connected, DateTime AtUtc)
{
    /// <summary>The character's own hang-up threshold (<c>HpLogoff%</c>); null when it has none.</summary>
    public int? HangupBelow { get; init; }
}

/// <summary>A dangerous moment worth recording in the character's event log.</summary>
/// <param name="Kind">One of the <see cref="EventLog"/> kinds.</param>
/// <param name="HealthAtEnd">The last health seen before it happened.</param>
public sealed record DangerEvent(DateTime AtUtc, string Character, string Kind, string Reason, nint Session, int? HealthAtEnd, string? Doing);

/// <summary>
/// Notices the client saving a character by hanging up, for sessions whose trace file does not
/// already say so.
/// </summary>
/// <remarks>
/// The client drops the connection on its own when health falls below the character's
/// <c>HpLogoff%</c>. A session that goes offline while its last health was at or below that line
/// was very likely pulled out, so it is recorded as an escape; any other drop is an ordinary
/// disconnection, which <see cref="DisconnectWatch"/> reports.
/// </remarks>
public sealed class DangerWatch
{
    private readonly Dictionary<nint, SessionMoment> _last = [];

    public IEnumerable<DangerEvent> Observe(IReadOnlyList<SessionMoment> moments)
    {
        var found = new List<DangerEvent>();
        foreach (var now in moments)
        {
            if (_last.TryGetValue(now.Session, out var before)
                && before.Connected && !now.Connected
                && before is { Health: { } health, HangupBelow: { } limit } && health <= limit)
            {
                found.Add(new DangerEvent(now.AtUtc, now.Character, EventLog.Escape,
                    $"MegaMUD hung up at {health}% health (logs off below {limit}%)",
                    now.Session, health, before.Doing));
            }
            _last[now.Session] = now;
        }
        return found;
    }

    /// <summary>Drops what is known of a session that has gone.</summary>
    public void Forget(nint session) => _last.Remove(session);
}
