using System.Buffers;

namespace FileSyncClient.Services;

/// <summary>
/// The overwrite pattern for the MP4 boxes that carry location: ©xyz and loci. A video's
/// location is the most sensitive thing in the file, so those boxes are renamed to free
/// before the file leaves the machine, while every offset in it stays the same.
/// </summary>
public static class Mp4Privacy
{
    /// <summary>
    /// Past 64 MiB a moov or udta box is not read at all: buffering a header that large
    /// would cost too much.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024 * 1024;
    private static readonly byte[] Free = "free"u8.ToArray();

    /// <summary>
    /// Renames a location box to a free box of the same size: every offset in the file stays
    /// valid, which a live upload needs.
    /// </summary>
    public readonly record struct Patch(long Offset, byte[] Bytes);

    /// <summary>
    /// Where these MP4s keep their location: ©xyz and 'loci', inside udta at the top level, in
    /// moov, or inside a track. Walks only the tree of boxes, never the payload, so it costs a
    /// few header reads on a file of any size.
    /// </summary>
    public static List<Patch> LocationPatches(Stream file)
    {
        var result = new List<Patch>();
        if (!file.CanSeek) return result;
        try
        {
            var startPos = file.Position;
            long fileLen = file.Length;
            long off = 0;
            var head = new byte[16];
            while (off + 8 <= fileLen)
            {
                file.Position = off;
                if (file.Read(head, 0, 8) < 8) break;
                // Big-endian 32-bit size. The uint cast keeps sizes of 2^31 and up positive. For
                // example, 00 00 00 20 "moov" is a 32-byte box with 24 bytes of payload.
                long size = (uint)((head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3]);
                int header = 8;
                if (size == 1) // 64-bit size follows the type
                {
                    if (file.Read(head, 8, 8) < 8) break;
                    size = 0;
                    // A top bit set here makes size negative, which the check below rejects.
                    for (int i = 8; i < 16; i++) size = (size << 8) | head[i];
                    header = 16;
                }
                else if (size == 0) size = fileLen - off; // to the end of the file
                // A box that is too small or runs past the end stops the walk. Patches found so
                // far are kept.
                if (size < header || off + size > fileLen) break;
                bool meta = head[4] == (byte)'m' && head[5] == (byte)'o' && head[6] == (byte)'o' && head[7] == (byte)'v';
                bool container = head[4] == (byte)'u' && head[5] == (byte)'d' && head[6] == (byte)'t' && head[7] == (byte)'a';
                bool atUdta = head[4] == (byte)'f' && head[5] == (byte)'r' && head[6] == (byte)'e' && head[7] == (byte)'e'
                           || head[4] == (byte)'s' && head[5] == (byte)'k' && head[6] == (byte)'i' && head[7] == (byte)'p';
                if (meta || container || atUdta)
                {
                    long innerLen = size - header;
                    // free and skip payloads are read only up to 1 MiB. They and udta are scanned
                    // at depth 1, moov at depth 0.
                    if (innerLen > 0 && innerLen <= (atUdta ? 1024L * 1024 : MaxHeaderBytes))
                    {
                        var inner = new byte[innerLen];
                        file.Position = off + header;
                        file.ReadExactly(inner);
                        // With moov children at depth 0, moov/trak/udta/©xyz is reached at depth
                        // 2.
                        Scan(inner, 0, inner.Length, off + header, meta ? 0 : 1, result);
                    }
                }
                off += size;
            }
            // Puts the stream back where the caller had it.
            file.Position = startPos;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or ObjectDisposedException)
        {
            result.Clear(); // a header that couldn't be walked: no patches at all
        }
        return result;
    }

    private static void Scan(byte[] data, int from, int to, long baseOffset, int depth, List<Patch> patches)
    {
        int o = from;
        while (o + 8 <= to)
        {
            long size = ((long)data[o] << 24) | ((long)data[o + 1] << 16) | ((long)data[o + 2] << 8) | data[o + 3];
            // Only 32-bit sizes are read here. A size of 0, 1 or anything under 8 ends this level.
            if (size < 8 || o + size > to) return;
            var type = data.AsSpan(o + 4, 4);
            if (type.SequenceEqual(new byte[] { 0xA9, (byte)'x', (byte)'y', (byte)'z' }) || type.SequenceEqual("loci"u8))
            {
                // baseOffset is the file offset of data[0], and +4 points at the type. Only those
                // 4 bytes change, so the box size stays.
                patches.Add(new Patch(baseOffset + o + 4, Free));
            }
            else if (depth < 3 && (type.SequenceEqual("udta"u8) || type.SequenceEqual("trak"u8)))
            {
                Scan(data, o + 8, o + (int)size, baseOffset, depth + 1, patches);
            }
            // This fits in an int because size was checked against to - o.
            o += (int)size;
        }
    }

    /// <summary>
    /// Copies any bit of a patch's bytes that falls inside the buffer just read from the file.
    /// Only the patched bytes are touched.
    /// </summary>
    public static void Apply(List<Patch> patches, long filePosition, byte[] buffer, int count)
    {
        foreach (var p in patches)
        {
            // Example: a patch at 100 and a 4-byte read from 98 writes "f","r" into buffer[2..3].
            // The read from 102 then gets "e","e".
            long from = Math.Max(p.Offset, filePosition);
            long to = Math.Min(p.Offset + p.Bytes.Length, filePosition + count);
            // With no overlap, from >= to and nothing is written.
            for (long i = from; i < to; i++) buffer[i - filePosition] = p.Bytes[i - p.Offset];
        }
    }
}
