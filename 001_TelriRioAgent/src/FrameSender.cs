namespace TelriRio.Agent;

// Sends what the encoder produced and gives up rather than queueing frames that are
// already old when they go out.
//
// Once the channel is backed up, anything new is added to the end of that queue, so
// what arrives is late. Past the high bar nothing more is sent until a key picture can
// go out with the backlog under the low bar; that picture stands alone, so the viewer
// picks up from there.
public sealed class FrameSender(Func<byte[], bool> send, Func<long> buffered, Action requestKey)
{
    private readonly object _lock = new();
    private readonly DateTime _start = DateTime.UtcNow;
    public long HighWater { get; set; } = 1 << 20;   // stop sending until it falls back to LowWater
    public long LowWater { get; set; } = 256 << 10;  // a key picture may go out again below this
    private uint _number;
    private bool _waitingForKey;
    // Two ways to know how much is still to go out.
    //
    // The channel reports how much it has buffered. What has been sent and not yet
    // acknowledged counts what the viewer has not yet received. Until the first ack,
    // and if none ever come, only what the channel reports is used.
    public long InFlight { get { lock (_lock) return _inflightBytes; } }
    private long _inflightBytes;
    private bool _useAcks;
    private readonly Queue<(uint Number, int Bytes)> _inflight = new();
    private long _lastKeyBytes;
    /// <summary>
    /// The bars scale with the last key picture, so one large key cannot trip the high bar on its
    /// own. For example, a 1.5 MiB key lifts High to 3 MiB and Low to 768 KiB.
    /// </summary>
    private long High => Math.Max(HighWater, _lastKeyBytes * 2);
    private long Low => Math.Max(LowWater, _lastKeyBytes / 2);

    /// <summary>
    /// Whichever measure shows more backlog is used.
    /// </summary>
    private long Queued() => Math.Max(buffered(), _useAcks ? _inflightBytes : 0);

    public void OnAck(uint number)
    {
        lock (_lock)
        {
            _useAcks = true;
            // Acks are cumulative. The signed difference keeps wraparound working: with 0xFFFFFFFF
            // at the head and an ack of 1, the difference is -2 and the entry is removed.
            while (_inflight.Count > 0 && (int)(_inflight.Peek().Number - number) <= 0)
                _inflightBytes -= _inflight.Dequeue().Bytes;
        }
    }

    public long Sent { get; private set; }
    public long Dropped { get; private set; }
    public long BytesSent { get; private set; }

    // False when the picture was dropped or could not be sent.
    public bool Offer(EncodedFrame frame)
    {
        lock (_lock)
        {
            // Dropped pictures still take a number, so the viewer sees a gap.
            var number = _number++;

            var queued = Queued();

            if (_waitingForKey)
            {
                // While waiting, only a key picture under the low bar gets through. A key dropped
                // for backlog does not request another.
                if (!frame.Key || queued > Low)
                {
                    Dropped++;
                    if (!frame.Key) requestKey();
                    return false;
                }
                _waitingForKey = false;
            }
            else if (queued > High)
            {
                // The channel has gone this far behind. Anything sent now is added after
                // what is already there, so it would not be seen until that has cleared
                // and would already be old. Start over with a picture that stands alone.
                _waitingForKey = true;
                Dropped++;
                requestKey();
                return false;
            }

            int sent = 0;
            // The time is milliseconds since this sender was created.
            foreach (var part in FrameProtocol.Split(frame, number, (uint)(DateTime.UtcNow - _start).TotalMilliseconds))
            {
                // Chunks sent before a failure are neither counted in flight nor in Sent.
                if (!send(part))
                {
                    _waitingForKey = true;
                    requestKey();
                    return false;
                }
                BytesSent += part.Length;
                sent += part.Length;
            }
            if (_useAcks)
            {
                _inflight.Enqueue((number, sent));
                _inflightBytes += sent;
            }
            // This size scales High and Low for later pictures.
            if (frame.Key) _lastKeyBytes = sent;
            Sent++;
            return true;
        }
    }
}
