using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace FileSyncClient.Services;

/// <summary>
/// Removes location and camera/device metadata from a JPEG while keeping the
/// orientation tag that makes the photo open the right way up.
///
/// The image data itself is never decoded or recompressed, so there is no
/// generational quality loss: the scan data is copied byte for byte.
/// </summary>
public static class JpegPrivacy
{
    /// <summary>
    /// Returns false without writing anything, since output is written only after the source has
    /// been read through to the start of scan.
    /// </summary>
    public static bool TryWriteClean(Stream source, Stream output)
    {
        var soi = new byte[2];
        if (source.ReadAtLeast(soi, 2, throwOnEndOfStream: false) != 2 || soi[0] != 0xFF || soi[1] != 0xD8) return false;

        var keep = new List<byte[]>();   // marker segments worth keeping, with their lengths
        int orientation = 1;
        var scan = new MemoryStream();

        var lenBuf = new byte[4];

        while (true)
        {
            int b = source.ReadByte();
            if (b < 0) return false;

            if (b != 0xFF) return false;            // stream out of sync; do not guess
            int marker;
            // Any run of 0xFF bytes before a marker code is fill and is skipped.
            do { marker = source.ReadByte(); }
            while (marker == 0xFF);
            if (marker < 0) return false;

            if (marker == 0xDA)                     // start of scan: copy the rest as it is
            {
                scan.WriteByte(0xFF);
                scan.WriteByte(0xDA);
                // Nothing after the start of scan is inspected: entropy-coded data, restart
                // markers and the end-of-image marker are all copied as they are.
                source.CopyTo(scan);
                break;
            }

            // Restart markers 0xD0–0xD7 and 0x01 carry no length field, so reading one here would
            // swallow image bytes.
            if (marker is >= 0xD0 and <= 0xD7 || marker is 0x01)
                continue;                           // markers without a length field

            if (source.ReadAtLeast(lenBuf.AsSpan(0, 2), 2, throwOnEndOfStream: false) != 2) return false;
            var segLen = BinaryPrimitives.ReadUInt16BigEndian(lenBuf);
            // The length counts its own two bytes, so 16 means a 14-byte body and anything below 2
            // cannot be a segment.
            if (segLen < 2) return false;

            var body = new byte[segLen - 2];
            if (source.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) != body.Length) return false;

            if (marker == 0xE1 && body.Length >= 6 &&
                body.AsSpan(0, 6).SequenceEqual(Encoding.ASCII.GetBytes("Exif\0\0")))
            {
                // The TIFF data starts after the 6-byte "Exif\0\0" header; a missing or invalid
                // tag falls back to 1.
                orientation = ReadOrientation(body.AsSpan(6).ToArray()) ?? 1;
                continue;                           // this block is the location and device data
            }

            // Any APP1 that is not EXIF is dropped as well, along with APP13 and comments.
            if (marker == 0xE1 || marker == 0xED || marker == 0xFE)
                continue;                           // XMP, Photoshop (IPTC) and camera comments

            var segment = new byte[4 + body.Length];
            segment[0] = 0xFF;
            segment[1] = (byte)marker;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), segLen);
            body.CopyTo(segment, 4);
            keep.Add(segment);
        }

        output.Write(soi);

        bool orientationWritten = false;
        foreach (var seg in keep)
        {
            output.Write(seg);
            // The orientation-only EXIF block goes right after the JFIF segment,
            // or after the last kept segment when there is none.
            if (!orientationWritten && seg[1] == 0xE0) // JFIF first, then orientation EXIF
            {
                WriteOrientation(output, orientation);
                orientationWritten = true;
            }
        }
        if (!orientationWritten) WriteOrientation(output, orientation);

        scan.Position = 0;
        scan.CopyTo(output);
        return true;
    }

    /// <summary>Reads the orientation tag from a TIFF header, or null if absent.</summary>
    private static int? ReadOrientation(byte[] tiff)
    {
        if (tiff.Length < 8) return null;

        // "MM" marks big-endian TIFF data and "II" little-endian; anything else is not TIFF.
        bool big = tiff[0] == 0x4D && tiff[1] == 0x4D;
        if (!big && !(tiff[0] == 0x49 && tiff[1] == 0x49)) return null;

        ushort U16(int at) => big
            ? BinaryPrimitives.ReadUInt16BigEndian(tiff.AsSpan(at, 2))
            : BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(at, 2));
        uint U32(int at) => big
            ? BinaryPrimitives.ReadUInt32BigEndian(tiff.AsSpan(at, 4))
            : BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(at, 4));

        // 42 is the fixed TIFF identifier.
        if (U16(2) != 42) return null;
        long ifd = U32(4);
        // The IFD offset counts from the TIFF header and must leave room for the 2-byte entry
        // count.
        if (ifd < 8 || ifd + 2 > tiff.Length) return null;

        ushort entries = U16((int)ifd);
        // Only the first IFD is searched.
        for (int i = 0; i < entries; i++)
        {
            // IFD entries are 12 bytes each (tag, type, count, value), so entry 2 starts at ifd +
            // 26.
            long at = ifd + 2 + i * 12;
            if (at + 12 > tiff.Length) return null;
            // Type 3 is SHORT, whose value sits in the first two bytes of the 4-byte value field
            // at offset 8.
            if (U16((int)at) == 0x0112 && U16((int)at + 2) == 3) // Orientation, SHORT
            {
                ushort value = U16((int)at + 8);
                // Only 1–8 are orientations; any other value is treated as if the tag were absent.
                return value is >= 1 and <= 8 ? value : null;
            }
        }
        return null;
    }

    /// <summary>
    /// A minimal EXIF segment holding only the orientation tag. A missing tag
    /// means "normal" and is the default, so orientation 1 writes nothing.
    /// </summary>
    private static void WriteOrientation(Stream output, int orientation)
    {
        if (orientation == 1) return;

        // Big-endian TIFF: header, one IFD entry, no next-IFD pointer.
        var exif = new byte[]
        {
            0xFF, 0xE1, 0x00, 0x22,                               // APP1, length 34
            0x45, 0x78, 0x69, 0x66, 0x00, 0x00,                   // "Exif\0\0"
            0x4D, 0x4D, 0x00, 0x2A, 0x00, 0x00, 0x00, 0x08,       // big-endian TIFF header, IFD at 8
            0x00, 0x01,                                           // one entry
            0x01, 0x12, 0x00, 0x03, 0x00, 0x00, 0x00, 0x01,       // Orientation, SHORT, count 1
            0x00, (byte)orientation, 0x00, 0x00,                  // value, padded to 4 bytes
            0x00, 0x00, 0x00, 0x00,                               // no next IFD
        };
        output.Write(exif);
    }
}
