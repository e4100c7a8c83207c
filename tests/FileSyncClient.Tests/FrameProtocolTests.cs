/*
 * Checks FrameProtocol's datagram format. Split cuts one encoded picture into parts that each
 * start with a HeaderSize-byte header followed by a slice of the data. The header holds the type,
 * the key flag, the frame number, the part index, the part count and a trailing 32-bit value, all
 * little-endian. ReadControl parses the short control messages that KeyPlease and Ack build.
 */
using System.Buffers.Binary;
using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

public class FrameProtocolTests
{
    [Fact]
    public void SplitCutsAPictureIntoChunksWithHeaders()
    {
        var data = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 40_000);
        var frame = new EncodedFrame(data, true, 0, 0);
        var parts = FrameProtocol.Split(frame, 7, 1234);
        // The last header field ends at byte 14, so 40 042 bytes in all less 40 000 of data is
        // three 14-byte headers. Full parts carry 15 360 data bytes each, and the last carries 40
        // 000 − 2 × 15 360 = 9 280.
        Assert.Equal(new[] { 15_374, 15_374, 9_294 }, parts.Select(p => p.Length));
        Assert.All(parts, p => Assert.Equal(FrameProtocol.TypePicture, p[0]));
        Assert.All(parts, p => Assert.Equal(FrameProtocol.FlagKey, p[1]));
        for (int i = 0; i < parts.Count; i++)
        {
            var h = parts[i].AsSpan();
            Assert.Equal(7u, BinaryPrimitives.ReadUInt32LittleEndian(h[2..]));
            Assert.Equal(i, BinaryPrimitives.ReadUInt16LittleEndian(h[6..]));
            Assert.Equal(3, BinaryPrimitives.ReadUInt16LittleEndian(h[8..]));
            Assert.Equal(1234u, BinaryPrimitives.ReadUInt32LittleEndian(h[10..]));
        }
        Assert.Equal(data, parts.SelectMany(p => p.Skip(FrameProtocol.HeaderSize)).ToArray());

        // An empty delta is still one header-only chunk, without the key flag.
        var empty = Assert.Single(FrameProtocol.Split(new EncodedFrame([], false, 0, 0), 8, 0));
        Assert.Equal(FrameProtocol.HeaderSize, empty.Length);
        Assert.Equal(0, empty[1]);
    }

    [Fact]
    public void ControlMessagesRoundTripThroughReadControl()
    {
        Assert.Equal((FrameProtocol.TypeKeyPlease, 0u), FrameProtocol.ReadControl(FrameProtocol.KeyPlease()));
        Assert.Equal((FrameProtocol.TypeAck, 0xDEADBEEFu), FrameProtocol.ReadControl(FrameProtocol.Ack(0xDEADBEEF)));
        // Input too short to hold a type reads as type 0 with no number.
        Assert.Equal(((byte)0, 0u), FrameProtocol.ReadControl([]));
        // A truncated ack carries no number.
        Assert.Equal((FrameProtocol.TypeAck, 0u), FrameProtocol.ReadControl([FrameProtocol.TypeAck, 1, 2]));
    }
}
