// Part of the stand-in for the game client, for trying the manager on Linux: the session plugin's
// side of the manager's MMP bridge. The client plays it only while the plugin is deployed beside
// it (Plugins/mmcm_bridge/mmcm_bridge.dll), as it loads its plugins from there at start. The
// shared memory is the file MMP_Bridge_<pid> in the temp folder, where the manager meets it under
// Mono, whose named memory maps belong to one process.
using System.IO.MemoryMappedFiles;
using System.Text;

namespace ClientStandIn;

/// <summary>
/// The plugin's shared memory, laid out as the manager reads it: a header, the state block the
/// client's figures fill, a ring of events to the manager and a ring of commands from it.
/// </summary>
internal sealed class Bridge : IDisposable
{
    private const uint Magic = 0x314D504D, Version = 2, Running = 4;
    private const int State = 16, ManagersPart = 460, Events = 528, EventSlots = 544, EventSlot = 512, EventCount = 512;
    private const int Commands = 262688, CommandSlots = 262704, CommandSlot = 256, CommandCount = 64;
    public const uint LineReceived = 1, RoomEntered = 2, ConnectionChanged = 3, Shutdown = 7, ManagerAction = 8;
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    private readonly string _path;
    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    /// <summary>The plugin's part of the state block as last published, after its sequence.</summary>
    private byte[] _published = [];
    private uint _seq;

    private Bridge(string path)
    {
        _path = path;
        _map = MemoryMappedFile.CreateFromFile(path, FileMode.Create, null, CommandSlots + CommandSlot * CommandCount);
        _view = _map.CreateViewAccessor();
        _view.Write(0, Magic);
        _view.Write(8, Version);
        _view.Write(Events + 8, (uint)EventCount);
        _view.Write(Commands + 8, (uint)CommandCount);
        _view.Write(12, Running);
    }

    /// <summary>The plugin's memory, or null when the plugin is not deployed beside the client.</summary>
    public static Bridge? Open(string exeDir) =>
        File.Exists(Path.Combine(exeDir, "Plugins", "mmcm_bridge", "mmcm_bridge.dll"))
            ? new Bridge(Path.Combine(Path.GetTempPath(), "MMP_Bridge_" + System.Diagnostics.Process.GetCurrentProcess().Id))
            : null;

    /// <summary>Fills the state block; its sequence moves on only when something in it changed.
    /// The heartbeat and dock state after the plugin's part are the manager's.</summary>
    public void Publish(string name, int level, int curHp, int maxHp, int curMana, int maxMana, ulong exp, long need, string room, int connected)
    {
        var block = new byte[ManagersPart - 4];
        Latin1.GetBytes(name.Length > 15 ? name.Substring(0, 15) : name).CopyTo(block, 0);
        foreach (var (offset, value) in new[] { (76, level), (148, curHp), (152, maxHp), (156, curMana), (160, maxMana), (260, connected) })
            BitConverter.GetBytes(value).CopyTo(block, offset - 4);
        BitConverter.GetBytes(exp).CopyTo(block, 176 - 4);
        BitConverter.GetBytes(need).CopyTo(block, 184 - 4);
        Latin1.GetBytes(room.Length > 55 ? room.Substring(0, 55) : room).CopyTo(block, 192 - 4);
        if (block.SequenceEqual(_published)) return;
        _published = block;
        _view.WriteArray(State + 4, block, 0, block.Length);
        _view.Write(State, ++_seq);
    }

    /// <summary>Puts an event in the ring for the manager; one that finds the ring full is lost
    /// and counted.</summary>
    public void Raise(uint type, byte[] payload)
    {
        var write = _view.ReadUInt32(Events);
        if ((write + 1) % EventCount == _view.ReadUInt32(Events + 4))
        {
            _view.Write(Events + 12, _view.ReadUInt32(Events + 12) + 1);
            return;
        }
        var slot = EventSlots + (int)write * EventSlot;
        var length = Math.Min(payload.Length, 499);
        _view.Write(slot, type);
        _view.Write(slot + 4, (uint)Environment.TickCount);
        _view.Write(slot + 8, (uint)length);
        _view.WriteArray(slot + 12, payload, 0, length);
        _view.Write(Events, (write + 1) % EventCount);
    }

    public void Raise(uint type, string text) => Raise(type, Latin1.GetBytes(text));

    /// <summary>The lines the manager has queued since the last look, as it wrote them (each
    /// ending in '\r').</summary>
    public List<byte[]> TakeCommands()
    {
        var lines = new List<byte[]>();
        var read = _view.ReadUInt32(Commands + 4);
        for (var write = _view.ReadUInt32(Commands); read != write; read = (read + 1) % CommandCount)
        {
            var slot = CommandSlots + (int)read * CommandSlot;
            var length = _view.ReadUInt32(slot + 8);
            if (_view.ReadUInt32(slot) != 1 || length is 0 or > CommandSlot - 12) continue;
            var line = new byte[length];
            _view.ReadArray(slot + 12, line, 0, line.Length);
            lines.Add(line);
        }
        _view.Write(Commands + 4, read);
        return lines;
    }

    /// <summary>The plugin stops with the client: it says so, clears its running flag and takes
    /// its file away.</summary>
    public void Dispose()
    {
        Raise(Shutdown, []);
        _view.Write(12, 0u);
        _view.Dispose();
        _map.Dispose();
        File.Delete(_path);
    }
}
