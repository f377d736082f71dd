using System.Text;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// Reads MegaMUD's own status bar - the strip along its bottom edge that reports the state, what
/// the character is doing, and the rate.
///
/// <para>The bar is a child window of class <c>msctls_statusbar32</c>. Reading across the process
/// boundary allocates one buffer in the target, asks the control to write a part's text into it,
/// and copies it out. The message is sent synchronously, so the buffer is read only after the
/// answer arrives.</para>
///
/// <para>Every part is captured verbatim; the interpretation above that is best-effort.</para>
/// </summary>
public static class StatusBarReader
{
    /// <summary>The window class of the status bar.</summary>
    private const string StatusBarClass = "msctls_statusbar32";

    /// <summary>
    /// Upper bound on parts read per bar. It also caps how many cross-process messages one read can
    /// send.
    /// </summary>
    private const int MaxParts = 16;
    /// <summary>Size of the buffer allocated in the target for one part's text.</summary>
    private const int BufferBytes = 512;

    /// <summary>
    /// How long a process whose status bar does not answer is left alone before it is tried
    /// again.
    /// </summary>
    private const int SkipForMs = 5_000;

    /// <summary>
    /// A result is reused within this window rather than re-read.
    /// </summary>
    private const int FreshForMs = 1500;

    /// <summary>How long a message to the bar may take before it counts as not answering.</summary>
    private const uint AnswerWithinMs = 250;

    /// <summary>Query information, VM operation, VM read and VM write.</summary>
    private const uint ProcessRights = 0x0400 | 0x0008 | 0x0010 | 0x0020;

    /// <summary>
    /// The ANSI form of the text message, so the buffer holds single-byte text, decoded as Latin-1
    /// below.
    /// </summary>
    private const uint SB_GETTEXTA = 0x0402;
    private const uint SB_GETPARTS = 0x0406;

    /// <summary>
    /// Whether a part looks like a rate, such as GP/hour or exp/hr.
    /// </summary>
    private static bool IsRate(string part) =>
        part.EndsWith("/hr", StringComparison.OrdinalIgnoreCase)
        || part.EndsWith("/hour", StringComparison.OrdinalIgnoreCase)
        || part.Contains("exp/", StringComparison.OrdinalIgnoreCase)
        || part.Contains("xp/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The strip inside a MegaMUD window, or <see cref="nint.Zero"/> when there is none.
    /// </summary>
    public static nint FindStatusBar(nint mainWindow)
    {
        nint found = nint.Zero;
        // A stale handle from a closed window yields zero rather than enumerating.
        if (mainWindow == nint.Zero || !Win32.IsWindow(mainWindow)) return found;

        Win32.EnumChildWindows(mainWindow, (h, _) =>
        {
            // Only the first child of this class is taken; enumeration stops at it.
            if (Win32.ClassNameOf(h) != StatusBarClass) return true;
            found = h;
            return false;
        }, nint.Zero);
        return found;
    }

    // Which bars have not answered recently, and when.
    private static readonly Dictionary<nint, int> NotAnswering = [];
    /// <summary>
    /// Last answer per window: a requery within <see cref="FreshForMs"/> reuses it rather than
    /// paying for another process-memory round trip.
    /// </summary>
    private static readonly Dictionary<nint, (int at, SessionStatus status)> Cache = [];
    private static readonly object CacheGate = new();

    private static readonly string[] BusyWords =
    [
        "Looping", "Moving", "Walking", "Attacking", "Resting", "Casting", "Running",
        "Following", "Searching", "Hiding", "Training", "Selling", "Buying",
    ];

    /// <summary>
    /// Every part of a MegaMUD window's status bar, or an empty result when there is no bar or it
    /// would not answer.
    /// </summary>
    public static SessionStatus Read(nint mainWindow)
    {
        // A second read inside the window is answered from the cache rather than another
        // process-memory round trip per requery per process.
        lock (CacheGate)
            if (Cache.TryGetValue(mainWindow, out var hit) && unchecked(Environment.TickCount - hit.at) < FreshForMs)
                return hit.status;

        // Two threads that both miss will both read. The later answer wins the cache.
        SessionStatus result = ReadNow(mainWindow);
        // Only cache something that was answered.
        if (result.Parts.Count > 0)
            lock (CacheGate) Cache[mainWindow] = (Environment.TickCount, result);
        return result;
    }

    private static SessionStatus ReadNow(nint mainWindow)
    {
        nint bar = FindStatusBar(mainWindow);
        if (bar == nint.Zero) return SessionStatus.Empty;
        // The skip list is keyed by bar handle, not by PID. An expired entry is removed so the
        // next failure starts a fresh window.
        lock (CacheGate) if (NotAnswering.TryGetValue(bar, out int skipped))
        {
            if (unchecked(Environment.TickCount - skipped) < SkipForMs) return SessionStatus.Empty;
            NotAnswering.Remove(bar);
        }

        Win32.GetWindowThreadProcessId(bar, out uint pid);
        // A zero PID means the bar window has already gone.
        if (pid == 0) return SessionStatus.Empty;

        nint handle = Win32.OpenProcess(ProcessRights, false, (int)pid);
        if (handle == nint.Zero)
        {
            // Opening can be refused; that is a statement about the process, not a reason to
            // mark it dead or to stop watching the rest.
            Log.Debug($"OpenProcess failed for PID {pid}; status unavailable", "status");
            return SessionStatus.Empty;
        }

        nint remote = nint.Zero;
        bool abandoned = false;
        try
        {
            // The destination the bar writes a part's text into.
            remote = Win32.VirtualAllocEx(handle, nint.Zero, (nint)BufferBytes,
                Win32.MEM_COMMIT | Win32.MEM_RESERVE, Win32.PAGE_READWRITE);
            if (remote == nint.Zero) return SessionStatus.Empty;

            // Bounded, so a window that does not answer is left alone for a while.
            if (!Win32.TrySendMessage(bar, SB_GETPARTS, nint.Zero, nint.Zero, out nint countResult, AnswerWithinMs))
            {
                lock (CacheGate) NotAnswering[bar] = Environment.TickCount;
                Log.Debug($"Status bar for PID {pid} did not answer; " +
                    $"leaving it alone for {SkipForMs / 1000}s", "status");
                return SessionStatus.Empty;
            }
            // Clamped against the class's real ceiling: a count of four billion must not turn
            // into four billion read calls against the target.
            int count = countResult.ToInt32();
            // Zero or a negative result, including a wrapped large count, still reads one part,
            // because the clamp floor is 1.
            count = Math.Clamp(count, 1, MaxParts);

            var parts = new List<string>(count);
            for (int pane = 0; pane < count; pane++)
            {
                // A pane that does not answer may still write into the buffer later, so the rest
                // of the read is abandoned and the buffer is kept.
                if (!Win32.TrySendMessage(bar, SB_GETTEXTA, (nint)pane, remote, out nint copied, AnswerWithinMs))
                {
                    lock (CacheGate) NotAnswering[bar] = Environment.TickCount;
                    abandoned = true;
                    break;
                }
                var local = new byte[BufferBytes];
                // A failed copy ends the read with the parts gathered so far, which are still
                // interpreted.
                if (!Win32.ReadProcessMemory(handle, remote, local, (nint)BufferBytes, out _)) break;

                // No terminator within 512 bytes takes the whole buffer as the text.
                int length = Array.IndexOf(local, (byte)0);
                parts.Add(Encoding.Latin1.GetString(local, 0, length < 0 ? local.Length : length).Trim());
            }

            return Interpret(parts);
        }
        catch (Exception ex)
        {
            Log.Debug($"Status read failed: {ex.Message}", "status");
            return SessionStatus.Empty;
        }
        finally
        {
            // The remote buffer is freed only when WE decided to stop - a message that did not
            // come back may still be writing into it.
            if (remote != nint.Zero && !abandoned)
                Win32.VirtualFreeEx(handle, remote, nint.Zero, Win32.MEM_RELEASE);
            else if (abandoned)
                Log.Warn($"PID {pid} stopped answering mid-read; leaving its status buffer " +
                    "allocated rather than freeing memory it may still write to", "status");
            // Closed on every path, including early returns inside the try.
            Win32.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Turns a bar's parts into a state, a status line and a rate.
    /// </summary>
    /// <remarks>
    /// Parts are found by searching for their content rather than by their slot in the bar.
    /// </remarks>
    public static SessionStatus Interpret(IReadOnlyList<string> parts)
    {
        if (parts.Count == 0) return SessionStatus.Empty;

        // A part the state parser recognises comes first. Otherwise the first part carrying an
        // ONLINE:, OFFLINE: or ACTIVE: marker is used, even if it parses as Unknown.
        string stateText = parts.FirstOrDefault(p => MegaMudWindows.StateFromStatusText(p) != SessionState.Unknown)
            ?? parts.FirstOrDefault(p =>
                p.Contains("ONLINE:", StringComparison.OrdinalIgnoreCase)
                || p.Contains("OFFLINE:", StringComparison.OrdinalIgnoreCase)
                || p.Contains("ACTIVE:", StringComparison.OrdinalIgnoreCase))
            ?? "";

        // The first rate-like part wins when several parts qualify.
        string? rate = parts.FirstOrDefault(IsRate);
        SessionState state = MegaMudWindows.StateFromStatusText(stateText);
        // A part that says what the character is doing.
        string? busyPart = parts.FirstOrDefault(p => Array.Exists(BusyWords, w => p.StartsWith(w, StringComparison.OrdinalIgnoreCase)));
        // A rate counts as present only when it is per hour and shows a non-zero digit.
        bool ratePresent = rate is not null
            && rate.Contains("/h", StringComparison.OrdinalIgnoreCase)
            && rate.Any(c => c is >= '1' and <= '9');
        // A busy part or a working rate marks a character in the game even when the bar shows
        // no state.
        if (state == SessionState.Unknown && (busyPart is not null || ratePresent))
        {
            // Promotion happens only from Unknown. An explicit state from the bar is never
            // overridden.
            state = SessionState.Active;
            // With no state text, the display text falls to a part with an ellipsis, then the busy
            // part.
            if (stateText.Length == 0)
                stateText = parts.FirstOrDefault(p => p.Contains("...", StringComparison.Ordinal)) ?? busyPart ?? stateText;
        }

        // Action stays null when no part starts with a busy word, even when the state is Active.
        return new SessionStatus(state, stateText, rate, parts) { Action = busyPart };
    }
}
