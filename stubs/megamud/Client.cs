// A stand-in for the game client (megamud.exe), for trying the manager on Linux. It makes the
// windows the manager looks for (the MMMAIN main window with its File and View menus, terminal and
// status bar, and the statistics and tool windows it owns) through the Windows API stand-in,
// connects to the BBS its character names, and fills its status bar and statistics windows from
// its own running time and the bytes it receives. It draws nothing.
//
// Usage: megamud.exe [--plugins] [<character.ini>]   (--plugins is accepted and ignored)
//
// Dragging it by the title bar, for the manager's drag-to-dock: create the file drag.now beside
// megamud.exe, optionally holding "x y", the screen point to let go at. One running copy takes the
// file, raises the start of a drag of its main window, moves the pretend cursor to x,y and half a
// second later raises the end of the drag, e.g.  echo "400 300" > drag.now
//
// Its File menu's Connect and Hangup, which nothing draws for a person to click: create the file
// connect.now or hangup.now beside megamud.exe, holding the name of a character file (Bob for
// Chars/Bob.ini) or nothing for any one running copy, e.g.  echo Bob > connect.now
//
// With the session plugin deployed beside it, it plays the plugin's side of the manager's MMP
// bridge (Bridge.cs): its figures, each line received, and each command the manager queues sent to
// its BBS. The plugin's in-game Manager menu is the file manager.now beside megamud.exe, holding
// DOCK, UNDOCK or CMDBAR, then optionally a character file's name as above, e.g.
//   echo DOCK Bob > manager.now
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using static ClientStandIn.Win32;

namespace ClientStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Figures are written with the thousands commas the manager parses, whatever the locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        return new Client(args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))).Run();
    }
}

/// <summary>The client: its windows, its one connection, and the figures it shows.</summary>
internal sealed class Client
{
    private const uint ConnectId = 201, HangupId = 202, FirstViewId = 101;
    private const uint Popup = WS_CAPTION | WS_SYSMENU;
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private static readonly Regex Noise = new(@"\x1B\[[0-9;?]*[A-Za-z]|\xFF[\xF0-\xFE]|[\x00-\x09\x0B-\x1F\x7F]");
    private static readonly Regex Prompt = new(@"^(?:\[[^\]]*\]:?\s*)+");

    /// <summary>One window the View menu shows and hides. A dialog's rows are label: values.</summary>
    private sealed class Panel(string item, string className, string? posKey, params string[] rows)
    {
        public readonly string Item = item, ClassName = className;
        public readonly string? PosKey = posKey;
        public readonly string[] Rows = rows;
        public uint Id;
        public nint Handle;
        public bool Showing;
        /// <summary>The value controls of each row, by label.</summary>
        public readonly Dictionary<string, nint[]> Values = new();
    }

    // In the order the manager's View-menu names list them.
    private readonly Panel[] _panels =
    [
        new("Player statistics", "#32770", null, "Duration", "Exp. made", "Exp. needed", "Exp. rate",
            "Will level in", "Income rate", "Collected", "Hit"),
        new("Session statistics", "#32770", null, "Killed", "Had to run", "Health low", "Mana low",
            "Attacked", "People seen", "Connected", "Total"),
        new("Time Analysis", "#32770", null, "Moving", "Attacking", "Resting"),
        new("Exp. Rate Graph", "#32770", null),
        new("Conversations", "MMTALK", "TalkWinPos"),
        new("Party status", "MMPRTY", "PartyWinPos"),
        new("Online players", "MMWHO", "WhoWinPos"),
        new("Live Map", "MMMAP", "MapWinPos"),
        new("Quick Tools", "#32770", null),
    ];

    private readonly string _exeDir = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string? _ini;
    private readonly Dictionary<string, Dictionary<string, string>> _character;
    private readonly string? _name, _class;
    private readonly int _hpLogoff;
    /// <summary>The character's MaxHP (a percentage without one) and MaxMana, for the plugin.</summary>
    private readonly int _maxHp, _maxMana;
    private nint _main, _ansi, _bar, _view, _confirm;
    private readonly string[] _barText = ["", "", ""];
    private readonly Dictionary<nint, string> _shown = new();

    // The connection, and the screen text it has brought.
    private Task<TcpClient>? _connecting;
    private TcpClient? _line;
    private string _bbs, _screen = "";

    // The plugin's side of the bridge, when deployed: the line being received, and the room the
    // game last showed, whose name is the first line since the last prompt or blank line.
    private readonly Bridge? _bridge;
    private string _partial = "", _room = "";
    private string? _roomStart;

    // What the figures are made from: running time, bytes and lines received, and the seconds
    // spent connected, split by whether text arrived in them (fighting) or not.
    private readonly DateTime _started = DateTime.UtcNow;
    private long _bytes, _bytesLastSecond, _lines;
    private int _connects, _online, _attacking, _resting, _moving, _killed, _attacked, _ran, _lowHealth;
    private long _hitMin = long.MaxValue, _hitMax, _hitSum;
    private int _health = 100;
    /// <summary>Seconds spent logging off at the hang-up line.</summary>
    private int _loggingOff;
    private bool _fighting;
    private DateTime? _dragEndsAt;

    public Client(string? ini)
    {
        _ini = ini is null ? null : Path.GetFullPath(ini);
        _character = _ini is not null && File.Exists(_ini) ? ReadIni(_ini) : new(StringComparer.OrdinalIgnoreCase);
        _name = Value(_character, "Player", "Name");
        _class = Value(_character, "Player", "Class");
        _hpLogoff = int.TryParse(Value(_character, "Health", "HpLogoff%"), out var hp) ? hp : 0;
        _maxHp = int.TryParse(Value(_character, "Player", "MaxHP"), out var maxHp) ? maxHp : 100;
        _maxMana = int.TryParse(Value(_character, "Player", "MaxMana"), out var maxMana) ? maxMana : 0;
        _bbs = Value(_character, "BBS", "BbsName") ?? "";
        _bridge = Bridge.Open(_exeDir);
    }

    /// <summary>The character's name where the windows name it, else the configuration's.</summary>
    private string Who => _name ?? (_ini is null ? "MegaMUD" : Path.GetFileNameWithoutExtension(_ini));

    public int Run()
    {
        CreateWindows();
        var nextSecond = DateTime.UtcNow;
        while (true)
        {
            while (PeekMessageW(out var msg, 0, 0, 0, PM_REMOVE))
                if (!Handle(msg))
                {
                    DropLine();
                    DestroyWindow(_main);
                    _bridge?.Dispose();
                    return 0;
                }

            Receive();
            foreach (var command in _bridge?.TakeCommands() ?? [])
                try { _line?.GetStream().Write(command, 0, command.Length); }
                catch (IOException) { DropLine("OFFLINE: Connection terminated"); }
            if (DateTime.UtcNow >= nextSecond)
            {
                nextSecond = DateTime.UtcNow.AddSeconds(1);
                Second();
            }
            Thread.Sleep(50);
        }
    }

    private void CreateWindows()
    {
        var bar = CreateMenu();
        var file = CreatePopupMenu();
        AppendMenuW(file, MF_STRING, ConnectId, "&Connect");
        AppendMenuW(file, MF_STRING, HangupId, "&Hangup");
        AppendMenuW(bar, MF_POPUP, (nuint)file, "&File");
        _view = CreatePopupMenu();
        for (var i = 0; i < _panels.Length; i++)
            AppendMenuW(_view, MF_STRING, _panels[i].Id = FirstViewId + (uint)i, _panels[i].Item);
        AppendMenuW(bar, MF_POPUP, (nuint)_view, "&View");

        var (x, y, w, h) = SavedPlace("MainWinPos") ?? (100, 100, 800, 600);
        w = Math.Max(w, 640);
        h = Math.Max(h, 480);
        var title = _name is not null && _class is not null && _ini is not null
            ? $"{_name} ({_class}) [{Path.GetFileNameWithoutExtension(_ini)}] - MegaMUD"
            : _ini is not null ? $"MegaMUD - [{Path.GetFileNameWithoutExtension(_ini)}]" : "MegaMUD";
        _main = CreateWindowExW(0, "MMMAIN", title,
            WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX, x, y, w, h, 0, bar, 0, 0);
        _ansi = CreateWindowExW(0, "MMANSI", "", WS_CHILD | WS_VISIBLE, 0, 0, w - 16, h - 90, _main, 1, 0, 0);
        _bar = CreateWindowExW(0, "msctls_statusbar32", "", WS_CHILD | WS_VISIBLE, 0, h - 82, w - 16, 22, _main, 2, 0, 0);
        SendMessageW(_bar, SB_SETPARTS, 3, [240, 420, -1]);

        // The panels start closed, each to one side of the main window unless the character file
        // saved a place for it; the dialogs get one row per figure, label left and values right.
        var top = y;
        foreach (var p in _panels)
        {
            var height = p.Rows.Length > 0 ? 40 + 22 * p.Rows.Length : 200;
            var (px, py, pw, ph) = p.PosKey is null ? default : SavedPlace(p.PosKey) ?? default;
            if (pw == 0) (px, py, pw, ph) = (x + w + 8, top, 340, height);
            top += 30;
            p.Handle = CreateWindowExW(0, p.ClassName, Caption(p), Popup, px, py, pw, ph, _main, 0, 0, 0);
            for (var r = 0; r < p.Rows.Length; r++)
            {
                // Labels carry the static id 0xFFFF; no id here may be IDYES, which the manager
                // looks for to answer the close prompt.
                CreateWindowExW(0, "Static", p.Rows[r] + ":", WS_CHILD | WS_VISIBLE, 8, 8 + 22 * r, 110, 18, p.Handle, 0xFFFF, 0, 0);
                var count = p.Rows[r] == "Hit" ? 3 : 1;
                p.Values[p.Rows[r]] = Enumerable.Range(0, count).Select(v => CreateWindowExW(0, "Static", "",
                    WS_CHILD | WS_VISIBLE, 124 + 70 * v, 8 + 22 * r, 66, 18, p.Handle, 1000 + 10 * r + v, 0, 0)).ToArray();
            }
        }

        SetState("OFFLINE: Not connected");
        Second();
        ShowWindow(_main, SW_SHOW);
    }

    /// <summary>Acts on one posted message; false when the program is to end.</summary>
    private bool Handle(MSG msg)
    {
        var id = (uint)(msg.wParam & 0xFFFF);
        if (msg.hwnd == _confirm && _confirm != 0)
        {
            if (msg.message == WM_COMMAND && id == IDYES) return false;
            if (msg.message == WM_CLOSE || (msg.message == WM_COMMAND && id == IDNO))
            {
                DestroyWindow(_confirm);
                _confirm = 0;
            }
            return true;
        }
        if (msg.hwnd != _main) return true;

        if (msg.message == WM_CLOSE)
        {
            // While connected it asks first, as the real client does; the manager answers Yes.
            if (_line is null && _connecting is null) return false;
            if (_confirm == 0)
            {
                _confirm = CreateWindowExW(0, "#32770", "MegaMUD", Popup | WS_VISIBLE, 300, 300, 320, 120, _main, 0, 0, 0);
                CreateWindowExW(0, "Static", "You are still connected. Hang up and exit?", WS_CHILD | WS_VISIBLE,
                    12, 12, 290, 18, _confirm, 0xFFFF, 0, 0);
                CreateWindowExW(0, "Button", "&Yes", WS_CHILD | WS_VISIBLE, 70, 50, 80, 24, _confirm, IDYES, 0, 0);
                CreateWindowExW(0, "Button", "&No", WS_CHILD | WS_VISIBLE, 170, 50, 80, 24, _confirm, IDNO, 0, 0);
            }
        }
        else if (msg.message == WM_COMMAND && id == ConnectId) Connect();
        else if (msg.message == WM_COMMAND && id == HangupId) DropLine("OFFLINE: Hung up");
        else if (msg.message == WM_COMMAND && _panels.FirstOrDefault(p => p.Id == id) is { } panel)
        {
            // The check mark follows what the client last chose, not whether something else has
            // hidden the window since; hiding never destroys it.
            panel.Showing = !panel.Showing;
            ShowWindow(panel.Handle, panel.Showing ? SW_SHOW : SW_HIDE);
            CheckMenuItem(_view, panel.Id, panel.Showing ? MF_CHECKED : MF_UNCHECKED);
        }
        return true;
    }

    /// <summary>Dials the BBS the character names, reading its entry afresh each time, so an edited
    /// address is used by the next connection. A character with no BBS stays offline.</summary>
    private void Connect()
    {
        if (_line is not null || _connecting is not null) return;
        var name = _ini is not null && File.Exists(_ini) ? Value(ReadIni(_ini), "BBS", "BbsName") : null;
        var entry = Path.Combine(_exeDir, "BBS", name ?? "", "BBS.INI");
        if (string.IsNullOrWhiteSpace(name) || !File.Exists(entry))
        {
            SetState("OFFLINE: No BBS chosen");
            return;
        }
        var bbs = ReadIni(entry);
        var address = Value(bbs, name!, "TelnetAddr") ?? "";
        var port = int.TryParse(Value(bbs, name!, "TelnetPort"), out var p) ? p : 23;
        _bbs = name!;
        SetState($"Connecting to {address}:{port}...");
        _connecting = Task.Run(() =>
        {
            var client = new TcpClient();
            client.Connect(address, port);
            return client;
        });
    }

    /// <summary>Takes what the line has brought since the last look, and notices the line
    /// dropping.</summary>
    private void Receive()
    {
        if (_connecting is { IsCompleted: true } done)
        {
            _connecting = null;
            if (done.Status != TaskStatus.RanToCompletion)
            {
                SetState("OFFLINE: No carrier");
                return;
            }
            _line = done.Result;
            _connects++;
            SetState($"ONLINE: {_bbs}");
            _bridge?.Raise(Bridge.ConnectionChanged, BitConverter.GetBytes(1));
        }
        if (_line is null) return;

        try
        {
            var socket = _line.Client;
            if (socket.Available == 0)
            {
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                    DropLine("OFFLINE: Connection terminated");
                return;
            }
            var buffer = new byte[socket.Available];
            var read = socket.Receive(buffer);
            _bytes += read;
            _lines += buffer.Take(read).Count(b => b == '\n');
            var text = Noise.Replace(Latin1.GetString(buffer, 0, read), "");
            var received = (_partial + text).Split('\n');
            _partial = received[received.Length - 1];
            foreach (var line in received.Take(received.Length - 1)) Received(line);
            var lines = (_screen + text).Split('\n');
            _screen = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 24)));
            Show(_ansi, _screen.Replace("\n", "\r\n"));
        }
        catch (SocketException)
        {
            DropLine("OFFLINE: Connection terminated");
        }
    }

    /// <summary>One whole line from the game, for the plugin: the line itself, and the room when
    /// its exits close a new one.</summary>
    private void Received(string line)
    {
        _bridge?.Raise(Bridge.LineReceived, line);
        var text = Prompt.Replace(line, "");
        if (text.Length != line.Length || text.Length == 0) _roomStart = null;
        if (text.StartsWith("Obvious exits:", StringComparison.OrdinalIgnoreCase))
        {
            if (_roomStart is null || _roomStart == _room) return;
            _room = _roomStart;
            _bridge?.Raise(Bridge.RoomEntered, _room);
        }
        else if (text.Length > 0) _roomStart ??= text;
    }

    private void DropLine(string? state = null)
    {
        if (_line is not null) _bridge?.Raise(Bridge.ConnectionChanged, BitConverter.GetBytes(0));
        _connecting?.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Close(); });
        _connecting = null;
        _line?.Close();
        _line = null;
        _fighting = false;
        if (state is not null) SetState(state);
    }

    /// <summary>Once a second: the fight model, the figures, the captions and the drag file.</summary>
    private void Second()
    {
        var arrived = _bytes - _bytesLastSecond;
        _bytesLastSecond = _bytes;
        // A line left unended for a second is the game waiting at its prompt: whole as it stands.
        if (arrived == 0 && _partial.Length > 0)
        {
            Received(_partial);
            _partial = "";
        }
        string action = "";
        if (_line is not null)
        {
            // A second in which text arrived is a second of fighting, which costs health; a quiet
            // one rests it back, or, at full health, moves on.
            _online++;
            if (_hpLogoff > 0 && _health <= _hpLogoff)
            {
                // At its hang-up line the client stops fighting and logs off, which takes it
                // longer than one of the manager's looks at it, so the last look sees the health.
                action = "";
                if (++_loggingOff >= 8)
                {
                    _loggingOff = 0;
                    _lowHealth++;
                    DropLine("OFFLINE: Health low, hung up");
                }
            }
            else if (arrived > 0)
            {
                action = "Attacking";
                _attacking++;
                _hitMin = Math.Min(_hitMin, arrived);
                _hitMax = Math.Max(_hitMax, arrived);
                _hitSum += arrived;
                if (!_fighting) _attacked++;
                _fighting = true;
                if (_health >= 50 && _health - 5 < 50) _ran++;
                _health = Math.Max(0, _health - 5);
            }
            else
            {
                if (_fighting) _killed++;
                _fighting = false;
                action = _health < 100 ? "Resting" : "Moving";
                if (_health < 100) _resting++; else _moving++;
                _health = Math.Min(100, _health + 5);
            }
        }
        else _health = Math.Min(100, _health + 5);

        // Every figure comes from those counts: experience is bytes received, a kill is a fight
        // ending in a quiet second, people seen are lines received. Rates are per hour connected;
        // the session's total is its running time, so it grows even offline.
        var hours = Math.Max(_online / 3600.0, 1.0 / 3600);
        var rate = (long)(_bytes / hours);
        const long levelSize = 250_000;
        var needed = levelSize - _bytes % levelSize;
        var collected = _killed * 25L;
        var figures = new Dictionary<string, string[]>
        {
            ["Duration"] = [Clock(TimeSpan.FromSeconds(_online))],
            ["Exp. made"] = [$"{_bytes:N0}"],
            ["Exp. needed"] = [$"{needed:N0}"],
            ["Exp. rate"] = [$"{rate:N0}/hr"],
            ["Will level in"] = [rate == 0 ? "never" : $"{needed / (double)rate:0.0} hours"],
            ["Income rate"] = [$"{(long)(collected / hours):N0}/hr"],
            ["Collected"] = [$"{collected:N0} copper"],
            ["Hit"] = _attacking == 0 ? ["0%", "0-0", "0"]
                : [$"{100 * _attacking / _online}%", $"{_hitMin}-{_hitMax}", $"{_hitSum / _attacking}"],
            ["Killed"] = [$"{_killed:N0} monsters"],
            ["Had to run"] = [$"{_ran}"],
            ["Health low"] = [$"{_lowHealth}"],
            ["Mana low"] = ["0"],
            ["Attacked"] = [$"{_attacked}"],
            ["People seen"] = [$"{_lines:N0}"],
            ["Connected"] = [$"{_connects} times"],
            ["Total"] = [Clock(DateTime.UtcNow - _started)],
            ["Moving"] = [Share(_moving)],
            ["Attacking"] = [Share(_attacking)],
            ["Resting"] = [Share(_resting)],
        };
        foreach (var panel in _panels)
        {
            foreach (var row in panel.Values)
                for (var v = 0; v < row.Value.Length; v++)
                    Show(row.Value[v], figures[row.Key][v]);
            Show(panel.Handle, Caption(panel));
        }

        SetPart(1, action);
        SetPart(2, $"{rate:N0} exp/hr");
        // The plugin's figures are the same model's: health on the character's MaxHP, mana never
        // spent, a level every levelSize of experience.
        _bridge?.Publish(Who, 1 + (int)(_bytes / levelSize), _maxHp * _health / 100, _maxHp, _maxMana, _maxMana,
            (ulong)_bytes, needed, _room, _line is null ? 0 : _fighting ? 2 : 1);
        Drag();
        Dial();
    }

    /// <summary>A pretend title-bar drag, asked for through drag.now (see the top of this file).</summary>
    private void Drag()
    {
        if (_dragEndsAt is { } end && DateTime.UtcNow >= end)
        {
            stub_end_drag(_main);
            _dragEndsAt = null;
        }
        var request = Path.Combine(_exeDir, "drag.now");
        if (_dragEndsAt is not null || !File.Exists(request)) return;
        // Renamed first, so only one running copy takes it.
        var taken = request + "." + Environment.TickCount;
        try { File.Move(request, taken); }
        catch (IOException) { return; }
        var point = File.ReadAllText(taken).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        File.Delete(taken);
        stub_begin_drag(_main);
        if (point.Length == 2 && int.TryParse(point[0], out var x) && int.TryParse(point[1], out var y))
            stub_set_cursor(x, y);
        _dragEndsAt = DateTime.UtcNow.AddMilliseconds(500);
    }

    /// <summary>Connect or Hangup as if chosen in the File menu, asked for through connect.now or
    /// hangup.now, and the plugin's Manager menu through manager.now (see the top of this file).</summary>
    private void Dial()
    {
        foreach (var file in new[] { "connect.now", "hangup.now", "manager.now" })
        {
            var request = Path.Combine(_exeDir, file);
            if (!File.Exists(request) || (file == "manager.now" && _bridge is null)) continue;
            string wanted;
            try { wanted = File.ReadAllText(request).Trim(); }
            catch (IOException) { continue; }
            // manager.now names its action first.
            var action = file == "manager.now" ? wanted.Split(' ')[0] : "";
            wanted = wanted.Substring(action.Length).Trim();
            if (wanted.Length > 0 && !string.Equals(wanted, Path.GetFileNameWithoutExtension(_ini), StringComparison.OrdinalIgnoreCase)) continue;
            // Renamed first, so only one running copy takes it.
            var taken = request + "." + Environment.TickCount;
            try { File.Move(request, taken); }
            catch (IOException) { continue; }
            File.Delete(taken);
            if (file == "connect.now") Connect();
            else if (file == "hangup.now") DropLine("OFFLINE: Hung up");
            else _bridge!.Raise(Bridge.ManagerAction, action);
        }
    }

    private string Caption(Panel p) => p.ClassName switch
    {
        "MMTALK" => _name is null ? "Conversations" : $"Conversations - {_name} ({_class}) - {_bbs}",
        "MMPRTY" => $"{Who} ({_health}%)",
        "MMWHO" => "Online players",
        "MMMAP" => "Live Map",
        _ => p.Item switch
        {
            "Player statistics" => "Stats - " + Who,
            "Session statistics" => "Session - " + Who,
            "Time Analysis" => "Time - " + Who,
            "Exp. Rate Graph" => "Graph - " + Who,
            _ => "Tools - " + Who,
        },
    };

    private string Share(int seconds) => $"{Clock(TimeSpan.FromSeconds(seconds))} ({(_online == 0 ? 0 : 100 * seconds / _online)}%)";

    private static string Clock(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";

    private void SetState(string text) => SetPart(0, text);

    private void SetPart(int part, string text)
    {
        if (_barText[part] == text) return;
        _barText[part] = text;
        SendMessageW(_bar, SB_SETTEXTW, part, text);
    }

    /// <summary>Sets a window's text when it has changed, so the shared state is not rewritten for
    /// nothing every second.</summary>
    private void Show(nint window, string text)
    {
        if (_shown.TryGetValue(window, out var old) && old == text) return;
        _shown[window] = text;
        SetWindowTextW(window, text);
    }

    /// <summary>A window place the character file saved as left,top,right,bottom.</summary>
    private (int X, int Y, int W, int H)? SavedPlace(string key)
    {
        var parts = (Value(_character, "MegaMud", key) ?? "").Split(',');
        if (parts.Length != 4 || !parts.All(s => int.TryParse(s, out _))) return null;
        var n = parts.Select(int.Parse).ToArray();
        return n[2] - n[0] > 0 && n[3] - n[1] > 0 ? (n[0], n[1], n[2] - n[0], n[3] - n[1]) : null;
    }

    /// <summary>An .ini file as sections of keys, both without case, read as Latin-1.</summary>
    private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var section = ini[""] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(path, Latin1).Select(l => l.Trim()))
        {
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                var name = line.Substring(1, line.Length - 2).Trim();
                if (!ini.TryGetValue(name, out section!)) ini[name] = section = new(StringComparer.OrdinalIgnoreCase);
            }
            else if (line.IndexOf('=') is > 0 and var eq)
                section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return ini;
    }

    private static string? Value(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
        => ini.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
}
