/*
 * Checks that location data is removed from videos and photos on their way out. For MP4, Box
 * builds nested boxes by hand; Mp4Privacy.LocationPatches finds the location boxes, and
 * Mp4Privacy.Apply patches each chunk at its absolute file offset, so a box split across chunk
 * borders is still hidden. For JPEG, a hand-built EXIF block with a GPS pointer goes through
 * JpegPrivacy.TryWriteClean, once from a plain stream and once through Trickle.
 */
using System.Buffers.Binary;
using System.Text;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

public class PrivacyTests
{
    /// <summary>
    /// An MP4 box is a 4-byte big-endian size that counts its own 8-byte header, then a 4-character
    /// type, then the children back to back; Box("ftyp", "isom") is 12 bytes with size 12.
    /// </summary>
    static byte[] Box(string type, params byte[][] children)
    {
        var body = children.SelectMany(c => c).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.Latin1.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    [Fact]
    public void Mp4LocationBoxesBecomeFreeWhileReadInChunks()
    {
        var where = Encoding.ASCII.GetBytes("+48.8577+002.2950/");
        // 300 patterned bytes, compared at the end to show the media data is left untouched.
        var mdat = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var file = Box("ftyp", "isom"u8.ToArray())
            .Concat(Box("moov", Box("mvhd", new byte[20]), Box("udta", Box("\u00a9xyz", where)),
                Box("trak", Box("udta", Box("loci", where)))))
            .Concat(Box("mdat", mdat)).ToArray();

        using var source = new MemoryStream(file);
        var hide = Mp4Privacy.LocationPatches(source);
        // Two patches: ©xyz under moov/udta and loci under trak/udta.
        Assert.Equal(2, hide.Count);
        // Read the way ShareSession sends a file: in chunks, each patched as it goes.
        var sent = new MemoryStream();
        // A 7-byte buffer makes box headers and location bytes straddle reads.
        var buffer = new byte[7];
        long position = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The position passed is the absolute file offset of the buffer's first byte.
            Mp4Privacy.Apply(hide, position, buffer, read);
            sent.Write(buffer, 0, read);
            position += read;
        }
        var output = sent.ToArray();
        // The lengths are equal, so the boxes are overwritten in place rather than cut, and every
        // later offset still holds.
        Assert.Equal(file.Length, output.Length);
        var text = Encoding.Latin1.GetString(output);
        Assert.DoesNotContain("\u00a9xyz", text);
        Assert.DoesNotContain("loci", text);
        Assert.Equal(mdat, output[^300..]);
    }

    [Fact]
    public void JpegLosesExifGpsAndKeepsOrientationAndScan()
    {
        // Big-endian TIFF: IFD0 holds Orientation 6 and a GPS IFD pointer; the GPS IFD holds a latitude ref.
        var tiff = new byte[]
        {
            0x4D, 0x4D, 0x00, 0x2A, 0, 0, 0, 8,
            0, 2,
            0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0,
            0x88, 0x25, 0, 4, 0, 0, 0, 1, 0, 0, 0, 38,
            0, 0, 0, 0,
            0, 1,
            0x00, 0x01, 0, 2, 0, 0, 0, 2, (byte)'N', 0, 0, 0,
            0, 0, 0, 0,
        };
        // A JPEG segment is FF, the marker, then a big-endian length that counts itself but not
        // the marker; Segment(0xFE, "Shot at home") has length 14 and is 16 bytes long.
        byte[] Segment(byte marker, byte[] body)
        {
            var s = new byte[4 + body.Length];
            s[0] = 0xFF; s[1] = marker;
            BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(2), (ushort)(body.Length + 2));
            body.CopyTo(s, 4);
            return s;
        }
        // The scan starts at SOS, holds a stuffed FF 00, and ends at EOI; it must come out byte
        // for byte.
        var scan = new byte[] { 0xFF, 0xDA, 0, 2, 0x12, 0x34, 0xFF, 0x00, 0x56, 0xFF, 0xD9 };
        var jpeg = new byte[] { 0xFF, 0xD8 }
            .Concat(Segment(0xE0, "JFIF\0\u0001\u0001\0\0\u0001\0\u0001\0\0"u8.ToArray()))
            .Concat(Segment(0xE1, "Exif\0\0"u8.ToArray().Concat(tiff).ToArray()))
            .Concat(Segment(0xFE, "Shot at home"u8.ToArray()))
            .Concat(Segment(0xDB, new byte[65]))
            .Concat(scan).ToArray();

        var output = new MemoryStream();
        Assert.True(JpegPrivacy.TryWriteClean(new MemoryStream(jpeg), output));
        var clean = output.ToArray();
        // The GPS IFD pointer tag 0x8825 is gone from the output.
        Assert.Equal(-1, clean.AsSpan().IndexOf(new byte[] { 0x88, 0x25 }));
        // The comment segment is dropped too.
        Assert.DoesNotContain("Shot at home", Encoding.Latin1.GetString(clean));
        // Orientation survives in a fresh EXIF block right after JFIF; the scan is untouched.
        Assert.True(clean.AsSpan().IndexOf(new byte[] { 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6 }) > 0);
        Assert.Equal(scan, clean[^scan.Length..]);
        // The output still opens with SOI and then the APP0 segment.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, clean[..4]);
        // A source that hands out a few bytes at a time, as a decrypting stream may, is cleaned alike.
        var trickled = new MemoryStream();
        Assert.True(JpegPrivacy.TryWriteClean(new Trickle(jpeg), trickled));
        Assert.Equal(clean, trickled.ToArray());

        // Input that is not a JPEG gives false.
        Assert.False(JpegPrivacy.TryWriteClean(new MemoryStream("not a jpeg"u8.ToArray()), new MemoryStream()));
    }

    /// <summary>
    /// Caps each read at 5 bytes. Both Read overloads are overridden so that whichever one the
    /// cleaner calls is capped.
    /// </summary>
    sealed class Trickle(byte[] data) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 5));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 5)]);
    }
}
