/*
 * Checks how PluginProtocol.TryRead turns bytes into frames. Each frame starts with a four-byte
 * length that counts the type byte plus the payload, then the type byte, then the payload. The
 * tests use the same loop as the bridge: read one frame, then drop the bytes it used. They also
 * check that a partial frame returns null with nothing consumed, and that a malformed frame throws
 * ProtocolException.
 */
using System.Text;
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>Frames off the plugin pipe, drained as the plugin bridge drains its carry buffer.</summary>
public class PluginProtocolTests
{
    [Fact]
    public void StreamYieldsWholeFramesAndKeepsAPartialOne()
    {
        var latin1 = Encoding.GetEncoding("iso-8859-1");
        // The é keeps the command line outside ASCII, so the expected Hello shows whether it was
        // decoded as Latin-1.
        var command = "\"C:\\Jeux\\MegaMUD\\megamud.exe\" Chars\\Frodo.ini é";
        var carry = new List<byte>();
        carry.AddRange(Frame(PluginProtocol.TypeHello, [.. Int(2), .. Int(7), .. Int(1234), .. UShort(latin1.GetByteCount(command)), .. latin1.GetBytes(command)]));
        carry.AddRange(Frame(PluginProtocol.TypeEvent, [(byte)PluginProtocol.Event.Line, .. UShort(5), .. Encoding.ASCII.GetBytes("hello")]));
        // Take(6) keeps the four length bytes, the type byte and one of the four payload bytes,
        // which leaves a frame that is cut short.
        carry.AddRange(Frame(PluginProtocol.TypeHeartbeat, Int(4)).Take(6));

        var frames = new List<PluginProtocol.Frame>();
        // The loop copies the remaining bytes on each pass and stops at the first null, which here
        // is the partial heartbeat.
        while (PluginProtocol.TryRead(carry.ToArray(), out var used) is { } frame)
        {
            frames.Add(frame);
            carry.RemoveRange(0, used);
        }

        Assert.Equal(2, frames.Count);
        Assert.Equal(new PluginProtocol.Hello(2, 7, 1234, command), frames[0]);
        var line = Assert.IsType<PluginProtocol.EventFrame>(frames[1]);
        Assert.Equal((PluginProtocol.Event.Line, "hello"), (line.Id, Encoding.ASCII.GetString(line.Data)));
        // The six bytes that remain are exactly the partial heartbeat, kept for the next read.
        Assert.Equal(6, carry.Count);
    }

    [Theory]
    [InlineData("050000")]                  // not even a length yet
    [InlineData("05000000 03 0100")]        // the body is still arriving
    public void IncompleteFrameWaitsForMoreBytes(string hex)
    {
        Assert.Null(PluginProtocol.TryRead(Bytes(hex), out var consumed));
        Assert.Equal(0, consumed);
    }

    [Theory]
    [InlineData("00000000 01")]                                    // length 0
    [InlineData("01200000")]                                       // length past MaxFrame
    [InlineData("01000000 09")]                                    // unknown type
    [InlineData("05000000 01 02000000")]                           // HELLO shorter than its fixed part
    [InlineData("10000000 01 02000000 07000000 01000000 0A00 61")] // HELLO command line cut short
    [InlineData("06000000 02 00 0900 0102")]                       // EVENT data cut short
    public void MalformedFrameIsRefused(string hex) =>
        Assert.Throws<ProtocolException>(() => PluginProtocol.TryRead(Bytes(hex), out _));

    /// <summary>
    /// The length is the payload size plus one for the type byte. For example, the four-byte
    /// heartbeat payload gets a length of 5, nine bytes in all.
    /// </summary>
    private static byte[] Frame(byte type, byte[] payload) => [.. Int(payload.Length + 1), type, .. payload];

    private static byte[] Int(int value) => BitConverter.GetBytes(value);

    private static byte[] UShort(int value) => BitConverter.GetBytes((ushort)value);

    private static byte[] Bytes(string hex)
    {
        var digits = hex.Replace(" ", "");
        return Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(i * 2, 2), 16)).ToArray();
    }
}
