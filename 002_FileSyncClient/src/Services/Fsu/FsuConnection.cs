/*
 * Provides a reliable, ordered, message-based connection over an unreliable datagram port, sealing
 * every outgoing packet with one ChaCha20Poly1305 key and opening incoming ones with the other.
 * Send appends length-prefixed messages to a byte stream. A background send thread repeatedly
 * calls Step under _gate to send punch, data, ack or ping packets, or to decide how long to wait.
 * Incoming datagrams arrive through OnDatagram; their frames acknowledge sent packets, feed loss
 * detection, round-trip and rate estimates, and supply stream bytes that Deliver cuts back into
 * messages. A second thread hands those messages to the Message event. Start must be called before
 * anything is sent; Close ends both threads.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Diagnostics;

namespace FileSyncClient.Services.Fsu;

/// <summary>
/// A connection that behaves like a WebSocket: ordered, reliable, carrying whole
/// messages, over an unreliable datagram port.
/// </summary>
public sealed class FsuConnection : IDisposable
{
    // ----- Transport limits ------------------------------------------------
    private const int Overhead = 11;      // stream frame header: type (1) + offset (8) + length (2)
    private const int RecvWindow = 8 * 1024 * 1024;
    private const long MinRateBytesPerSecond = 125_000;      // never below 1 Mbit
    private const long MaxRateBytesPerSecond = 60_000_000;   // under 480 Mbit
    private const long InitialRate = 1_000_000;
    /// <summary>
    /// Pacing may run this many microseconds ahead of schedule, so a few packets can leave back to
    /// back rather than each waiting exactly its turn.
    /// </summary>
    private const long BurstAllowanceMicros = 1500;
    /// <summary>
    /// An ack for received stream or ping frames is held up to 5 ms so it can share a packet with
    /// outgoing data.
    /// </summary>
    private const long AckDelayMicros = 5000;
    /// <summary>
    /// This is 15 s. It limits how long the first authenticated datagram is awaited, and it is the
    /// idle gap after which a ping is sent.
    /// </summary>
    private const long KeepAliveMicros = 15_000_000;
    /// <summary>
    /// 16 MiB. This is the largest body Send accepts and the largest length prefix Deliver
    /// tolerates before closing.
    /// </summary>
    private const int MaxMessage = 16 * 1024 * 1024;

    private readonly IFsuPort _port;
    private readonly ChaCha20Poly1305 _sealer;
    private readonly ChaCha20Poly1305 _opener;
    /// <summary>
    /// The two direction bytes are swapped between initiator and responder, so one side's outgoing
    /// value matches the other side's incoming value.
    /// </summary>
    private readonly byte _directionOut;
    private readonly byte _directionIn;

    /// <summary>
    /// Guards all send, receive and congestion state. Events and Close are moved off any thread
    /// holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Set by Send, OnDatagram and Close to cut short the send thread's sleep.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// _plain and _datagram are reused for every outgoing packet, so they are only written while
    /// _gate is held.
    /// </summary>
    private readonly byte[] _plain = new byte[FsuWire.MaxPlain + 64];
    private readonly byte[] _datagram = new byte[FsuWire.DatagramSize + 64];
    private readonly byte[] _inPlain = new byte[FsuWire.DatagramSize + 64];
    /// <summary>
    /// Completed messages in arrival order. DispatchLoop drains it, and CompleteAdding in Close
    /// ends that loop.
    /// </summary>
    private readonly BlockingCollection<byte[]> _messages = new();

    // What we have sent and what might still need resending.
    private readonly StreamBuffer _sendBuffer = new();
    /// <summary>
    /// Sorted, disjoint spans of acknowledged stream bytes lying beyond _ackedPrefix.
    /// </summary>
    private readonly List<(long Start, long End)> _ackedSpans = new();
    /// <summary>
    /// Byte ranges whose packets were declared lost. PickRange serves these before any new data.
    /// </summary>
    private readonly List<(long Offset, int Length)> _retransmit = new();
    /// <summary>
    /// Unacknowledged data and ping packets, keyed by packet number. _sentOrder holds the same
    /// packets in send order.
    /// </summary>
    private readonly Dictionary<uint, SentPacket> _inflight = new();
    private readonly LinkedList<SentPacket> _sentOrder = new();
    private uint _nextPacketNumber = 1;
    /// <summary>
    /// An absolute stream offset the peer allows us to send up to. It starts at one window and only
    /// grows, through window frames.
    /// </summary>
    private long _peerWindow = RecvWindow;
    private Thread? _sender;
    private Thread? _dispatcher;

    private bool _established;
    private bool _closed;
    private bool _started;
    private string? _closeReason;
    private long _startedUs;
    private long _lastPunchUs = -1;

    // Send accounting.
    private long _appended;
    /// <summary>
    /// _appended is the total number of bytes queued by Send, and _nextNew is the first offset
    /// never sent. Bytes from 0 up to _ackedPrefix are all acknowledged.
    /// </summary>
    private long _nextNew;
    private long _ackedPrefix;
    /// <summary>
    /// The sealed datagram sizes of packets still in _inflight, compared against CongestionWindow.
    /// </summary>
    private long _inflightBytes;

    // Congestion control.
    private double _rate = 1_000_000;
    private long _nextSendUs;
    private long _minRttUs = long.MaxValue;
    private long _lastSendUs;
    private bool _startup = true;
    private long _epochStartUs;
    private long _epochAcked;
    private long _epochSent;
    private int _epochAckedPackets;
    private int _epochLost;
    private int _epochRttCount;
    private double _epochRttSum;
    /// <summary>
    /// Per-epoch delivery rates with timestamps, kept for 6 s; _bestDelivery is the maximum among
    /// them.
    /// </summary>
    private readonly Queue<(long Time, double RateBytes)> _deliveries = new();
    private double _bestDelivery;
    private double _fullBwCandidate;
    private int _fullBwCount;
    private int _cycleIndex;
    /// <summary>
    /// Steady-state gains, one per epoch: probe up by 25 %, drain at 80 %, then six epochs at the
    /// estimated bandwidth.
    /// </summary>
    private readonly static double[] Cycle = { 1.25, 0.8, 1, 1, 1, 1, 1, 1 };
    private int _bloatCount;

    // Loss and ack scheduling.
    private uint _largestAcked;
    private bool _anyAcked;
    private long _lastAckUs;
    private int _ptoCount;
    private double _srttUs;
    private double _rttvarUs;
    private long _minRttStampUs;
    private bool _haveRtt;

    // What we have received.
    private uint _largestReceived;
    private long _largestReceivedUs;
    private bool _ackPending;
    private long _ackDueUs;
    private int _unackedEliciting;
    /// <summary>
    /// Received packet numbers as sorted, disjoint inclusive ranges, at most 64 of them. They are
    /// used for duplicate detection and for the ack frame.
    /// </summary>
    private readonly List<(uint Low, uint High)> _receivedNumbers = new();
    private long _deliveredOffset;
    /// <summary>
    /// Stream segments that arrived ahead of _deliveredOffset, keyed by offset.
    /// </summary>
    private readonly SortedDictionary<long, byte[]> _outOfOrder = new();

    // Message reassembly.
    private byte[] _rx = new byte[64 * 1024];
    private int _rxPos;
    private int _rxLen;

    public event Action<byte[]>? Message;
    public event Action? Opened;
    public event Action<string>? Closed;

    public long BytesSent { get; private set; }
    public long BytesDelivered => Interlocked.Read(ref _deliveredOffset);
    public long PacketsSent { get; private set; }
    public long PacketsLost { get; private set; }
    public double RateMbit => _rate * 8 / 1_000_000;
    public double SmoothedRttMs => _srttUs / 1000;

    public FsuConnection(IFsuPort port, byte[] sendKey, byte[] receiveKey, bool initiator)
    {
        _port = port;
        _sealer = new ChaCha20Poly1305(sendKey);
        _opener = new ChaCha20Poly1305(receiveKey);
        _directionOut = (byte)(initiator ? 0 : 1);
        _directionIn = (byte)(initiator ? 1 : 0);
        port.Received += OnDatagram;
    }

    public bool IsOpen => _established && !_closed;
    /// <summary>
    /// Bytes queued but not yet acknowledged, including the 4-byte length prefixes.
    /// </summary>
    public long BufferedAmount { get { lock (_gate) return _appended - _ackedPrefix; } }

    /// <summary>
    /// Microseconds since construction; every timestamp in the class uses this clock.
    /// </summary>
    private long Now() => _clock.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond;

    /// <summary>
    /// Calling it again does nothing. The epoch clock starts here so the first rate estimate
    /// measures from Start.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            _startedUs = Now();
            _epochStartUs = _startedUs;
        }
        _sender = new Thread(SendLoop) { IsBackground = true, Name = "FSU send" };
        _sender.Start();
        _dispatcher = new Thread(DispatchLoop) { IsBackground = true, Name = "FSU messages" };
        _dispatcher.Start();
    }

    /// <summary>
    /// Only the first call takes effect. If the connection was established, a close frame is sealed
    /// inside a type 3 packet so the peer closes too.
    /// </summary>
    public void Close(string reason = "Closed.")
    {
        byte[]? datagram = null;
        int size = 0;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            _closeReason = reason;
            if (_established)
            {
                Span<byte> frame = stackalloc byte[3];
                frame[0] = 5; // close frame
                size = FsuWire.Seal(_sealer, _directionOut, 3, _nextPacketNumber++, frame, _datagram);
                // The range copies the sealed bytes out of the shared _datagram, so they stay
                // intact after the lock is released.
                datagram = _datagram[..size];
            }
        }
        if (datagram != null)
        {
            // Sent twice so that a single lost datagram does not leave the
            // other side unaware of it.
            try { _port.Send(datagram, size); _port.Send(datagram, size); }
            catch { }
        }
        // Queued messages are still dispatched before DispatchLoop ends. Closed is raised on the
        // calling thread.
        _messages.CompleteAdding();
        _wake.Set();
        Closed?.Invoke(reason);
    }

    public void Dispose()
    {
        Close("Closed.");
        _port.Received -= OnDatagram;
        _port.Dispose();
    }

    /// <summary>
    /// Returns false when the message exceeds MaxMessage or the connection is closed. Otherwise the
    /// bytes are queued and the send thread is woken. Zero-length messages are allowed.
    /// </summary>
    public bool Send(byte[] message)
    {
        if (message.Length > MaxMessage) return false;
        lock (_gate)
        {
            if (_closed) return false;
            Span<byte> length = stackalloc byte[4];
            // A 4-byte big-endian length goes ahead of each body. Both appends happen under one
            // lock, so concurrent Send calls never interleave their bytes.
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)message.Length);
            _sendBuffer.Append(_appended, length);
            _appended += 4;
            _sendBuffer.Append(_appended, message);
            _appended += message.Length;
        }
        _wake.Set();
        return true;
    }

    // ----- Delivery ---------------------------------------------------------
    private void DispatchLoop()
    {
        // The enumeration blocks until a message arrives and ends after CompleteAdding. Exceptions
        // from handlers are swallowed so one handler cannot stop dispatching.
        foreach (var message in _messages.GetConsumingEnumerable())
        {
            try { Message?.Invoke(message); }
            catch { }
        }
    }

    // ----- Sending ----------------------------------------------------------
    private void SendLoop()
    {
        try
        {
            while (true)
            {
                long wait;
                lock (_gate)
                {
                    if (_closed) return;
                    wait = Step(Now());
                }
                // A zero wait means Step acted and wants another decision at once. For a long
                // wait, for example 20,000 us, the thread sleeps min(20,000/1000 - 3, 25) = 17 ms
                // unless _wake is set sooner.
                if (wait <= 0)
                    continue;
                // Short waits spin: pacing needs sub millisecond resolution and
                // a sleeping thread is handed a millisecond wake-up, which would
                // throttle everything. Long waits sleep.
                if (wait > 8000)
                    _wake.WaitOne((int)Math.Min(wait / 1000 - 3, 25));
                else
                {
                    long end = Now() + wait;
                    while (Now() < end && !_closed)
                        Thread.SpinWait(30);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from Step or the port ends the loop and closes the connection with the
            // exception text.
            Close("Transport error: " + ex.Message);
        }
    }

    /// <summary>
    /// One scheduling decision: send what we can now, or say how long to wait.
    /// </summary>
    private long Step(long now)
    {
        // Until the first authenticated datagram arrives, only punch packets are sent, one every
        // 100 ms, for at most KeepAliveMicros.
        if (!_established)
        {
            // Close takes _gate itself; running it on the pool keeps the Closed handlers off this
            // thread, which holds the lock.
            if (now - _startedUs > KeepAliveMicros)
            {
                _ = Task.Run(() => Close("The other side could not be reached."));
                return 1_000_000;
            }
            if (_lastPunchUs < 0 || now - _lastPunchUs >= 100_000)
            {
                _lastPunchUs = now;
                SendPunch();
            }
            // Sleep until the next punch is due, but never less than 1 ms. For example, 30 ms
            // after a punch this returns 70,000.
            return Math.Max(1000, 100_000 - (now - _lastPunchUs));
        }

        // The probe timer runs from whichever is later, the last ack or the oldest packet still in
        // flight. It fires only while something is unacknowledged.
        if (Math.Max(_lastAckUs, _startedUs) > 0 && _inflight.Count > 0 &&
            now - Math.Max(_lastAckUs, OldestSentUs()) > ProbeTimeoutUs())
        {
            OnProbeTimeout(now);
            return 0;
        }

        // An idle connection sends an ack-eliciting ping after 15 s without sending, so both sides
        // keep seeing traffic.
        if (_inflight.Count == 0 && now - _lastSendUs >= KeepAliveMicros)
        {
            SendPing(now);
            return 0;
        }

        // An ack that can ride on soon-to-be-sent data usually does.
        bool ackDue = _ackPending && (now >= _ackDueUs || _unackedEliciting >= 6);
        // Nothing new goes out while a full packet would not fit in the
        // congestion window.
        bool congested = _inflightBytes + FsuWire.DatagramSize > CongestionWindow();
        bool haveData = HasDataToSend() && !congested;
        bool paceOk = now + BurstAllowanceMicros >= _nextSendUs;

        // Data goes first and carries any pending ack with it. An ack-only packet is sent only
        // when the ack is due and no data can go now.
        if (haveData && paceOk)
        {
            BuildAndSend(now, includeData: true);
            return 0;
        }
        if (ackDue)
        {
            BuildAndSend(now, includeData: false);
            return 0;
        }

        // Otherwise sleep until the earliest of: ack due time, pacing slot, or probe timeout. The
        // default is 20 ms and the floor is 50 us.
        long wait = 20_000;
        if (_ackPending) wait = Math.Min(wait, Math.Max(100, _ackDueUs - now));
        if (haveData) wait = Math.Min(wait, Math.Max(50, _nextSendUs - BurstAllowanceMicros - now));
        if (_inflight.Count > 0)
            wait = Math.Min(wait, Math.Max(1000,
                Math.Max(_lastAckUs, OldestSentUs()) + ProbeTimeoutUs() - now));
        return Math.Max(wait, 50);
    }

    /// <summary>
    /// Send time of the oldest unacknowledged tracked packet, or 0 when none are in flight.
    /// </summary>
    private long OldestSentUs() => _sentOrder.First?.Value.SentUs ?? 0;

    private long ProbeTimeoutUs()
    {
        // For example, srtt 40,000 and rttvar 5,000 give 70,000 us. After two timeouts in a row
        // that becomes 280,000. The result is capped at 2 s, and the doubling stops after six.
        double basis = _haveRtt ? _srttUs + 4 * _rttvarUs + 10_000 : 500_000;
        return (long)Math.Min(basis * Math.Pow(2, Math.Min(_ptoCount, 6)), 2_000_000);
    }

    private bool HasDataToSend()
    {
        // Retransmissions ignore the peer's window, because their bytes were already allowed once.
        // New data needs bytes that are queued and below the peer's limit.
        if (_retransmit.Count > 0) return true;
        long limit = Math.Min(_appended, _peerWindow);
        return _nextNew < _appended && _nextNew < limit;
    }

    private long CongestionWindow()
    {
        // Two (three while starting up) estimated round trips of data in
        // flight, floored by what the link has been measured to carry.
        double measured = Math.Max(_bestDelivery, _rate * 0.5);
        // With no RTT sample yet, 100 ms is assumed.
        long minRtt = _minRttUs == long.MaxValue ? 100_000 : _minRttUs;
        double bdp = measured * minRtt / 1_000_000;
        // Example: 10,000,000 B/s measured and a 20 ms minimum RTT give a 200,000-byte BDP, so
        // steady state allows 400,000 bytes plus six full datagrams. The floor is 12,000 bytes.
        return (long)Math.Max(12_000, (_startup ? 3 : 2) * bdp + 6 * FsuWire.DatagramSize);
    }

    // ----- Packet assembly --------------------------------------------------
    private void SendPing(long now)
    {
        var plain = _plain.AsSpan();
        int used = 0;
        // A pending ack and a window frame share the ping's packet. The ping is tracked in
        // _inflight so its ack or loss feeds the probe timer.
        if (_ackPending) used += WriteAck(plain[used..], now);
        used += WriteWindow(plain[used..]);
        plain[used++] = 4; // ping frame
        uint number = _nextPacketNumber++;
        int size = FsuWire.Seal(_sealer, _directionOut, 2, number, plain[..used], _datagram);
        try { _port.Send(_datagram, size); } catch (System.Net.Sockets.SocketException) { }
        _lastSendUs = now;
        // Offset and Length stay 0, so acking or losing a ping never queues stream bytes for
        // resending.
        var probe = new SentPacket { Number = number, SentUs = now, Size = size };
        probe.Node = _sentOrder.AddLast(probe);
        _inflight[number] = probe;
        _inflightBytes += size;
        _ackPending = false;
        _unackedEliciting = 0;
    }

    private void SendPunch()
    {
        // The body is 8 random bytes; only the packet type matters to the receiver. Punch packets
        // are not tracked, because the first authenticated datagram of any type establishes the
        // connection.
        Span<byte> random = stackalloc byte[8];
        RandomNumberGenerator.Fill(random);
        int size = FsuWire.Seal(_sealer, _directionOut, 1, _nextPacketNumber++, random, _datagram);
        _port.Send(_datagram, size);
    }

    private void BuildAndSend(long now, bool includeData)
    {
        var plain = _plain.AsSpan();
        int used = 0;
        // Ack and window frames come first, so the stream frame gets whatever room is left after
        // them and its own 11-byte header.
        if (_ackPending) used += WriteAck(plain[used..], now);
        used += WriteWindow(plain[used..]);

        (long Offset, int Length, byte[] Data)? stream = null;
        if (includeData)
        {
            var picked = PickRange(FsuWire.MaxPlain - used - Overhead);
            if (picked != null)
            {
                plain[used++] = 1; // stream frame
                BinaryPrimitives.WriteInt64BigEndian(plain[used..], picked.Value.Offset);
                used += 8;
                BinaryPrimitives.WriteUInt16BigEndian(plain[used..], (ushort)picked.Value.Length);
                used += 2;
                picked.Value.Data.AsSpan(0, picked.Value.Length).CopyTo(plain[used..]);
                used += picked.Value.Length;
                stream = picked;
            }
        }
        // With no stream data and no pending ack, nothing worth a packet remains; the window frame
        // alone is not sent.
        if (stream == null && !_ackPending) return;

        uint number = _nextPacketNumber++;
        int size = FsuWire.Seal(_sealer, _directionOut, 2, number, plain[..used], _datagram);
        try { _port.Send(_datagram, size); } catch (System.Net.Sockets.SocketException) { }
        PacketsSent++;
        BytesSent += size;
        _lastSendUs = now;
        _epochSent += size;

        if (stream != null)
        {
            var packet = new SentPacket
            {
                Number = number,
                SentUs = now,
                Size = size,
                Offset = stream.Value.Offset,
                Length = stream.Value.Length
            };
            packet.Node = _sentOrder.AddLast(packet);
            _inflight[number] = packet;
            _inflightBytes += size;
            // Pace at the current rate, allowing a small burst.
            double paced = size * 1e6 / Math.Max(_rate, MinRateBytesPerSecond);
            // Example: a 1,200-byte packet at 1,000,000 B/s moves the next slot 1,200 us later. A
            // slot that fell far behind is first pulled up to now minus the burst allowance, so
            // idle time cannot build up into a long burst.
            _nextSendUs = Math.Max(_nextSendUs, now - BurstAllowanceMicros) + (long)paced;
        }
        _ackPending = false;
        _unackedEliciting = 0;
    }

    private (long Offset, int Length, byte[] Data)? PickRange(int max)
    {
        // Lost ranges are served first. A range already covered by acknowledged data, through
        // another copy, is dropped.
        if (max <= 0) return null;
        while (_retransmit.Count > 0)
        {
            var (offset, length) = _retransmit[0];
            _retransmit.RemoveAt(0);
            if (offset + length <= _ackedPrefix || IsAcked(offset, length)) continue;
            int take = (int)Math.Min(length, max);
            // A range larger than the room left is split, and its remainder is put back at the
            // head of the queue.
            if (take < length)
                _retransmit.Insert(0, (offset + take, length - take));
            var data = new byte[take];
            _sendBuffer.Read(offset, data);
            return (offset, take, data);
        }
        // New data is bounded by both what Send queued and the peer's window offset.
        long available = Math.Min(_appended, _peerWindow) - _nextNew;
        if (available <= 0) return null;
        int n = (int)Math.Min(max, available);
        var fresh = new byte[n];
        _sendBuffer.Read(_nextNew, fresh);
        long newOffset = _nextNew;
        _nextNew += n;
        return (newOffset, n, fresh);
    }

    private int WriteWindow(Span<byte> to)
    {
        to[0] = 3; // window frame
        // The limit sent is an absolute offset: the bytes delivered so far plus the 8 MiB window.
        BinaryPrimitives.WriteInt64BigEndian(to[1..], _deliveredOffset + RecvWindow);
        return 9;
    }

    private int WriteAck(Span<byte> to, long now)
    {
        int at = 0;
        // Layout: type, largest number (4 bytes), delay since it arrived (4 bytes), range count,
        // then one 2-byte length for the first range and a 2-byte gap plus length for each later
        // one.
        to[at++] = 2; // ack frame
        BinaryPrimitives.WriteUInt32BigEndian(to[at..], _largestReceived); at += 4;
        long delay = Math.Clamp(now - _largestReceivedUs, 0, uint.MaxValue);
        BinaryPrimitives.WriteUInt32BigEndian(to[at..], (uint)delay); at += 4;

        int countPos = at++;
        int ranges = 0;
        uint prevLow = 0;
        // Walks the ranges from highest to lowest, at most 24. Example: ranges (1,5) and (8,10)
        // are written as first length 2, then gap 8-5-1 = 2 and length 4, with a count of 2.
        for (int i = _receivedNumbers.Count - 1; i >= 0 && ranges < 24; ranges++, i--)
        {
            var (low, high) = _receivedNumbers[i];
            if (ranges == 0)
                BinaryPrimitives.WriteUInt16BigEndian(to[at..], (ushort)Math.Min(high - low, 0xffff));
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(to[at..], (ushort)Math.Min(prevLow - high - 1, 0xffff));
                at += 2;
                BinaryPrimitives.WriteUInt16BigEndian(to[at..], (ushort)Math.Min(high - low, 0xffff));
            }
            at += 2;
            prevLow = low;
        }
        to[countPos] = (byte)ranges;
        return at;
    }

    // ----- Receiving --------------------------------------------------------
    private void OnDatagram(byte[] buffer, int length, System.Net.EndPoint? from)
    {
        // This check is repeated under the lock below, since Close may run between the two.
        if (_closed) return;
        // Serializes use of the shared _inPlain buffer, so one datagram is opened and parsed at a
        // time.
        lock (_inPlain)
        {
            if (!FsuWire.Open(_opener, _directionIn, buffer.AsSpan(0, length),
                    out byte type, out uint number, _inPlain, out int opened))
                return;
            // The sender's endpoint is passed to the port only after the datagram has
            // authenticated.
            if (from != null) _port.Learned(from);
            bool peerClosed = false;
            lock (_gate)
            {
                if (_closed) return;
                long now = Now();
                if (!_established)
                {
                    // The first authenticated datagram of any type establishes the connection.
                    // Resetting the ack and send clocks keeps the probe and keepalive timers from
                    // counting the setup time.
                    _established = true;
                    _lastAckUs = now;
                    _lastSendUs = now;
                    _ = Task.Run(() => Opened?.Invoke());
                }
                // Any packet number seen before is ignored whole, including its frames.
                if (IsDuplicate(number)) return;
                RememberNumber(number, now);

                // Close is called outside _gate, after the lock has been released.
                if (type == 3) peerClosed = true;                             // close packet
                else if (type == 2) Frames(_inPlain.AsSpan(0, opened), now);  // data packet
                else if (type == 1)                                           // punch packet
                {
                    _ackPending = true;
                    // A punch asks for an immediate ack, which lets the peer establish too. A due
                    // time of 0 is treated as unset, so an earlier due time is kept.
                    _ackDueUs = Math.Min(_ackDueUs == 0 ? long.MaxValue : _ackDueUs, now);
                }
            }
            if (peerClosed)
            {
                Close("The other side closed the connection.");
                return;
            }
        }
        _wake.Set();
    }

    private bool IsDuplicate(uint pn)
    {
        foreach (var (low, high) in _receivedNumbers)
            if (pn >= low && pn <= high) return true;
        // Once 64 ranges are held, numbers older than the oldest range are treated as duplicates,
        // because they can no longer be checked.
        return _receivedNumbers.Count >= 64 && pn < _receivedNumbers[0].Low;
    }

    private void RememberNumber(uint pn, long now)
    {
        // The arrival time of the largest number is what WriteAck reports as its delay.
        if (pn > _largestReceived || _receivedNumbers.Count == 0)
        {
            _largestReceived = Math.Max(_largestReceived, pn);
            _largestReceivedUs = now;
        }
        // Finds the first range ending at or after pn - 1. The number then either joins that range
        // or starts a new one, and the oldest ranges are trimmed so at most 64 remain.
        int i = 0;
        while (i < _receivedNumbers.Count && _receivedNumbers[i].High + 1 < pn) i++;
        if (i < _receivedNumbers.Count && _receivedNumbers[i].Low <= pn + 1 && pn <= _receivedNumbers[i].High + 1)
        {
            var r = _receivedNumbers[i];
            _receivedNumbers[i] = (Math.Min(r.Low, pn), Math.Max(r.High, pn));
            // Growing a range by one number can only make it touch the next range, so a single
            // merge suffices. Example: (1,4) and (6,8) plus 5 become (1,8).
            if (i + 1 < _receivedNumbers.Count && _receivedNumbers[i + 1].Low <= _receivedNumbers[i].High + 1)
            {
                _receivedNumbers[i] = (_receivedNumbers[i].Low, Math.Max(_receivedNumbers[i].High, _receivedNumbers[i + 1].High));
                _receivedNumbers.RemoveAt(i + 1);
            }
        }
        else
            _receivedNumbers.Insert(i, (pn, pn));
        while (_receivedNumbers.Count > 64) _receivedNumbers.RemoveAt(0);
    }

    private void Frames(ReadOnlySpan<byte> frames, long now)
    {
        // Parsing stops at the first truncated frame, close frame or unknown type. Frames already
        // handled in the packet keep their effect.
        bool eliciting = false;
        int at = 0;
        while (at < frames.Length)
        {
            byte type = frames[at];
            switch (type)
            {
                case 1: // stream
                {
                    if (at + Overhead > frames.Length) return;
                    long offset = BinaryPrimitives.ReadInt64BigEndian(frames[(at + 1)..]);
                    int length = BinaryPrimitives.ReadUInt16BigEndian(frames[(at + 9)..]);
                    if (at + Overhead + length > frames.Length) return;
                    OnStream(offset, frames.Slice(at + Overhead, length));
                    eliciting = true;
                    at += Overhead + length;
                    break;
                }
                case 2: // ack
                    // OnAck returns how many bytes its frame used. For a frame too short to parse,
                    // that is the whole rest, which ends the loop.
                    at += OnAck(frames[at..], now);
                    break;
                case 3: // window
                {
                    if (at + 9 > frames.Length) return;
                    long limit = BinaryPrimitives.ReadInt64BigEndian(frames[(at + 1)..]);
                    // Only raising the limit means a window frame that arrives late can never
                    // shrink what is allowed.
                    if (limit > _peerWindow) _peerWindow = limit;
                    at += 9;
                    break;
                }
                case 4: // ping
                    eliciting = true;
                    at++;
                    break;
                case 5: // close
                    return;
                default:
                    return;
            }
        }
        // Stream and ping frames need acknowledging. The first one starts a 5 ms delay, and Step
        // sends earlier once six packets wait.
        if (eliciting)
        {
            _unackedEliciting++;
            if (!_ackPending)
            {
                _ackPending = true;
                _ackDueUs = now + AckDelayMicros;
            }
        }
    }

    private void OnStream(long offset, ReadOnlySpan<byte> data)
    {
        // Bytes wholly below _deliveredOffset are repeats and are dropped.
        if (offset + data.Length <= _deliveredOffset) return;
        // Data beyond the advertised window is ignored: it costs memory for a
        // peer that ignores flow control and gains nothing.
        if (offset > _deliveredOffset + RecvWindow) return;
        if (offset > _deliveredOffset)
        {
            // Segments at the same offset keep the longer copy.
            if (!_outOfOrder.TryGetValue(offset, out var held) || held.Length < data.Length)
                _outOfOrder[offset] = data.ToArray();
            // An out of order arrival wants an immediate ack so the sender
            // can work out what is missing.
            _ackPending = true;
            // A due time of 0 is always already reached, so the next Step sends the ack.
            _ackDueUs = 0;
            return;
        }
        // Example: with 1,000 delivered, a segment at 900 of 300 bytes delivers its last 200.
        Deliver(data[(int)(_deliveredOffset - offset)..]);
        // Held segments that now begin at or below the delivered offset are delivered in offset
        // order, trimmed by any overlap. Those fully overlapped are simply discarded.
        while (_outOfOrder.Count > 0)
        {
            var next = _outOfOrder.First();
            if (next.Key > _deliveredOffset) break;
            _outOfOrder.Remove(next.Key);
            int skip = (int)(_deliveredOffset - next.Key);
            if (skip < next.Value.Length)
                Deliver(next.Value.AsSpan(skip));
        }
    }

    private void Deliver(ReadOnlySpan<byte> data)
    {
        // BytesDelivered and the next window frame both read this offset.
        _deliveredOffset += data.Length;
        // When the buffer is too small, the unread bytes move to the front of a buffer at least
        // twice the size.
        if (_rxLen + data.Length > _rx.Length)
        {
            var grown = new byte[Math.Max(_rx.Length * 2, _rxLen + data.Length)];
            Array.Copy(_rx, _rxPos, grown, 0, _rxLen - _rxPos);
            _rxLen -= _rxPos;
            _rxPos = 0;
            _rx = grown;
        }
        data.CopyTo(_rx.AsSpan(_rxLen));
        _rxLen += data.Length;

        // Each message is a 4-byte big-endian length followed by that many bytes. A partial
        // message waits for more data.
        while (_rxLen - _rxPos >= 4)
        {
            uint size = BinaryPrimitives.ReadUInt32BigEndian(_rx.AsSpan(_rxPos));
            // An oversize prefix closes the connection, and nothing after it is parsed.
            if (size > MaxMessage)
            {
                _ = Task.Run(() => Close("A message was too large."));
                return;
            }
            if (_rxLen - _rxPos < (int)(4 + size)) break;
            var message = _rx.AsSpan(_rxPos + 4, (int)size).ToArray();
            _rxPos += 4 + (int)size;
            if (!_messages.IsAddingCompleted)
            {
                try
                {
                    _messages.Add(message);
                }
                catch (InvalidOperationException)
                {
                    // The connection closed between the check above and the
                    // add; the message is simply dropped.
                }
            }
        }
        // Unread bytes move to the front once more than half the buffer is consumed, or trivially
        // when nothing is left.
        if (_rxPos > _rx.Length / 2 || _rxPos == _rxLen)
        {
            Array.Copy(_rx, _rxPos, _rx, 0, _rxLen - _rxPos);
            _rxLen -= _rxPos;
            _rxPos = 0;
        }
    }

    private int OnAck(ReadOnlySpan<byte> frame, long now)
    {
        // Returns the number of bytes this frame consumed, so Frames can continue after it.
        if (frame.Length < 10) return frame.Length;
        uint largest = BinaryPrimitives.ReadUInt32BigEndian(frame[1..]);
        uint delayUs = BinaryPrimitives.ReadUInt32BigEndian(frame[5..]);
        int count = frame[9];
        int at = 10;

        long ackedNow = 0;
        bool any = false;
        long rttSample = -1;

        void AckRange(uint low, uint high)
        {
            // The extra n >= low test and the uint.MaxValue breaks stop the counter wrapping past
            // the top of the number space.
            for (uint n = low; n <= high && n >= low; n++)
            {
                if (!_inflight.Remove(n, out var packet))
                {
                    if (n == uint.MaxValue) break;
                    continue;
                }
                _sentOrder.Remove(packet.Node!);
                _inflightBytes -= packet.Size;
                AddAcked(packet.Offset, packet.Length);
                ackedNow += packet.Size;
                _epochAckedPackets++;
                any = true;
                // Only the largest acknowledged packet gives an RTT sample. The peer's reported
                // delay, capped at 100 ms, is subtracted from it.
                if (n == largest) rttSample = now - packet.SentUs - Math.Min(delayUs, 100_000);
                if (n == uint.MaxValue) break;
            }
        }

        // Ranges are decoded downward from the largest number, undoing WriteAck's encoding. For
        // example, largest 10 with first length 2 acks 8..10; a gap of 2 and a length of 4 then
        // ack 1..5.
        uint range = largest;
        for (int i = 0; i < count; i++)
        {
            if (i == 0)
            {
                if (at + 2 > frame.Length) break;
                ushort first = BinaryPrimitives.ReadUInt16BigEndian(frame[at..]);
                at += 2;
                uint low = (uint)(range >= first ? range - first : 0);
                AckRange(low, range);
                range = low;
            }
            else
            {
                if (at + 4 > frame.Length) break;
                ushort gap = BinaryPrimitives.ReadUInt16BigEndian(frame[at..]); at += 2;
                ushort first = BinaryPrimitives.ReadUInt16BigEndian(frame[at..]); at += 2;
                // A gap reaching below packet number 0 ends decoding instead of wrapping.
                if (range < (uint)(gap + 1)) break;
                range = range - gap - 1;
                uint low = (uint)(range >= first ? range - first : 0);
                AckRange(low, range);
                range = low;
            }
        }
        // An ack with nothing new in it changes no timers or estimates.
        if (!any) return at;

        _lastAckUs = now;
        _ptoCount = 0;
        if (!_anyAcked || largest > _largestAcked) { _largestAcked = largest; _anyAcked = true; }
        _epochAcked += ackedNow;

        if (rttSample > 0) UpdateRtt(rttSample, now);
        DetectLoss(now);
        // Stream blocks lying wholly below the acknowledged prefix are freed.
        _sendBuffer.Discard(_ackedPrefix);
        EpochUpdate(now);
        return at;
    }

    private void UpdateRtt(long sampleUs, long now)
    {
        if (!_haveRtt)
        {
            // The first sample sets srtt to the sample and rttvar to half of it. Later samples use
            // weights of 1/8 for srtt and 1/4 for rttvar.
            _srttUs = sampleUs;
            _rttvarUs = sampleUs / 2.0;
            _haveRtt = true;
        }
        else
        {
            _rttvarUs = 0.75 * _rttvarUs + 0.25 * Math.Abs(_srttUs - sampleUs);
            _srttUs = 0.875 * _srttUs + 0.125 * sampleUs;
        }
        // The minimum RTT is renewed by any sample at or below it. If it is more than 10 s old,
        // any sample replaces it.
        if (sampleUs <= _minRttUs || now - _minRttStampUs > 10_000_000)
        {
            _minRttUs = sampleUs;
            _minRttStampUs = now;
        }
        _epochRttSum += sampleUs;
        _epochRttCount++;
    }

    private void DetectLoss(long now)
    {
        // Example: srtt 40,000 and rttvar 2,000 give max(50,000, 48,000) + 5,000 = 55,000 us. Only
        // packets numbered below the largest acknowledged one are judged, and since _sentOrder is
        // in number order the walk stops at the first that is not.
        long threshold = (long)(Math.Max(1.25 * _srttUs, _srttUs + 4 * _rttvarUs) + 5_000);
        var node = _sentOrder.First;
        while (node != null)
        {
            var next = node.Next;
            var packet = node.Value;
            if (packet.Number >= _largestAcked) break;
            // A packet is lost once acknowledgements have moved twelve
            // numbers past it or too much time has passed since it was sent.
            // Time based detection matters when a whole burst goes missing
            // and no acknowledgement for it can follow.
            if (_largestAcked - packet.Number >= 12 || now - packet.SentUs > threshold)
                MarkLost(packet);
            node = next;
        }
    }

    private void MarkLost(SentPacket packet)
    {
        // Packets no longer in flight are ignored, so marking one twice has no effect.
        if (!_inflight.Remove(packet.Number)) return;
        _sentOrder.Remove(packet.Node!);
        _inflightBytes -= packet.Size;
        PacketsLost++;
        _epochLost++;
        // Only bytes not yet acknowledged are queued again. Ping packets cover no bytes, so they
        // never are.
        if (!(packet.Offset + packet.Length <= _ackedPrefix) && !IsAcked(packet.Offset, packet.Length))
            _retransmit.Add((packet.Offset, packet.Length));
    }

    private void OnProbeTimeout(long now)
    {
        // The oldest packet is declared lost so its data can be resent right away.
        if (_sentOrder.First != null)
            MarkLost(_sentOrder.First.Value);
        _ptoCount++;
        // Resetting the ack clock restarts the timer with its doubled length, and clearing the
        // pacing slot lets the resend go out at once.
        _lastAckUs = now;
        _nextSendUs = now;
        // Thirteen timeouts without an ack in between close the connection, since any ack resets
        // _ptoCount.
        if (_ptoCount > 12)
            _ = Task.Run(() => Close("The other side stopped answering."));
    }

    // ----- Acknowledged ranges ----------------------------------------------
    private void AddAcked(long offset, int length)
    {
        // Example: with a prefix of 1,000 and a span of (2,000, 3,000), acking (1,000, 2,000)
        // moves the prefix to 2,000 and then absorbs the span, leaving 3,000.
        long end = offset + length;
        if (end <= _ackedPrefix) return;
        if (offset <= _ackedPrefix)
        {
            _ackedPrefix = end;
            while (_ackedSpans.Count > 0 && _ackedSpans[0].Start <= _ackedPrefix)
            {
                _ackedPrefix = Math.Max(_ackedPrefix, _ackedSpans[0].End);
                _ackedSpans.RemoveAt(0);
            }
            return;
        }
        // Spans lying beyond the prefix are inserted in order or merged with the spans they touch,
        // keeping the list sorted and disjoint.
        int i = 0;
        while (i < _ackedSpans.Count && _ackedSpans[i].End < offset) i++;
        if (i < _ackedSpans.Count && _ackedSpans[i].Start <= end)
        {
            _ackedSpans[i] = (Math.Min(_ackedSpans[i].Start, offset), Math.Max(_ackedSpans[i].End, end));
            while (i + 1 < _ackedSpans.Count && _ackedSpans[i + 1].Start <= _ackedSpans[i].End)
            {
                _ackedSpans[i] = (_ackedSpans[i].Start, Math.Max(_ackedSpans[i].End, _ackedSpans[i + 1].End));
                _ackedSpans.RemoveAt(i + 1);
            }
        }
        else _ackedSpans.Insert(i, (offset, end));
    }

    private bool IsAcked(long offset, int length)
    {
        long end = offset + length;
        // A range counts as acknowledged only if the prefix or a single span covers all of it.
        if (end <= _ackedPrefix) return true;
        foreach (var (start, stop) in _ackedSpans)
            if (offset >= start && end <= stop) return true;
        return false;
    }

    // ----- Rate control -----------------------------------------------------
    // BBR-shaped: estimate the achieved delivery rate once per epoch and cycle
    // the sending rate around it.
    private void EpochUpdate(long now)
    {
        // An epoch lasts one smoothed RTT, but at least 20 ms, and ends only when an ack arrives.
        long epochUs = Math.Max(20_000, (long)_srttUs);
        if (now - _epochStartUs < epochUs) return;

        double seconds = (now - _epochStartUs) / 1e6;
        // Example: 300,000 bytes acked over 0.03 s gives 10,000,000 B/s.
        double deliveryRate = _epochAcked / seconds;
        double lossRate = (double)_epochLost / Math.Max(1, _epochAckedPackets + _epochLost);
        double meanRtt = _epochRttCount > 0 ? _epochRttSum / _epochRttCount : _srttUs;
        // Bloat means the mean RTT in the epoch exceeded 1.5 times the minimum plus 10 ms. For
        // example, with a 20 ms minimum it must exceed 40 ms.
        bool rttBloat = _minRttUs != long.MaxValue && meanRtt > 1.5 * _minRttUs + 10_000;
        // An epoch counts as application-limited when less than half of what the current rate
        // allows was sent.
        bool applicationLimited = _epochSent < 0.5 * _rate * seconds;

        // An epoch that delivered little because the application had nothing
        // to send does not count against bandwidth already known.
        if (!applicationLimited || deliveryRate > _bestDelivery)
            _deliveries.Enqueue((now, deliveryRate));
        while (_deliveries.Count > 0 && now - _deliveries.Peek().Time > 6_000_000)
            _deliveries.Dequeue();
        _bestDelivery = _deliveries.Count == 0 ? 0 : _deliveries.Max(d => d.RateBytes);

        if (_startup)
        {
            if (!applicationLimited)
            {
                // Startup ends when delivery fails three times to grow by 25 %, or when two epochs
                // in a row show bloat or more than 20 % loss.
                if (deliveryRate >= _fullBwCandidate * 1.25)
                {
                    _fullBwCandidate = deliveryRate;
                    _fullBwCount = 0;
                }
                else _fullBwCount++;
                _bloatCount = rttBloat || lossRate > 0.2 ? _bloatCount + 1 : 0;
                if (_fullBwCount >= 3 || _bloatCount >= 2)
                { _startup = false; _cycleIndex = 0; }
            }
            // During startup the rate never drops, and it follows twice the best delivery rate
            // seen.
            _rate = Math.Clamp(Math.Max(_rate, 2 * _bestDelivery), MinRateBytesPerSecond, MaxRateBytesPerSecond);
        }
        else
        {
            double gain = Cycle[_cycleIndex];
            _cycleIndex = (_cycleIndex + 1) % Cycle.Length;
            // Loss or a standing queue argues against filling more of the path.
            if (lossRate > 0.2) gain = Math.Min(gain, 0.7);
            else if (rttBloat && gain > 1) gain = 1.0;
            // After startup, the rate is the best delivery rate over the last 6 s times the cycle
            // gain. It is clamped between 1 and 480 Mbit.
            double bandwidth = Math.Max(_bestDelivery, MinRateBytesPerSecond);
            _rate = Math.Clamp(bandwidth * gain, MinRateBytesPerSecond, MaxRateBytesPerSecond);
        }

        _epochStartUs = now;
        _epochAcked = 0;
        _epochSent = 0;
        _epochAckedPackets = 0;
        _epochLost = 0;
        _epochRttCount = 0;
        _epochRttSum = 0;
    }

    /// <summary>
    /// Node links the packet to its own entry in _sentOrder, so acks and losses can remove it from
    /// that list directly.
    /// </summary>
    private sealed class SentPacket
    {
        public uint Number;
        public long SentUs, Offset;
        public int Size;
        public int Length;
        public LinkedListNode<SentPacket>? Node;
    }

    // Sent but not yet acknowledged data, kept by offset rather than as the
    // packets it was sent in, so retransmissions can be different sizes.
    private sealed class StreamBuffer
    {
        /// <summary>
        /// Blocks hold 64 KiB each, and Start is the stream offset of their first byte.
        /// </summary>
        private sealed class Block
        {
            public long Start;
            public int Length;
            public byte[] Data = new byte[64 * 1024];
        }
        private readonly LinkedList<Block> _blocks = new();

        /// <summary>
        /// Offsets are taken to continue right after the previous append. Only a new block takes
        /// its Start from them.
        /// </summary>
        public void Append(long offset, ReadOnlySpan<byte> data)
        {
            while (!data.IsEmpty)
            {
                var block = _blocks.Last?.Value;
                if (block == null || block.Length == block.Data.Length)
                {
                    block = new Block { Start = offset };
                    _blocks.AddLast(block);
                }
                int take = Math.Min(data.Length, block.Data.Length - block.Length);
                data[..take].CopyTo(block.Data.AsSpan(block.Length));
                block.Length += take;
                data = data[take..];
                offset += take;
            }
        }

        /// <summary>
        /// Copies into the span starting at offset, walking from the first block. Blocks that end
        /// before the wanted offset are skipped.
        /// </summary>
        public void Read(long offset, Span<byte> into)
        {
            int filled = 0;
            var node = _blocks.First;
            while (node != null && filled < into.Length)
            {
                var block = node.Value;
                long wanted = offset + filled;
                if (wanted < block.Start + block.Length)
                {
                    int skip = (int)(wanted - block.Start);
                    int take = Math.Min(block.Length - skip, into.Length - filled);
                    block.Data.AsSpan(skip, take).CopyTo(into[filled..]);
                    filled += take;
                }
                node = node.Next;
            }
        }

        public void Discard(long upTo)
        {
            // The last block is kept even if fully acknowledged, because Append keeps filling it.
            while (_blocks.First is { } first && first.Value.Start + first.Value.Length <= upTo)
            {
                if (_blocks.Count == 1) break;
                _blocks.RemoveFirst();
            }
        }
    }
}
