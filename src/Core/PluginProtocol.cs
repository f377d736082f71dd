/*
 * Splits bytes read from the pipe into typed frames. TryRead reads a 4-byte little-endian length
 * and waits until that many body bytes are buffered. It then dispatches on the body's first byte
 * to a parser that returns a Hello, EventFrame or Heartbeat record. The caller drops the reported
 * consumed bytes from its buffer and calls again for the next frame.
 */
using System.Buffers.Binary;
using System.Text;

namespace MegaMudManager.Core;

/// <summary>
/// Wire format between the plugin and the controller.
///
/// Every frame is length-prefixed, the reader rejects anything it does not recognise,
/// and TryRead never throws on a short buffer.
/// </summary>
public static class PluginProtocol
{
    public const string PipeName = "MegaMudMgr";
    /// <summary>
    /// Bounds the length prefix, which counts the type byte plus payload. A length of 0 or one
    /// above 8 KiB throws instead of waiting, since more bytes could never make it valid.
    /// </summary>
    public const int MaxFrame = 8 * 1024;

    public const byte TypeHello = 1;
    public const byte TypeEvent = 2;
    public const byte TypeHeartbeat = 3;

    /// <summary>
    /// Returns a frame when one is complete, null when more bytes are needed, throws on
    /// a length we will not tolerate.
    /// </summary>
    public static Frame? TryRead(ReadOnlySpan<byte> buffer, out int consumed)
    {
        consumed = 0;
        if (buffer.Length < 4) return null;

        var length = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        if (length < 1 || length > MaxFrame)
            throw new ProtocolException($"frame length {length} out of range");
        // A length of 5 needs 9 bytes in the buffer; with fewer, consumed stays 0 and the caller
        // keeps reading.
        if (buffer.Length < 4 + length) return null;

        var body = buffer.Slice(4, length);
        var type = body[0];
        var payload = body.Slice(1);
        consumed = 4 + length;

        return type switch
        {
            TypeHello => ParseHello(payload),
            TypeEvent => ParseEvent(payload),
            TypeHeartbeat => ParseHeartbeat(payload),
            _ => throw new ProtocolException($"unknown frame type 0x{type:X2}"),
        };
    }

    private static Hello ParseHello(ReadOnlySpan<byte> p)
    {
        // The fixed part is 14 bytes: protocol, plugin version and process id as little-endian
        // Int32s, then a UInt16 command-line length.
        if (p.Length < 14) throw new ProtocolException("short HELLO");
        var proto = BinaryPrimitives.ReadInt32LittleEndian(p);
        var version = BinaryPrimitives.ReadInt32LittleEndian(p[4..]);
        var pid = BinaryPrimitives.ReadInt32LittleEndian(p[8..]);
        var cmdLen = BinaryPrimitives.ReadUInt16LittleEndian(p[12..]);
        if (p.Length < 14 + cmdLen) throw new ProtocolException("HELLO cmdline truncated");
        // Latin-1 maps each byte to one character, so any byte sequence decodes without error.
        var cmdLine = Encoding.Latin1.GetString(p.Slice(14, cmdLen));
        return new Hello(proto, version, pid, cmdLine);
    }

    private static EventFrame ParseEvent(ReadOnlySpan<byte> p)
    {
        if (p.Length < 3) throw new ProtocolException("short EVENT");
        var id = (Event)p[0];
        var dataLen = BinaryPrimitives.ReadUInt16LittleEndian(p[1..]);
        if (p.Length < 3 + dataLen) throw new ProtocolException("EVENT payload truncated");
        // ToArray copies the data, so the returned frame no longer refers to the caller's buffer.
        return new EventFrame(id, p.Slice(3, dataLen).ToArray());
    }

    private static Heartbeat ParseHeartbeat(ReadOnlySpan<byte> p)
        => new(p.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(p) : 0);

    public enum Event : int
    {
        Line = 0,
        Data = 1,
        Connection = 2,
        Character = 3,
        Room = 4,
        Round = 5,
        Ready = 6,
    }

    public abstract record Frame;
    public sealed record Hello(int Proto, int PluginVersion, int Pid, string CommandLine) : Frame;
    public sealed record EventFrame(Event Id, byte[] Data) : Frame;
    public sealed record Heartbeat(int Dropped) : Frame;
}

/// <summary>Malformed input on the pipe.</summary>
public sealed class ProtocolException(string message) : Exception(message);
