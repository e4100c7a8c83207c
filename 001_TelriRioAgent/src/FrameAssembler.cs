using System.Buffers.Binary;

namespace TelriRio.Agent;

// Puts chunks back together and works out which pictures to draw.
//
// If any chunk of a delta is lost its base is gone too, so every picture that follows
// is undecodable until the next key picture. Those are dropped here, and the agent is
// asked for one.
public sealed class FrameAssembler
{
    public sealed record Picture(uint Number, bool Key, uint TimeMs, byte[] Data);

    public long Delivered { get; private set; }
    public long Skipped { get; private set; }
    // The most recent picture to be reassembled, whether or not it could be shown.
    // A caller asking "has this gone through already" needs that, and "skipped" and
    // "superseded" should not have to share a number.
    public uint? LastCompleted { get; private set; }
    public event Action? NeedKey;

    // A picture can be thousands of chunks long, so pieces are kept as they arrive and
    // joined once.

    private uint _expected;
    private bool _haveBase;
    private List<byte[]>? _parts;
    private uint _partNumber;
    private int _partCount;
    private bool _partKey;
    private uint _partTime;

    public Picture? Add(byte[] message)
    {
        // Short messages and anything that is not a picture are ignored.
        if (message.Length < FrameProtocol.HeaderSize || message[0] != FrameProtocol.TypePicture) return null;

        bool key = (message[1] & FrameProtocol.FlagKey) != 0;
        uint number = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(2));
        ushort index = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(6));
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(8));
        uint timeMs = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(10));

        // A count of zero could never complete, so the message is ignored.
        if (count == 0) return null;

        // Chunks must arrive in order, one picture at a time. A first chunk starts a picture, and
        // every later one must be the next index of that same picture.
        if (index == 0)
        {
            // A new first chunk while one is pending means the rest of the pending picture never
            // came.
            if (_parts != null) { Skipped++; _haveBase = false; }
            _parts = new List<byte[]>(count);
            _partNumber = number; _partCount = count; _partKey = key; _partTime = timeMs;
        }
        else if (_parts == null || number != _partNumber || index != _parts.Count || count != _partCount)
        {
            // A chunk is missing, or arrived interleaved where it should not.
            // Drop it rather than put together something wrong.
            _parts = null; _haveBase = false;
            NeedKey?.Invoke();
            return null;
        }

        // The payload is copied, so the caller may reuse its message buffer.
        _parts.Add(message.AsMemory(FrameProtocol.HeaderSize).ToArray());
        if (_parts.Count < _partCount) return null;

        var data = new byte[_parts.Sum(p => p.Length)];
        int at = 0;
        foreach (var p in _parts) { Buffer.BlockCopy(p, 0, data, at, p.Length); at += p.Length; }
        _parts = null;

        LastCompleted = number;

        // A whole picture got through but the one before it did not. A delta depends on
        // the one it missed, so nothing is shown until the next key picture.
        bool gap = _haveBase && number != _expected;
        // The gap check only applies once a base exists, so the first picture after start or after
        // a loss never counts as a gap.
        _expected = number + 1;
        if (gap) { _haveBase = false; Skipped++; }

        // A key picture restores the base even right after a gap.
        if (_partKey) _haveBase = true;
        // Every delta arriving without a base raises NeedKey again.
        if (!_haveBase) { NeedKey?.Invoke(); return null; }

        Delivered++;
        return new Picture(number, _partKey, _partTime, data);
    }
}
