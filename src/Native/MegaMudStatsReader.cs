using System.Runtime.InteropServices;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>Reads MegaMUD's Statistics, Time and Session windows, and raises an
/// event when the game has cleared them.
///
/// Those windows only ever count upwards, so a figure that falls means the
/// client has cleared them.</summary>
public static class MegaMudStatsReader
{
    /// <summary>
    /// Each session's last report with the tick count it was read at, so a read within FreshForMs
    /// is served without touching the windows again.
    /// </summary>
    private static readonly Dictionary<nint, (int Ticks, MegaMudReport Report)> Cache = new();

    /// <summary>Each session's last accepted read, with when it was taken.</summary>
    private static readonly Dictionary<nint, (DateTime At, MegaMudSnapshot Last)> Last = new();

    /// <summary>Each session's read from before an apparent fall, waiting for the
    /// next read to confirm it.</summary>
    private static readonly Dictionary<nint, MegaMudSnapshot> Pending = new();

    /// <summary>
    /// One lock guards all three dictionaries; the window reads themselves run outside it so a slow
    /// read never blocks another session.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Also what keeps a fall from being confirmed within the same two seconds: the confirming read
    /// must be a fresh one.
    /// </summary>
    private const int FreshForMs = 2000;

    /// <summary>Raised when the game has cleared a session's Statistics, Time or
    /// Session window, with the snapshot that had been read just before. The bool
    /// is whether the connection count rose in between.</summary>
    public static event EventHandler<(nint Session, MegaMudSnapshot Before, bool Reconnected)>? Cleared;

    /// <summary>Whether the connection count rose between the two reads.</summary>
    private static bool Reconnected(MegaMudSnapshot before, MegaMudSnapshot now) =>
        before.Connections is { } start && now.Connections is { } end && end > start;

    /// <summary>What one read makes of the last accepted snapshot, the one waiting
    /// for confirmation, and the fresh one.
    ///
    /// A fall is only believed once the read after it still shows it.</summary>
    /// <returns>The snapshot to report as cleared, if any, and the one to keep
    /// waiting for confirmation.</returns>
    public static (MegaMudSnapshot? Cleared, MegaMudSnapshot? remember) Decide(
        MegaMudSnapshot? last, MegaMudSnapshot? pending, MegaMudSnapshot taken)
    {
        // A fall is pending: this read either confirms it, and the pending snapshot is reported,
        // or it does not; both clear the pending state.
        if (pending is not null)
            return WasCleared(pending, taken)
                ? (pending, null)
                : (null, null);   // the fall was not confirmed

        // With nothing pending, a first fall is held rather than reported, so one misread pane
        // cannot raise Cleared.
        if (last is not null && WasCleared(last, taken))
            return (null, last);  // wait for the next read to confirm the fall

        return (null, null);
    }

    /// <summary>Whether a fresh snapshot shows Killed, People seen or the
    /// Statistics' Collected figure falling.</summary>
    private static bool WasCleared(MegaMudSnapshot before, MegaMudSnapshot now) =>
        Fell(before.Killed, now.Killed)
        || Fell(before.PeopleSeen, now.PeopleSeen)
        || Fell(before.Value("Stats", "Collected"), now.Value("Stats", "Collected"));

    /// <summary>Whether one window's figure is smaller than it was a watching
    /// moment ago, which these windows, counting up, never do.</summary>
    private static bool Fell(string? before, string? now) => FellBack(before, now, AsNumber);

    /// <summary>
    /// False when either side is missing or unparsable, so a blank or garbled pane never counts as
    /// a fall.
    /// </summary>
    private static bool FellBack(
        string? before, string? now, Func<string, double?> read) =>
        before is not null && now is not null &&
        read(before) is { } start && read(now) is { } end && end < start;

    private static double? AsTime(string text) =>
        TimeSpan.TryParse(text, out var time) ? time.TotalSeconds : null;
    /// <summary>
    /// Only the leading digits, commas and dots are parsed, so "1,234 gold" reads as 1234; text
    /// starting with a letter reads as null.
    /// </summary>
    private static double? AsNumber(string text) =>
        double.TryParse(
            new string(text.TakeWhile(c => char.IsDigit(c) || c is ',' or '.').ToArray()),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>Forgets a session once it has gone: the reader is a static class
    /// that watches every session at once, so without this its three dictionaries
    /// keep an entry per session window that ever ran.</summary>
    public static void Forget(nint sessionWindow)
    {
        lock (Gate)
        {
            Cache.Remove(sessionWindow);
            Last.Remove(sessionWindow);
            Pending.Remove(sessionWindow);
        }
    }

    /// <summary>The session's Statistics, Time and Session figures, by reading the
    /// panes' child controls, which hold them as text. A read is reused for
    /// <see cref="FreshForMs"/> milliseconds.</summary>
    public static MegaMudReport Read(nint sessionWindow)
    {
        // A zero handle is never cached, so it cannot share an entry with a real session.
        if (sessionWindow == nint.Zero) return MegaMudReport.Empty;

        lock (Gate)
        {
            // The uint cast keeps the age right across the TickCount wrap: a tick of int.MaxValue
            // followed by int.MinValue still reads as 1 ms.
            if (Cache.TryGetValue(sessionWindow, out var cached) &&
                unchecked((uint)(Environment.TickCount - cached.Ticks)) < FreshForMs)
                return cached.Report;
        }

        MegaMudSnapshot? cleared = null;
        var reconnected = false;
        MegaMudReport report;
        try
        {
            // Any read failure returns an empty report without caching it, so the next call tries
            // again.
            report = new MegaMudReport(
                Figures(sessionWindow, "Stats"), Figures(sessionWindow, "Time"),
                Figures(sessionWindow, "Session"));
        }
        catch (Exception ex)
        {
            Log.Debug("Could not read MegaMUD's statistics windows: " + ex.Message, "stats");
            return MegaMudReport.Empty;
        }

        lock (Gate)
        {
            // Cached even when empty, so a session without its panes open is not re-read for two
            // seconds.
            Cache[sessionWindow] = (Environment.TickCount, report);

            // An empty report never touches Last or Pending, so a closed pane is not mistaken for
            // cleared figures.
            if (!report.IsEmpty)
            {
                // Every figure of this read, in one record taken at one time.
                var snapshot = report.ToSnapshot(DateTime.UtcNow);

                // A fall is only believed once the read after agrees, so the
                // read before it is held as pending until then.
                Last.TryGetValue(sessionWindow, out var lastRemembered);
                Pending.TryGetValue(sessionWindow, out var pending);

                var (before, remember) = Decide(
                    lastRemembered.Last, pending, snapshot);

                if (before is not null)
                {
                    cleared = before;
                    reconnected = Reconnected(before, snapshot);
                }

                // While a fall is pending, Last keeps the pre-fall snapshot; it only moves on once
                // the read is settled either way.
                if (remember is not null)
                    Pending[sessionWindow] = remember;
                else
                {
                    Pending.Remove(sessionWindow);
                    Last[sessionWindow] = (DateTime.UtcNow, snapshot);
                }
            }
        }

        // Raised outside the lock so a handler can call back into the reader without deadlocking.
        if (cleared is not null)
            Cleared?.Invoke(null, (sessionWindow, cleared, reconnected));

        return report;
    }

    /// <summary>The snapshot last accepted for this session, however long ago it
    /// was taken. Forget drops it along with the rest.</summary>
    public static MegaMudSnapshot? LastKnown(nint sessionWindow)
    {
        lock (Gate)
            return Last.TryGetValue(sessionWindow, out var last) ? last.Last : null;
    }

    /// <summary>The figures of the dialog owned by the session whose caption names
    /// <paramref name="window"/>, read from its child controls' text and position.
    /// Empty when the session has no such dialog.</summary>
    private static IReadOnlyList<MegaMudFigure> Figures(nint sessionWindow, string window)
    {
        // The panes are dialogs (class #32770) owned by the session, told apart by the panel name
        // in their caption.
        var owner = OwnedWindows.Of(sessionWindow)
            .FirstOrDefault(w => w.ClassName == "#32770"
                && SessionVitals.PanelName(w.Caption)
                   .Equals(window, StringComparison.OrdinalIgnoreCase))
            ?.Handle ?? nint.Zero;

        if (owner == nint.Zero || !Win32.IsWindow(owner)) return Array.Empty<MegaMudFigure>();

        var controls = new List<MegaMudFigures.Control>();

        Win32.EnumChildWindows(owner, (child, _) =>
        {
            var text = Win32.TitleOf(child);
            // Empty-text controls are skipped; position is kept so MegaMudFigures can pair labels
            // with values by layout.
            if (text.Length > 0 && Win32.GetWindowRect(child, out var r))
                controls.Add(new MegaMudFigures.Control(Win32.GetDlgCtrlID(child), text, r.Top, r.Left));
            return true;
        }, nint.Zero);

        return MegaMudFigures.From(controls);
    }
}
