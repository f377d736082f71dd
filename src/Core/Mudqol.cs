using System.Collections.Concurrent;


using System.Text.RegularExpressions;



namespace MegaMudManager.Core;



/// <summary>

/// One captured answer, eg. the response to "cast state": the raw lines plus the parsed

/// key/values, stamped so the board can expire it.

/// </summary>

public sealed record MudqolTile(string Command, string Args, string RawOutput, IReadOnlyDictionary<string, string> ParsedFields, DateTime CapturedAtUtc)

{

    /// <summary>A tile is stale five minutes after it was captured.</summary>

    public bool IsStale(DateTime nowUtc) => nowUtc - CapturedAtUtc > TimeSpan.FromMinutes(5);

}



/// <summary>

/// Collects one command's answer without parsing it for meaning: the answer's own lines up

/// to the prompt. A command always ends at the next prompt, answered or invalid, so nothing

/// waits on an answer that is not coming.

/// </summary>

public sealed class MudqolCapture

{

    /// <summary>
    /// Five seconds from the start of a capture; past this the next line or a sweep closes it with
    /// whatever lines it holds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public string Command { get; }

    public string Args { get; }



    // A field line, "Experience : 16000 (27%)" or "Mental Health : 734", never a mobile line that

    // happens to hold a colon mid sentence.

    private static readonly Regex Field = new("^\\s*(?<key>[A-Za-z][A-Za-z' /]{0,24}?)\\s*:\\s+(?<value>\\S.*?)\\s*$",

        RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));



    // What ends a capture. There is no end marker in any protocol, so the final prompt is the

    // only handle. A backtrack cap: this runs on every line the game prints for a watched pid.

    private static readonly Regex Prompt = new(@"^\s*(?:\[HP=[^\]]*\]:?\s*)+$",

        RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));



    private readonly List<string> _lines = new();

    private readonly DateTime _startedUtc;



    public MudqolCapture(string command, string args, DateTime nowUtc)

    {

        Command = command;

        Args = args;

        _startedUtc = nowUtc;

    }



    public bool TimedOut(DateTime nowUtc) => nowUtc - _startedUtc > Timeout;



    // A timed out capture is finished the moment its pid speaks again, rather than waiting on

    // the sweep, so one answer is never split across two tiles.

    public MudqolTile? OnLine(string line, DateTime nowUtc)

    {

        ArgumentNullException.ThrowIfNull(line);

        // A timed out capture is finished before the new line is looked at, so that line belongs
        // to nothing and is dropped rather than opening a fresh answer.
        if (TimedOut(nowUtc)) return Finish(nowUtc);

        var clean = line.TrimEnd();



        try

        {

            // A prompt before any answer line is the prompt that preceded the command, not its
            // end, so the capture keeps waiting.
            if (Prompt.IsMatch(clean)) return _lines.Count > 0 ? Finish(nowUtc) : null;

        }

        catch (RegexMatchTimeoutException) { /* treated as unrecognised */ }



        // The echo, suppressed, otherwise it lands on the board as though the server said it.

        if (_lines.Count == 0 && clean.Trim().Equals((Command + " " + Args).Trim(), StringComparison.OrdinalIgnoreCase))

            return null;

        // Blank lines are never kept, so a capture that saw only blanks stays empty and is dropped
        // on landing.
        if (clean.Length > 0) _lines.Add(clean);

        return null;

    }



    /// <summary>Keyed by first occurrence, a repeated key keeps its top value.</summary>

    public MudqolTile Finish(DateTime nowUtc)

    {

        // Keys compare without case, so "Experience" and "EXPERIENCE" collide and the first one
        // wins.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in _lines)

        {

            try

            {

                var m = Field.Match(line);

                if (m.Success) fields.TryAdd(m.Groups["key"].Value.Trim(), m.Groups["value"].Value);

            }

            catch (RegexMatchTimeoutException) { /* skip the line */ }

        }

        // The tile is stamped with the finish time, not the start, so staleness counts from when
        // the answer closed.
        return new MudqolTile(Command, Args, string.Join(Environment.NewLine, _lines), fields, nowUtc);

    }

}



/// <summary>

/// Sends the character's own command and keeps the answer as a tile. Requests go out

/// through the bridge like every other automated send, and are answered from the game's line

/// stream. One pending capture per pid.

/// </summary>

public static class MudqolBoard

{

    private static readonly object Gate = new();

    private static readonly Dictionary<int, List<MudqolTile>> Tiles = new();

    private static readonly Dictionary<int, MudqolCapture> Pending = new();

    private static readonly HashSet<int> Hooked = new();



    /// <summary>Fired on the line thread when a pid's tiles change.</summary>

    public static event Action<int>? TilesChanged;



    /// <summary>

    /// One request at a time per pid, a request made while one is pending supersedes it, so the

    /// answer cannot be read against the wrong command.

    /// </summary>

    public static bool Send(MmpBridge bridge, string command, string args)

    {

        ArgumentNullException.ThrowIfNull(bridge);

        // Only the args are trimmed here; the capture keeps the untrimmed args, and the echo check
        // trims the joined string instead.
        var line = string.IsNullOrWhiteSpace(args) ? command : command + " " + args.Trim();

        // Nothing is registered when the send fails, so an existing pending capture stays as it
        // was.
        if (!bridge.SendCommand(line)) return false;

        lock (Gate)

        {

            // The superseded capture lands with what it has so far; an empty one is discarded by
            // Land.
            if (Pending.Remove(bridge.ProcessId, out var superseded))

                Land(bridge.ProcessId, superseded.Finish(DateTime.UtcNow));

            Pending[bridge.ProcessId] = new MudqolCapture(command, args, DateTime.UtcNow);

            // The handler is attached once per pid for the life of the process; a second bridge
            // object for the same pid is never hooked.
            if (Hooked.Add(bridge.ProcessId))

                bridge.LineReceived += (_, received) => OnLine(bridge.ProcessId, received);

        }

        return true;

    }



    // Captures are collected on the bridge's line thread. The lock is released before Announce,

    // a board that re reads inside the handler must not deadlock.

    private static void OnLine(int pid, string line)

    {

        MudqolTile? done = null;

        lock (Gate)

        {

            // Lines for a pid with no pending request are ignored, so ordinary game text never
            // makes a tile.
            if (!Pending.TryGetValue(pid, out var capture)) return;

            done = capture.OnLine(line, DateTime.UtcNow);

            if (done is null) return;

            Pending.Remove(pid);

            Land(pid, done);

        }

        Announce(pid);

    }



    /// <summary>

    /// Closes any capture that has timed out with this pid gone quiet. A char that stays quiet

    /// after its request would otherwise hold the capture open until its next line.

    /// </summary>

    public static void Sweep(DateTime nowUtc)

    {

        // Announcements are collected and sent after the lock is released, the same rule as
        // OnLine.
        List<int> affected = new List<int>();

        lock (Gate)

        {

            // The keys are copied first because entries are removed inside the loop.
            foreach (var pid in Pending.Keys.ToList())

            {

                if (!Pending[pid].TimedOut(nowUtc)) continue;

                Land(pid, Pending[pid].Finish(nowUtc));

                Pending.Remove(pid);

                affected.Add(pid);

            }

        }

        foreach (var pid in affected) Announce(pid);

    }



    private static void Land(int pid, MudqolTile tile)

    {

        // An answer with no lines never replaces an older tile for the same command.
        if (tile.RawOutput.Length == 0) return;

        if (!Tiles.TryGetValue(pid, out var list)) Tiles[pid] = list = new List<MudqolTile>();

        // One tile per command and args pair, compared without case; the newer answer replaces the
        // older and goes to the end of the list.
        list.RemoveAll(t => t.Command.Equals(tile.Command, StringComparison.OrdinalIgnoreCase)

                         && string.Equals(t.Args, tile.Args, StringComparison.OrdinalIgnoreCase));

        list.Add(tile);

    }



    private static void Announce(int pid)

    {

        try { TilesChanged?.Invoke(pid); }

        catch { /* a board must not stop the next capture */ }

    }



    public static IReadOnlyList<MudqolTile> For(int pid)

    {

        // A copy is returned so callers can enumerate it outside the lock.
        lock (Gate) { return Tiles.TryGetValue(pid, out var list) ? list.ToList() : Array.Empty<MudqolTile>(); }

    }



    public static void Clear(int pid)

    {

        // The pending capture is dropped without landing, so an answer already in flight is lost.
        lock (Gate) { Tiles.Remove(pid); Pending.Remove(pid); }

        Announce(pid);

    }

}
