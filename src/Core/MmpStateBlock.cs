/*
 * Decodes a fixed-layout character state record from a memory-mapped view into an immutable
 * snapshot, including up to six party member entries. Read takes each field at a fixed byte offset
 * from the given base. It casts unsigned 32-bit words to int, builds 64-bit values from low and
 * high halves, and turns fixed-width byte fields into trimmed strings through Text. Empty gives a
 * zeroed snapshot with fifteen stats and Need of -1.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace MegaMudManager.Core;

public sealed record MmpStateBlock(
    uint Seq, string CharName, string Surname, string Gang, uint Race, uint ClassId,
    int Level, int Lives, int Cps, IReadOnlyList<int> Stats,
    int CurHp, int MaxHp, int CurMana, int MaxMana,
    uint AutoFlags, int AcNum, int AcDen,
    ulong Exp, long Need, string RoomName, int Connected,
    bool RoundActive = false, int RoundTimerMs = 0,
    int PartyCount = 0, string PartyLeader = "",
    IReadOnlyList<MmpPartyMember>? PartyMembers = null)
{
    private const int MembersOffset = 292;
    /// <summary>
    /// Each member entry is 28 bytes: a 16-byte name, then three 4-byte words at +16, +20 and +24.
    /// </summary>
    private const int MemberStride = 28;

    /// <summary>
    /// A null argument becomes an empty array, so readers of this property never see null.
    /// </summary>
    public IReadOnlyList<MmpPartyMember> PartyMembers { get; init; } = PartyMembers ?? Array.Empty<MmpPartyMember>();

    public static readonly string[] StatNames =
        ["STR", "AGI", "INT", "WIS", "HEA", "CHR", "Perception", "Stealth", "Thievery", "Traps", "Picklocks", "Tracking", "Martial Arts", "Magic Resist", "Spellcasting"];

    public static readonly MmpStateBlock Empty = new(0, "", "", "", 0, 0, 0, 0, 0, new int[15], 0, 0, 0, 0, 0, 0, 0, 0, -1, "", 0);
    public static MmpStateBlock Read(MemoryMappedViewAccessor view, int stateOffset)
    {
        ArgumentNullException.ThrowIfNull(view);
        int[] stats = new int[StatNames.Length];
        for (int i = 0; i < stats.Length; i++) stats[i] = (int)view.ReadUInt32(stateOffset + 88 + i * 4);
        // The count is clamped to 0..6 so a bad value cannot drive reads past six entries; for
        // example 9 yields 6, and a word above int.MaxValue casts to a negative number and yields
        // 0.
        int memberCount = Math.Clamp((int)view.ReadUInt32(stateOffset + 272), 0, 6);
        var members = new MmpPartyMember[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            int entry = stateOffset + MembersOffset + i * MemberStride;
            members[i] = new MmpPartyMember(Text(view, entry, 16), (int)view.ReadUInt32(entry + 16),
                (int)view.ReadUInt32(entry + 20), (int)view.ReadUInt32(entry + 24));
        }

        // Exp joins the high word at +180 and the low word at +176; for example high 1 and low 5
        // give 4294967301. RoundActive is true only when its word is exactly 1.
        return new MmpStateBlock(view.ReadUInt32(stateOffset), Text(view, stateOffset + 4, 16),
            Text(view, stateOffset + 20, 24), Text(view, stateOffset + 44, 24),
            view.ReadUInt32(stateOffset + 68), view.ReadUInt32(stateOffset + 72),
            (int)view.ReadUInt32(stateOffset + 76), (int)view.ReadUInt32(stateOffset + 80), (int)view.ReadUInt32(stateOffset + 84),
            stats, (int)view.ReadUInt32(stateOffset + 148), (int)view.ReadUInt32(stateOffset + 152),
            (int)view.ReadUInt32(stateOffset + 156), (int)view.ReadUInt32(stateOffset + 160),
            view.ReadUInt32(stateOffset + 164), (int)view.ReadUInt32(stateOffset + 168), (int)view.ReadUInt32(stateOffset + 172),
            ((ulong)view.ReadUInt32(stateOffset + 180) << 32) | view.ReadUInt32(stateOffset + 176),
            ((long)view.ReadUInt32(stateOffset + 188) << 32) | view.ReadUInt32(stateOffset + 184),
            Text(view, stateOffset + 192, 56), (int)view.ReadUInt32(stateOffset + 260),
            view.ReadUInt32(stateOffset + 264) == 1, (int)view.ReadUInt32(stateOffset + 268),
            memberCount, Text(view, stateOffset + 276, 16), members);
    }

    private static string Text(MemoryMappedViewAccessor view, int offset, int length)
    {
        var bytes = new byte[length];
        view.ReadArray(offset, bytes, 0, length);
        // The string ends at the first zero byte, or uses the full width if none is found. Latin1
        // maps each byte to one character before surrounding whitespace is trimmed.
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.Latin1.GetString(bytes, 0, end < 0 ? length : end).Trim();
    }
}

public sealed record MmpPartyMember(string Name, int HpPct, int MaxHp, int CurHp);
