using System.IO.MemoryMappedFiles;
using System.Text;
using MegaMudManager.Native;

namespace MegaMudManager.Core;

/// <summary>
/// Reader for the MMP plugin's shared-memory region: the state block, the event ring, and a
/// command ring back to the plugin. Opens only where the plugin's mapping exists; everything
/// else keeps the existing path.
/// </summary>
public sealed class MmpBridge : IDisposable
{
    /// <summary>
    /// Checked at open and on every poll; a mismatch later means the plugin is gone.
    /// </summary>
    private const uint Magic = 0x314D504D; // "MPM1" in memory order
    private const int StateOffset = 16;
    /// <summary>
    /// Event ring counters sit right after the 512-byte state block that starts at offset 16.
    /// </summary>
    private const int RingOffset = 528; // u32[4] counters: write,read,size,lost
    private const int SlotsOffset = 544;
    private const int SlotSize = 512;
    private const uint EvtLineReceived = 1;
    private const uint EvtRoomEntered = 2;
    private const uint EvtConnectionChanged = 3;
    private const uint EvtShutdown = 7;
    private const uint EvtMmcmAction = 8;

    /// <summary>
    /// Command ring follows the event slots.
    /// </summary>
    private const int CmdRingOffset = 262688; // u32[4]: write,read,size,lost
    private const int CmdSlotsOffset = 262704;
    private const int CmdSlotSize = 256;
    private const int CmdCapacity = 64;
    private const uint CmdSend = 1; // type 1: a mudcom line, payload = bytes + '\r'
    private const int HeartbeatOffset = 460; // within the state block: our u32 tick
    private const int DockStateOffset = 464; // within the state block: our i32: 0 unknown, 1 docked, 2 undocked
    public const int DockUnknown = 0;
    public const int DockDocked = 1;
    public const int DockUndocked = 2;
    private const string WakeEventPrefix = @"Local\MMP_Wake_";

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private bool _disposed;
    private uint _lastSeq;
    private bool _seenSeq;
    private bool _alive;

    public int ProcessId { get; }
    public uint Version { get; }
    public event EventHandler<string>? LineReceived;
    public event EventHandler<string>? RoomEntered;
    public event EventHandler<int>? ConnectionChanged;
    /// <summary>mmcm::send_to_client traffic: our manager's own 'mmcm* ...' interface.</summary>
    public event EventHandler<string>? ActionReceived;
    private readonly object _gate = new();

    // Guarded by _gate: all consumer-visible state below is mutated from the poll thread and
    // read from the UI thread.
    public MmpStateBlock State { get; private set; } = MmpStateBlock.Empty;
    public MmpActivity Activity { get; } = new();
    public SessionStats Stats { get; } = new();

    /// <summary>
    /// Whether the MegaMUD window is docked, as last set by the caller. Written into the
    /// mapping at once and again on every poll, for the plugin to read.
    /// </summary>
    public int DockState
    {
        get { lock (_gate) return _dockState; }
        set
        {
            lock (_gate)
            {
                _dockState = value;
                // The value is still stored while dead, and the next poll republishes it once
                // alive.
                if (_disposed || !_alive) return;
                try { _view.Write(StateOffset + DockStateOffset, (uint)value); }
                catch (Exception ex) { Log.Debug($"MMP dock_state write failed for PID {ProcessId}: {ex.Message}", "mmp"); }
            }
        }
    }
    private int _dockState = DockUnknown;
    public string? CharacterName => State.CharName;
    public string? Surname => State.Surname;
    public int Level => State.Level;
    public int CurHp => State.CurHp;
    public int MaxHp => State.MaxHp;
    public int CurMana => State.CurMana;
    public int MaxMana => State.MaxMana;
    public uint AutoFlags => State.AutoFlags;
    public ulong Exp => State.Exp;
    public string? RoomName => State.RoomName;
    public int Connected => State.Connected;
    public uint Sequence => _lastSeq;
    public bool IsAlive { get { lock (_gate) return _alive && !_disposed; } }

    /// <summary>Kills counted from the line stream for this character.</summary>
    public long CountedKills { get { lock (_gate) return Stats.KillTotal; } }

    /// <summary>Consistent copy of the count set for a reading (stats window, HP analytics).</summary>
    public SessionStats StatsForReading()
    {
        lock (_gate)
            return Stats.CopyForReading();
    }

    private MmpBridge(int pid, uint version, MemoryMappedFile map, MemoryMappedViewAccessor view)
    {
        ProcessId = pid;
        Version = version;
        _map = map;
        _view = view;
        _alive = true;
    }

    /// <summary>Opens the plugin's mapping in this PID's own session. Returns null when none
    /// exists (plugin not loaded, older plugin, different session) — the caller falls back.</summary>
    public static MmpBridge? TryOpen(int pid)
    {
        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            // Local namespace: only a client in this process's own session is found. Mono's named
            // maps belong to the process that made them, so there the plugin's map is met through
            // a file of the same name in the temp folder.
            map = MonoRuntime.Present
                ? MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), $"MMP_Bridge_{pid}"), FileMode.Open)
                : MemoryMappedFile.OpenExisting($@"Local\MMP_Bridge_{pid}");
            view = map.CreateViewAccessor();
            var magic = view.ReadUInt32(0);
            var version = view.ReadUInt32(8);
            // A mapping with the name but a wrong header is closed at once, so no bridge is built
            // over foreign memory.
            if (magic != Magic || version < 1)
            {
                Log.Debug($"MMP mapping for PID {pid} rejected: magic=0x{magic:X8} version={version}", "mmp");
                view.Dispose();
                map.Dispose();
                return null;
            }
            var bridge = new MmpBridge(pid, version, map, view);
            bridge.TryAttachWake();
            Log.Info($"MMP bridge open for PID {pid} (IPC v{version})", "mmp");
            return bridge;
        }
        catch (Exception ex)
        {
            // No mapping is the ordinary case for a client without the plugin, so it is not
            // logged.
            if (ex is not FileNotFoundException)
                Log.Debug($"MMP open failed for PID {pid}: {ex.Message}", "mmp");
            view?.Dispose();
            map?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Optional fast path: subscribes to the plugin's wake event. A plugin that predates it
    /// has no event and the poll loop's fixed interval is unchanged.
    /// </summary>
    private void TryAttachWake()
    {
        try
        {
            _wake = EventWaitHandle.OpenExisting(WakeEventPrefix + ProcessId);
            // The callback swallows subscriber exceptions so a handler cannot fault the
            // thread-pool thread.
            _wakeReg = ThreadPool.RegisterWaitForSingleObject(
                _wake, (_, _) => { try { WakeSignaled?.Invoke(); } catch { } }, null, -1, false);
            Log.Debug($"MMP wake event attached for PID {ProcessId}", "mmp");
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Older plugin without a wake event: polling continues as before.
        }
        catch (Exception ex)
        {
            Log.Debug($"MMP wake attach failed for PID {ProcessId}: {ex.Message}", "mmp");
            _wake?.Dispose();
            _wake = null;
        }
    }
    public event Action? WakeSignaled;
    private EventWaitHandle? _wake;
    private RegisteredWaitHandle? _wakeReg;

    /// <summary>
    /// One poll tick: refresh the shared state on a new sequence, drain the event ring, and
    /// notice plugin death. Returns false once the bridge should be considered gone (plugin
    /// shut down cleanly, or the mapping stopped matching).
    /// </summary>
    public bool Poll()
    {
        lock (_gate)
        {
            // Once dead the bridge stays dead; the caller must open a new one.
            if (_disposed || !_alive) return false;
            try { return PollLocked(); }
            catch (Exception ex)
            {
                // Any read failure, such as the view being torn down, ends the bridge rather than
                // retrying.
                Log.Warn($"MMP poll failed for PID {ProcessId}; bridge marked dead: {ex.Message}", "mmp");
                _alive = false;
                return false;
            }
        }
    }

    private bool PollLocked()
    {
        var magic = _view.ReadUInt32(0);
        var flags = _view.ReadUInt32(12);
        // Flag bit 4 clear means the plugin is not running even if the header is intact.
        if (magic != Magic || (flags & 4) == 0)
        {
            Log.Info($"MMP plugin for PID {ProcessId} has shut down", "mmp");
            _alive = false;
            return false;
        }
        // Our liveness mark for the plugin's own watchdog.
        _view.Write(StateOffset + HeartbeatOffset, unchecked((uint)Environment.TickCount));
        // Every heartbeat republishes the dock state as well.
        _view.Write(StateOffset + DockStateOffset, (uint)_dockState);
        // Non-short-circuit or: the ring is drained even when the state also changed.
        return ReadStateIfNew() | DrainRing();
    }

    private bool ReadStateIfNew()
    {
        // The sequence is the first word of the state block; an unchanged value skips re-reading
        // it.
        var seq = _view.ReadUInt32(StateOffset);
        if (_seenSeq && seq == _lastSeq)
            return false;
        _lastSeq = seq;
        _seenSeq = true;
        State = MmpStateBlock.Read(_view, StateOffset);
        Activity.OnExp(State.Exp, DateTime.UtcNow);
        return true;
    }

    private bool DrainRing()
    {
        var write = _view.ReadUInt32(RingOffset);
        var read = _view.ReadUInt32(RingOffset + 4);
        var size = _view.ReadUInt32(RingOffset + 8);
        // An implausible size means the header is not trustworthy, so nothing is read or
        // acknowledged.
        if (size == 0 || size > 4096)
            return false;
        var drained = 0;
        // Caps one drain at a full ring so a writer racing ahead cannot hold the lock forever.
        while (read != write && drained < size)
        {
            var slot = SlotsOffset + (int)(read % size) * SlotSize;
            var type = _view.ReadUInt32(slot);
            var len = _view.ReadUInt32(slot + 8);
            var payload = Array.Empty<byte>();
            // Fits the 512-byte slot after its 12-byte header; anything else is dispatched with an
            // empty payload.
            if (len > 0 && len < 500) // longer payloads are ignored
            {
                payload = new byte[len];
                _view.ReadArray(slot + 12, payload, 0, (int)len);
            }
            Dispatch(type, payload);
            // Indices are kept modulo size, not free-running.
            read = (read + 1) % size;
            drained++;
        }
        if (drained == 0)
            return false;
        // Written once after the batch, freeing all drained slots to the plugin together.
        _view.Write(RingOffset + 4, read);
        return true;
    }

    private void Dispatch(uint type, byte[] payload)
    {
        switch (type)
        {
            case EvtLineReceived:
                // Stats and activity each catch their own failures so one bad line still reaches
                // subscribers.
                var line = TextOf(payload);
                // Kills / deaths / XP / coins straight off the wire, no screen read.
                try { StatsParser.Apply(Stats, line); }
                catch (Exception ex) { Log.Debug($"MMP stats parse failed: {ex.Message}", "mmp"); }
                // What the character is doing, off the same wire.
                try { Activity.OnLine(line, DateTime.UtcNow); }
                catch (Exception ex) { Log.Debug($"MMP activity read failed: {ex.Message}", "mmp"); }
                try { LineReceived?.Invoke(this, line); } catch { }
                break;
            case EvtRoomEntered:
                try { RoomEntered?.Invoke(this, TextOf(payload)); } catch { }
                break;
            case EvtConnectionChanged:
                if (payload.Length >= 4)
                    try { ConnectionChanged?.Invoke(this, BitConverter.ToInt32(payload, 0)); } catch { }
                break;
            case EvtMmcmAction:
                try { ActionReceived?.Invoke(this, TextOf(payload)); } catch { }
                break;
            case EvtShutdown:
                Log.Info($"MMP plugin for PID {ProcessId} announced shutdown", "mmp");
                // Stops further polls, though the rest of this batch is still dispatched.
                _alive = false;
                break;
            // other event types are skipped; DrainRing advances the read index past them.
        }
    }

    /// <summary>True when the bridge is usable and the plugin takes commands (IPC v2 on).</summary>
    public bool CanSendCommands
    {
        get { lock (_gate) return _alive && !_disposed && Version >= 2; }
    }

    /// <summary>
    /// Queues one mudcom command for the plugin to run at its own safe point. Latin-1, with a
    /// trailing '\r'; true when the entry was queued, false when the queue was full, the
    /// command too long, or the bridge unusable.
    /// </summary>
    public bool SendCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        lock (_gate)
        {
            if (_disposed || !_alive || Version < 2) return false;
            try
            {
                // Capacity comes from the shared header each time, but never beyond the slots laid
                // out here.
                var cap = _view.ReadUInt32(CmdRingOffset + 8);
                if (cap == 0 || cap > CmdCapacity) return false;
                var write = _view.ReadUInt32(CmdRingOffset);
                var read = _view.ReadUInt32(CmdRingOffset + 4);
                var next = (write + 1) % cap;
                // One slot is kept empty so a full ring is told apart from an empty one.
                if (next == read) return false; // full — the old consumer may still be draining
                var payload = Encoding.Latin1.GetBytes(command.Trim() + "\r");
                // Checked after encoding, since the byte count is what must fit the 256-byte slot.
                if (payload.Length > 243) return false; // past the plugin's max_command minus '\r'
                var slot = CmdSlotsOffset + (int)(write % cap) * CmdSlotSize;
                _view.Write(slot, CmdSend);
                _view.Write(slot + 4, unchecked((uint)Environment.TickCount));
                _view.Write(slot + 8, (uint)payload.Length);
                _view.WriteArray(slot + 12, payload, 0, payload.Length);
                // entry bytes before the write index: the seq-lock applied to a ring
                Thread.MemoryBarrier();
                // Publishing the index last means the plugin never reads a half-written entry.
                _view.Write(CmdRingOffset, next);
                Log.Debug($"MMP cmd queued for PID {ProcessId}: '{command.Trim()}'", "mmp");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"MMP command write failed for PID {ProcessId}: {ex.Message}", "mmp");
                return false;
            }
        }
    }

    /// <summary>
    /// The 64-bit product avoids overflow for large HP values before the division.
    /// </summary>
    public int? HealthPercent { get { lock (_gate) return MaxHp > 0 ? (int)(100L * CurHp / MaxHp) : null; } }
    public int? ManaPercent { get { lock (_gate) return MaxMana > 0 ? (int)(100L * CurMana / MaxMana) : null; } }
    public VitalReading? HpExact { get { lock (_gate) return MaxHp > 0 ? new VitalReading(CurHp, MaxHp) : null; } }
    public VitalReading? ManaExact { get { lock (_gate) return MaxMana > 0 ? new VitalReading(CurMana, MaxMana) : null; } }

    /// <summary>
    /// Merges the status-bar state with the plugin's connection value: 0 (disconnected) is
    /// authoritative offline truth; otherwise a known status-bar state wins, and without one
    /// 2 means active and any other connected value online.
    /// </summary>
    public static SessionState MergeState(SessionState fromStatusBar, int connected) => connected switch
    {
        0 => SessionState.Offline,
        _ when fromStatusBar != SessionState.Unknown => fromStatusBar,
        2 => SessionState.Active,
        _ => SessionState.Online,
    };

    private static string TextOf(byte[] payload)
    {
        return Encoding.Latin1.GetString(payload).TrimEnd('\0');
    }

    public void Dispose()
    {
        // The wait is unregistered outside the lock so a running callback cannot block disposal.
        try { _wakeReg?.Unregister(null); } catch { }
        _wakeReg = null;
        _wake?.Dispose();
        _wake = null;
        lock (_gate)
        {
            // A second Dispose returns here without touching the views again.
            if (_disposed) return;
            _disposed = true;
            _alive = false;
            _view.Dispose();
            _map.Dispose();
        }
        Log.Debug($"MMP bridge for PID {ProcessId} disposed", "mmp");
    }
}
