using System.Collections.Concurrent;

using System.Diagnostics;

using System.IO.Pipes;

using System.Text;

using MegaMudManager.Native;



namespace MegaMudManager.Core;



/// <summary>

/// The host side of the hook plugin. A hook DLL inside each MegaMUD process copies the game

/// text it receives onto a local pipe. The copy is parsed with the same StatsParser a tapped

/// log is, into the same SessionStats.

/// </summary>

public sealed class PluginBridge : IAsyncDisposable

{

    // Feeds by process id. MegaMUD is launched with the character's ini on its command line,

    // which is how a feed finds its character.

    private readonly ConcurrentDictionary<int, PluginFeed> _feeds = new();

    /// <summary>
    /// Cancelled on dispose; shared by the accept loop and every reader.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private readonly List<Task> _readers = new();

    private readonly object _readersGate = new();

    private Task? _accept;

    /// <summary>
    /// Set once the pipe name is taken; the accept loop then stops for good and no plugin text
    /// arrives.
    /// </summary>
    private volatile bool _disabled;



    /// <summary>A feed's text, with its pid, on the pipe reader's thread.</summary>

    public event Action<int, string>? Text;



    public void Start()

    {

        _accept = Task.Run(() => AcceptLoopAsync(_cts.Token));

    }



    public PluginFeed? FeedFor(int pid) => _feeds.TryGetValue(pid, out var feed) ? feed : null;



    /// <summary>The feed for whichever process owns a window, if that process runs our DLL.</summary>

    public PluginFeed? FeedForWindow(nint window)

    {

        if (window == nint.Zero) return null;

        // A window whose process cannot be found yields pid zero, which has no feed.
        Win32.GetWindowThreadProcessId(window, out var pid);

        return FeedFor((int)pid);

    }



    private async Task AcceptLoopAsync(CancellationToken ct)

    {

        while (!ct.IsCancellationRequested && !_disabled)

        {

            NamedPipeServerStream pipe;

            try

            {

                // One ACL to the creating account, and message mode off: the protocol reads its

                // own frames out of a byte stream and never trusts a read boundary.

                pipe = new NamedPipeServerStream(PluginProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,

                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            }

            catch (IOException ex)

            {

                Log.Warn($"Plugin bridge disabled; the pipe is already in use: {ex.Message}", "plugin");

                _disabled = true;

                break;

            }



            // Any failure other than cancellation drops only this instance and goes round to
            // create another.
            try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }

            catch (OperationCanceledException) { await pipe.DisposeAsync().ConfigureAwait(false); return; }

            catch { await pipe.DisposeAsync().ConfigureAwait(false); continue; }



            // One reader per connection. A hook DLL injects into several MegaMUD instances,

            // one pipe each, and their text must never share a carry buffer.

            var reader = Task.Run(() => HandleConnectionAsync(pipe, ct), ct);

            lock (_readersGate)

            {

                // Finished readers are pruned here so the list grows only with live connections.
                _readers.RemoveAll(t => t.IsCompleted);

                _readers.Add(reader);

            }

        }

    }



    /// <summary>

    /// Reads one injected process's frames off its own pipe. Runs until that client leaves.

    /// </summary>

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)

    {

        // The carry list grows without a limit here; only the protocol reader decides when a frame
        // is whole.
        var buffer = new byte[16 * 1024];

        List<byte> carry = new List<byte>(4096);

        PluginFeed? feed = null;

        try

        {

            while (!ct.IsCancellationRequested)

            {

                var read = await pipe.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);

                // Zero bytes means the client closed its end.
                if (read <= 0) break;

                carry.AddRange(buffer.AsSpan(0, read).ToArray());

                feed = DrainFrames(carry, feed);

            }

        }

        catch (OperationCanceledException) { }

        catch (ProtocolException ex) { Log.Debug($"Plugin bridge: dropping connection: {ex.Message}", "plugin"); }

        catch (Exception ex) { Log.Debug($"Plugin bridge read ended: {ex.Message}", "plugin"); }

        finally { try { await pipe.DisposeAsync().ConfigureAwait(false); } catch { } }

    }



    /// <summary>

    /// Pulls every whole frame out of the carry buffer. Returns the feed a Hello named, or the

    /// one already attached if this connection carried no Hello.

    /// </summary>

    private PluginFeed? DrainFrames(List<byte> carry, PluginFeed? feed)

    {

        while (true)

        {

            // The whole carry is copied on each attempt, so a burst of many small frames costs one
            // copy per frame.
            var frame = PluginProtocol.TryRead(carry.ToArray(), out var used);

            if (frame is null) return feed;

            // Only the bytes of the frame just read are removed; a partial frame stays for the
            // next read.
            carry.RemoveRange(0, used);

            var now = DateTime.UtcNow;

            switch (frame)

            {

                case PluginProtocol.Hello hello:

                    feed = GetOrCreateFeed(hello, now);

                    break;

                case PluginProtocol.EventFrame ev:

                    // Events before a Hello have no feed and are discarded, not buffered.
                    if (feed is null) break;

                    feed.Apply(ev, now);

                    break;

                case PluginProtocol.Heartbeat:

                    if (feed is not null) feed.Beat(now);

                    break;

            }

        }

    }



    private PluginFeed GetOrCreateFeed(PluginProtocol.Hello hello, DateTime now)

    {

        // The factory may run more than once under contention, and a discarded feed still logs its
        // connection.
        return _feeds.AddOrUpdate(hello.Pid,

            _ => NewFeed(hello, now),

            (_, existing) =>

            {

                // The same pid connecting again keeps its feed while that feed is still live,

                // a stale one is replaced.

                if (existing.IsLive(now)) return existing;

                // A replaced feed starts new SessionStats, so a stale pid's totals are lost.
                return NewFeed(hello, now);

            });

    }



    private PluginFeed NewFeed(PluginProtocol.Hello hello, DateTime now)

    {

        var (exePath, character, bbs) = Resolve(hello);

        Log.Info($"Plugin feed connected: PID {hello.Pid}" + (character is null ? "" : $" ({character})"), "plugin");

        var feed = new PluginFeed(hello.Pid, exePath, character, bbs, now);

        feed.Text += text =>

        {

            try { Text?.Invoke(hello.Pid, text); }

            catch { /* a sink must not jam the reader */ }

        };

        return feed;

    }



    /// <summary>

    /// A feed's own MegaMUD: the real executable off its process, the character from the .ini

    /// among its arguments, and its BBS from that character's own ini. Every resolution is best

    /// effort.

    /// </summary>

    private static (string? ExePath, string? Character, string? Bbs) Resolve(PluginProtocol.Hello hello)

    {

        string? exePath = null;

        try

        {

            using var proc = Process.GetProcessById(hello.Pid);

            // Reading another account's or an elevated process's main module can throw; the path
            // then stays null.
            exePath = proc.MainModule?.FileName;

        }

        catch { /* gone, or another account's process */ }



        var iniPath = FindIniArg(hello.CommandLine);

        // The character is the ini's file name without extension, for example "Bob.ini" gives
        // "Bob".
        var character = iniPath is null ? null : Path.GetFileNameWithoutExtension(iniPath);

        string? bbs = null;

        try

        {

            if (iniPath is not null && File.Exists(iniPath))

                bbs = ReadBbsName(iniPath);

        }

        catch { /* best effort */ }



        return (exePath, character, bbs);

    }



    private static string? FindIniArg(string? cmdLine)

    {

        // The first argument ending in .ini wins, even when several are given.
        foreach (var a in SplitArgs(cmdLine))

            if (a.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) return a;

        return null;

    }



    /// <summary>Splits a command line on spaces, a quoted argument kept whole without its quotes.</summary>

    private static IEnumerable<string> SplitArgs(string? s)

    {

        var i = 0;

        // A null command line throws here when enumeration starts; Resolve does not catch around
        // this call.
        while (i < s!.Length)

        {

            while (i < s.Length && s[i] == ' ') i++;

            if (i >= s.Length) yield break;

            string arg;

            if (s[i] == '"')

            {

                var start = ++i;

                while (i < s.Length && s[i] != '"') i++;

                // An unclosed quote takes the rest of the line as one argument.
                arg = s.Substring(start, Math.Min(i, s.Length) - start);

                if (i < s.Length) i++;

            }

            else

            {

                var start = i;

                while (i < s.Length && s[i] != ' ') i++;

                arg = s.Substring(start, i - start);

            }

            yield return arg;

        }

    }



    /// <summary>The character's BbsName entry.</summary>

    private static string? ReadBbsName(string charIni)

    {

        foreach (var raw in File.ReadLines(charIni))

        {

            var line = raw.Trim();

            // Both prefixes compare without case, so the second test never matches anything the
            // first missed.
            if (line.StartsWith("BbsName=", StringComparison.OrdinalIgnoreCase)

                || line.StartsWith("BBSName=", StringComparison.OrdinalIgnoreCase))

                return line[(line.IndexOf('=') + 1)..].Trim();

        }

        return null;

    }



    /// <summary>

    /// Drops a feed, eg. when its session is closed. The pipe server itself stays up, another

    /// MegaMUD instance may connect at any time.

    /// </summary>

    public void Forget(int pid)

    {

        // A reader still connected for this pid keeps its own reference and goes on applying
        // frames to the dropped feed.
        _feeds.TryRemove(pid, out _);

    }



    public async ValueTask DisposeAsync()

    {

        _cts.Cancel();

        Task[] readers;

        lock (_readersGate) readers = _readers.ToArray();

        try

        {

            if (_accept is not null) readers = readers.Append(_accept).ToArray();

            // Waits at most three seconds for readers and the accept loop; anything slower keeps
            // running after the token source is disposed.
            await Task.WhenAny(Task.WhenAll(readers), Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);

        }

        catch { /* best effort */ }

        _cts.Dispose();

    }

}



/// <summary>

/// One injected MegaMUD's feed into the existing machinery. Its bytes parse exactly as a tapped

/// log's do, a whole line at a time.

/// </summary>

public sealed class PluginFeed

{

    /// <summary>
    /// A line with no break is kept to its last 4096 characters, so a runaway line loses its start.
    /// </summary>
    private const int MaxCarry = 4 * 1024;

    private readonly object _gate = new();

    private string _carry = "";



    public int ProcessId { get; }

    public SessionStats Stats { get; }

    public DateTime LastFrameUtc { get; private set; }

    public SessionState ConnectionState { get; private set; }



    public event Action<string>? Text;



    public PluginFeed(int processId, string? exePath, string? character, string? bbs, DateTime nowUtc)

    {

        ProcessId = processId;

        LastFrameUtc = nowUtc;

        MegaMudMessages? messages = null;

        try { messages = MegaMudMessages.Load(MegaMudMessages.FilesFor(exePath, character, bbs)); }

        catch { /* parses with the bundled colour fallbacks */ }

        Stats = new SessionStats { OwnCatalogue = messages };

    }



    public void Apply(PluginProtocol.EventFrame frame, DateTime nowUtc)

    {

        LastFrameUtc = nowUtc;

        switch (frame.Id)

        {

            case PluginProtocol.Event.Line:

            // Sent text is parsed the same way as received text, so it enters the same stats.
            case PluginProtocol.Event.Data:

                // Latin 1 keeps every byte; the parsing works on single bytes.

                FeedText(Encoding.Latin1.GetString(frame.Data));

                break;

            case PluginProtocol.Event.Connection:

                // An empty connection frame leaves the state unchanged; any nonzero first byte
                // means connected.
                if (frame.Data.Length >= 1)

                    ConnectionState = frame.Data[0] != 0 ? SessionState.Online : SessionState.Offline;

                break;

        }

    }



    /// <summary>The heartbeat alone, it keeps the feed live.</summary>

    public void Beat(DateTime nowUtc)

    {

        LastFrameUtc = nowUtc;

    }



    /// <summary>
    /// Fifteen seconds without any frame, heartbeat included, makes the feed stale and replaceable
    /// on reconnect.
    /// </summary>
    public bool IsLive(DateTime nowUtc) => nowUtc - LastFrameUtc < TimeSpan.FromSeconds(15);



    /// <summary>Thread safe read of the feed's current picture.</summary>

    public StatsSnapshot Snapshot(DateTime nowUtc)

    {

        lock (_gate) return Stats.Snapshot(nowUtc);

    }



    private void FeedText(string chunk)

    {

        string text;

        lock (_gate)

        {

            // Whole lines are parsed, possibly many; the tail after the last line break is

            // carried to the next frame.

            var all = _carry + chunk;

            // The cut is at the last break of either kind, so a CR whose LF comes in the next
            // frame leaves a lone LF at the start of the next chunk.
            var cut = all.LastIndexOfAny(LineBreaks);

            if (cut < 0)

            {

                _carry = all.Length > MaxCarry ? all[^MaxCarry..] : all;

                return;

            }

            text = all[..(cut + 1)];

            _carry = all[(cut + 1)..];

            // Parsing stays inside the lock so Snapshot never sees stats half updated.
            try { StatsParser.Apply(Stats, text); }

            catch { /* a parse failure never takes the feed down */ }

        }

        // Raised outside the lock with the same whole lines the parser saw.
        try { Text?.Invoke(text); } catch { /* a sink must not jam the reader */ }

    }



    private static readonly char[] LineBreaks = { '\n', '\r' };

}
