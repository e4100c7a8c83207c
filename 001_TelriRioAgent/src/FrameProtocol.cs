using System.Buffers.Binary;

namespace TelriRio.Agent;

// One picture travels as many small messages.
//
// A picture can be far larger than a data channel takes in one message, so it is cut
// into chunks of at most ChunkSize, each with its own header. Key pictures are split too.
public static class FrameProtocol
{
    // Messages over 16 KiB are not safe on every WebRTC stack; 15 KiB sits inside that.
    public const int HeaderSize = 14;
    /// <summary>
    /// The header is type 1, flags 1, number 4, index 2, count 2 and time 4 bytes. A full chunk is
    /// 15,360 + 14 = 15,374 bytes.
    /// </summary>
    public const int ChunkSize = 15 * 1024;

    public const byte TypePicture = 1;
    public const byte TypeKeyPlease = 2;
    public const byte TypeAck = 3;
    public const byte FlagKey = 1;

    public static byte[] KeyPlease() => new[] { TypeKeyPlease };
    public static byte[] Ack(uint number)
    {
        var m = new byte[5];
        m[0] = TypeAck;
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(1), number);
        return m;
    }

    // What a message from the viewer is, however many bytes it is.
    //
    // KeyPlease is one byte. An Ack is five, and carries the number of the picture it
    // acknowledges.
    public static (byte Type, uint Number) ReadControl(byte[] m)
    {
        // An empty message comes back as type 0, which matches no known type.
        if (m.Length == 0) return (0, 0);
        if (m[0] == TypeAck && m.Length >= 5)
            return (TypeAck, BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(1)));
        return (m[0], 0);
    }

    public static List<byte[]> Split(EncodedFrame frame, uint number, uint timeMs)
    {
        // This is ceiling division. 40,000 bytes gives 3 chunks of 15,360, 15,360 and 9,280 bytes.
        // Empty data still yields one header-only chunk.
        int count = Math.Max(1, (frame.Data.Length + ChunkSize - 1) / ChunkSize);
        // Index and count are 16-bit on the wire, which caps a picture at 65,535 chunks.
        if (count > ushort.MaxValue) throw new ArgumentException("Picture too big.");
        var parts = new List<byte[]>(count);
        for (int i = 0; i < count; i++)
        {
            int off = i * ChunkSize;
            int len = Math.Min(ChunkSize, frame.Data.Length - off);
            var m = new byte[HeaderSize + len];
            m[0] = TypePicture;
            m[1] = frame.Key ? FlagKey : (byte)0;
            BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(2), number);
            BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(6), (ushort)i);
            BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(8), (ushort)count);
            BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(10), timeMs);
            Buffer.BlockCopy(frame.Data, off, m, HeaderSize, len);
            parts.Add(m);
        }
        return parts;
    }
}
