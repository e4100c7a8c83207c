/*
 * Measures UDP reachability and throughput between this machine and a peer over one dedicated
 * socket, and also times a bulk transfer over the FSU transport on that same socket. NetBenchHost
 * keeps a single current NetBench. PrepareAsync creates it and asks two STUN servers for its
 * public mapping, Run starts the paced UDP test against the peer, RunFsu starts the transfer test,
 * and Result is read for progress. Within a UDP run, each side punches until a packet carrying
 * this run's nonce arrives. A background Receiver then counts data per step while SendSteps floods
 * each planned rate in turn, and the caller decides which side sends first. Results land in
 * BenchReport and FsuBenchReport, whose Done flags are set only after their other fields.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using FileSyncClient.Services.Fsu;

namespace FileSyncClient.Services;

/// <summary>
/// How fast the paths to the phone really are, measured with plain UDP floods at stepped
/// rates over a socket of its own. Each side counts what it sent and what arrived, so loss
/// and throughput at each rate are numbers rather than inferences.
/// </summary>
public sealed class NetBench : IDisposable
{
    /// <summary>
    /// Type byte at offset 4 of every bench datagram: Punch opens the path, Data carries a counted
    /// packet, and End tells the receiver the sender has finished.
    /// </summary>
    public const byte Punch = 1, Data = 2, End = 3; // packet types
    /// <summary>
    /// 23 bytes: 'FSB1' at 0–3, type at 4, the 8-byte nonce at 5–12, a 2-byte step at 13–14 and a
    /// 4-byte sequence at 15–18, with the rest unused. Valid rejects anything shorter, so a plan's
    /// Size must be at least this for its data packets to be counted.
    /// </summary>
    private const int HeaderSize = 4 + 1 + 8 + 10;  // magic, type, nonce, then step, seq and spare room
    private readonly Socket _socket;
    /// <summary>
    /// Identifies the run: datagrams whose bytes 5–12 differ from it are ignored by Valid, so an
    /// unrelated sender on the same port cannot feed the counts. The peer receives it, in base64,
    /// from PrepareAsync's result.
    /// </summary>
    private readonly byte[] _nonce;
    public byte[] Nonce => _nonce;
    /// <summary>The local endpoint of the test socket.</summary>
    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;
    /// <summary>
    /// Exposed so RunFsu can run its transport over the same bound port, and thus the same NAT
    /// mapping that STUN discovered.
    /// </summary>
    public Socket Socket => _socket;
    public BenchReport Report { get; } = new();
    /// <summary>The result of the transfer test over the transport.</summary>
    public FsuBenchReport Fsu { get; } = new();

    /// <summary>
    /// A supplied nonce must hold at least 8 bytes, because Fill copies exactly 8 from it.
    /// </summary>
    public NetBench(byte[]? nonce = null, IPAddress? bind = null)
    {
        _nonce = nonce ?? RandomNumberGenerator.GetBytes(8);
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the OS choose. Every later STUN query, punch and flood goes through this one
        // port, so the discovered public address is the one the peer must target.
        _socket.Bind(new IPEndPoint(bind ?? IPAddress.Any, 0));
        // 4 MiB of receive buffer lets bursts at the highest rates queue while the receiver thread
        // catches up, instead of being dropped before they are counted.
        _socket.ReceiveBufferSize = 4 << 20;
        _socket.SendBufferSize = 1 << 20;
    }

    public void Dispose() => _socket.Dispose();

    // ---------- discovery ------------------------------------------------

    /// <summary>
    /// Asks two STUN servers, from this very socket, which public address they see.
    /// </summary>
    public async Task<(IPEndPoint? first, IPEndPoint? second)> DiscoverAsync()
    {
        // The two servers are queried one after the other from the same socket; comparing their
        // mapped ports is how PrepareAsync tells whether the NAT keeps one mapping per socket.
        var a = await StunAsync("stun.l.google.com", 19302);
        var b = await StunAsync("stun1.l.google.com", 19302);
        return (a, b);
    }

    private async Task<IPEndPoint?> StunAsync(string host, int port)
    {
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            // Only an IPv4 server can be used, since the socket is InterNetwork; if there is none,
            // the result is null.
            var server = addrs.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (server is null) return null;
            // Builds a 20-byte Binding request with no attributes: type 0x0001 in bytes 0–1,
            // length 0, the STUN magic cookie in bytes 4–7, and a random 12-byte transaction id
            // that ParseStun later requires the answer to echo.
            var request = new byte[20];
            request[1] = 0x01;
            request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;
            RandomNumberGenerator.Fill(request.AsSpan(8, 12));
            var buf = new byte[512];
            // Allows up to three tries of 700 ms each. An unrelated datagram or a timeout leads to
            // a resend, and after the third failure the result is null.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                _socket.SendTo(request, new IPEndPoint(server, port));
                _socket.ReceiveTimeout = 700;
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    // The blocking ReceiveFrom runs on a pool thread so the caller's await does
                    // not block; ReceiveTimeout turns silence into a SocketException.
                    int n = await Task.Run(() => _socket.ReceiveFrom(buf, ref from));
                    var res = ParseStun(buf.AsSpan(0, n), request.AsSpan(8, 12));
                    if (res is not null) return res;
                }
                catch (SocketException) { }
            }
        }
        catch (Exception) { }
        // Reached after three failed tries or after any exception, including a DNS failure.
        return null;
    }

    public static IPEndPoint? ParseStun(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> transaction)
    {
        // Accepts only a Binding success response (0x0101) that is at least a header long and
        // whose transaction id matches the request.
        if (packet.Length < 20 || packet[0] != 0x01 || packet[1] != 0x01 || !packet.Slice(8, 12).SequenceEqual(transaction))
            return null;
        int i = 20;
        // Walks the attributes after the 20-byte header, each made of a 2-byte type, a 2-byte
        // length and a value; a value that runs past the packet ends the walk.
        while (i + 4 <= packet.Length)
        {
            int type = (packet[i] << 8) | packet[i + 1];
            int len = (packet[i + 2] << 8) | packet[i + 3];
            int v = i + 4;
            if (v + len > packet.Length) break;
            // Takes the first XOR-MAPPED-ADDRESS (0x0020) or MAPPED-ADDRESS (0x0001) with the IPv4
            // family, whichever comes first, and skips IPv6 entries.
            if ((type == 0x0020 || type == 0x0001) && len >= 8 && packet[v + 1] == 0x01)
            {
                int port = (packet[v + 2] << 8) | packet[v + 3];
                var ip = packet.Slice(v + 4, 4).ToArray();
                if (type == 0x0020)
                {
                    // XOR-mapped values are masked by the magic cookie: the port by its top 16
                    // bits and the address by all four bytes. For example, a wire port of 0x3B73
                    // gives 0x3B73 ^ 0x2112 = 0x1A61, which is port 6753.
                    port ^= 0x2112;
                    ip[0] ^= 0x21; ip[1] ^= 0x12; ip[2] ^= 0xA4; ip[3] ^= 0x42;
                }
                return new IPEndPoint(new IPAddress(ip), port);
            }
            // Values are padded to 4-byte boundaries, so a 5-byte value still advances 8 bytes and
            // a 12-byte one advances 12.
            i = v + ((len + 3) & ~3);
        }
        return null;
    }

    // ---------- the test --------------------------------------------------

    /// <summary>
    /// Runs this side's half: receives what the peer sends first, then sends, and reports both.
    /// </summary>
    public Task RunResponderAsync(IPEndPoint peer, BenchPlan plan, CancellationToken ct)
        => Task.Factory.StartNew(() => Run(peer, plan, sendFirst: false, ct), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Runs the same test as the responder but sends its steps first. The two sides must take
    /// opposite roles, so that one is receiving while the other floods.
    /// </summary>
    public Task RunInitiatorAsync(IPEndPoint peer, BenchPlan plan, CancellationToken ct)
        => Task.Factory.StartNew(() => Run(peer, plan, sendFirst: true, ct), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private void Run(IPEndPoint peer, BenchPlan plan, bool sendFirst, CancellationToken ct)
    {
        // Declared outside the try so the finally can stop the receiver and copy its counts even
        // when punching, sending or waiting fails.
        Receiver? receiver = null;
        try
        {
            Report.Phase = "connecting";
            // Both sides send to each other, so the chain is primed before either reads.
            var to = PunchThrough(peer, ct);
            if (to is null) { Report.Error = "The other side could not be reached (its NAT did not let packets through within 15 s)."; return; }
            Report.Peer = to.ToString();

            // Started after punching, since both read the same socket, and before either role
            // sends, so it is already reading when the peer's data arrives.
            receiver = new Receiver(this, plan, ct);
            receiver.Start();

            if (sendFirst)
            {
                Report.Phase = "sending";
                SendSteps(to, plan, ct);
                Report.Phase = "receiving";
                // The wait is capped at the plan's total step time plus 30 s; for the standard
                // plan that is 12 × 2000 + 30000 = 54000 ms. The receiver usually ends it earlier
                // on End or silence, and cancellation throws into the catch below.
                receiver.WaitDone(TimeSpan.FromMilliseconds((long)plan.RatesKbps.Length * plan.StepMs + 30000), ct);
            }
            else
            {
                // Waits for the peer's whole flood first and only then sends, so the two floods do
                // not overlap.
                Report.Phase = "receiving";
                receiver.WaitDone(TimeSpan.FromMilliseconds((long)plan.RatesKbps.Length * plan.StepMs + 30000), ct);
                Report.Phase = "sending";
                SendSteps(to, plan, ct);
            }
        }
        catch (OperationCanceledException) { Report.Error = "Stopped."; }
        catch (Exception ex) { Report.Error = ex.Message; }
        finally
        {
            // Joins the receiver thread for up to 2 s before reading its arrays, so its counts are
            // settled before they are copied.
            receiver?.Stop();
            if (receiver is not null)
                foreach (var s in receiver.Results()) Report.Received.Add(s);
            Report.Phase = "done";
            // Set last, after Received is filled, so a reader that sees Done also sees the final
            // lists.
            Report.Done = true;
        }
    }

    /// <summary>
    /// Sends punches for up to 15 s until a valid packet of this run arrives, then answers
    /// at the address it really came from.
    /// </summary>
    private IPEndPoint? PunchThrough(IPEndPoint peer, CancellationToken ct)
    {
        var p = new byte[HeaderSize];
        var buf = new byte[2048];
        var until = DateTime.UtcNow.AddSeconds(15);
        // The short timeout makes the loop resend a punch about every 150 ms while nothing
        // arrives.
        _socket.ReceiveTimeout = 150;
        while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
        {
            Fill(p, Punch, 0, 0);
            try { _socket.SendTo(p, peer); } catch (SocketException) { }
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = _socket.ReceiveFrom(buf, ref from);
                // Any packet carrying this run's nonce counts, whether a punch or already data.
                // Its source becomes the target even if it differs from the given address, as
                // happens when a NAT remaps the port.
                if (Valid(buf, n, out _, out _, out _))
                {
                    var actual = (IPEndPoint)from;
                    // Answer from the address the packet really came from, several times over.
                    for (int i = 0; i < 3; i++) { Fill(p, Punch, 0, 0); _socket.SendTo(p, actual); }
                    return actual;
                }
            }
            catch (SocketException) { }
        }
        // Returned after 15 s or on cancellation; Run turns null into its unreachable-peer error.
        return null;
    }

    /// <summary>
    /// Sends each rate of the plan for its step, counting every packet, so a lost packet is
    /// a number the other side can subtract.
    /// </summary>
    private void SendSteps(IPEndPoint to, BenchPlan plan, CancellationToken ct)
    {
        // One buffer is reused for every packet. Only its header is rewritten, and the payload
        // bytes after it stay zero.
        var packet = new byte[plan.Size];
        for (int step = 0; step < plan.RatesKbps.Length; step++)
        {
            ct.ThrowIfCancellationRequested();
            // At 1000 kbit/s with 1200-byte packets this is 1,000,000 / 8 / 1200 ≈ 104.2 packets
            // per second, so about 208 packets in a 2000 ms step.
            var rate = plan.RatesKbps[step] * 1000.0 / 8 / plan.Size;   // packets per second at this rate
            long count = 0;
            var sw = Stopwatch.StartNew();
            // One packet per rate-slot, paced against the clock rather than with Sleep(1),
            // which is only a few milliseconds on Windows.
            while (sw.ElapsedMilliseconds < plan.StepMs && !ct.IsCancellationRequested)
            {
                // Counts how many packets should have been sent by now, plus one so the first
                // packet leaves at time zero. A late wake-up sends the whole backlog in one burst,
                // which keeps the step's average rate. At 0.5 s and 104.2 per second, due is 53.
                var due = (long)(sw.Elapsed.TotalSeconds * rate) + 1;
                while (count < due)
                {
                    Fill(packet, Data, step, (uint)count);
                    // A failed send is still counted, so the sequence numbers keep their gaps and
                    // loss is measured against what was attempted.
                    try { _socket.SendTo(packet, to); } catch (SocketException) { }
                    count++;
                }
                // Spins briefly instead of sleeping, so pacing stays finer than the timer
                // resolution.
                Thread.SpinWait(300);
            }
            // Records the throughput offered by this side as packets times size over the step's
            // measured time, e.g. 208 × 1200 × 8 / 2.0 s ≈ 1.0 Mbit/s. The 0.001 s floor avoids
            // dividing by zero.
            Report.Sent.Add(new BenchStep { RateKbps = plan.RatesKbps[step], Packets = count, Bytes = count * plan.Size, Mbps = count * plan.Size * 8.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1e6 });
        }
        // End, several times, so the other side stops waiting.
        var end = new byte[HeaderSize];
        // Six End datagrams go out 40 ms apart; the receiver acts on the first one that arrives
        // after data.
        for (int i = 0; i < 6; i++) { Fill(end, End, 0, 0); try { _socket.SendTo(end, to); } catch (SocketException) { } Thread.Sleep(40); }
    }

    /// <summary>
    /// Writes the header in big-endian order. The step keeps only its low 16 bits, and Valid reads
    /// it back the same way.
    /// </summary>
    private void Fill(byte[] buffer, byte type, int step, uint seq)
    {
        buffer[0] = (byte)'F'; buffer[1] = (byte)'S'; buffer[2] = (byte)'B'; buffer[3] = (byte)'1';
        buffer[4] = type;
        Array.Copy(_nonce, 0, buffer, 5, 8);
        buffer[13] = (byte)(step >> 8); buffer[14] = (byte)step;
        buffer[15] = (byte)(seq >> 24); buffer[16] = (byte)(seq >> 16); buffer[17] = (byte)(seq >> 8); buffer[18] = (byte)seq;
    }

    private bool Valid(byte[] buffer, int n, out byte type, out int step, out uint seq)
    {
        type = 0; step = 0; seq = 0;
        if (n < HeaderSize || buffer[0] != 'F' || buffer[1] != 'S' || buffer[2] != 'B' || buffer[3] != '1') return false;
        // Bytes 5–12 must equal this run's nonce; this is the check that filters out other runs on
        // the same port.
        for (int i = 0; i < 8; i++) if (buffer[5 + i] != _nonce[i]) return false;
        type = buffer[4];
        step = (buffer[13] << 8) | buffer[14];
        seq = (uint)((buffer[15] << 24) | (buffer[16] << 16) | (buffer[17] << 8) | buffer[18]);
        return true;
    }

    private sealed class Receiver
    {
        private readonly NetBench _owner;
        private readonly BenchPlan _plan;
        private readonly CancellationToken _ct;
        private readonly long[] _count, _bytes, _maxSeq, _first, _last;
        /// <summary>
        /// Signalled by the loop when the peer is finished: on End after data, after 4 s of silence
        /// following data, or after 20 s without data counted from the start of WaitDone.
        /// </summary>
        private readonly ManualResetEventSlim _done = new(false);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Volatile because Stop sets it from another thread while Loop reads it on each iteration.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Holds the _clock time in milliseconds of the last data packet, or -1 until one arrives;
        /// read and written through Interlocked.
        /// </summary>
        private long _lastData = -1;
        /// <summary>
        /// Stays at MaxValue until WaitDone runs, which keeps the 20 s no-data rule from firing
        /// while this side is still sending first.
        /// </summary>
        private long _waitFrom = long.MaxValue;
        private Thread? _thread;

        public Receiver(NetBench owner, BenchPlan plan, CancellationToken ct)
        {
            _owner = owner; _plan = plan; _ct = ct;
            _count = new long[plan.RatesKbps.Length];
            _bytes = new long[plan.RatesKbps.Length];
            // Starts at -1 so a step with no packets yields Lost = -1 + 1 - 0 = 0.
            _maxSeq = Enumerable.Repeat(-1L, plan.RatesKbps.Length).ToArray();
            _first = new long[plan.RatesKbps.Length];
            _last = new long[plan.RatesKbps.Length];
        }

        public void Start() { _thread = new Thread(Loop) { IsBackground = true, Name = "bench receiver" }; _thread.Start(); }
        public void Stop() { _stop = true; _thread?.Join(2000); }
        public void WaitDone(TimeSpan limit, CancellationToken token)
        {
            // Starts the no-data clock now rather than at construction, so time spent sending
            // first does not count toward the 20 s.
            Interlocked.Exchange(ref _waitFrom, _clock.ElapsedMilliseconds);
            // A timeout simply returns and Run goes on, while a cancelled token throws
            // OperationCanceledException.
            _done.Wait(limit, token);
        }

        private void Loop()
        {
            var buf = new byte[2048];
            var sock = _owner._socket;
            // The 200 ms timeout turns silence into a SocketException, and that handler is where
            // the idle rules are checked.
            sock.ReceiveTimeout = 200;
            while (!_stop && !_ct.IsCancellationRequested)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = sock.ReceiveFrom(buf, ref from);
                    // Taken right after the receive, so the arrival spread in Results is measured
                    // in Stopwatch ticks rather than milliseconds.
                    long now = _clock.ElapsedTicks;
                    if (!_owner.Valid(buf, n, out var type, out int step, out uint seq)) continue;
                    if (type == End)
                    {
                        // The end datagrams repeat; the first is enough once anything has arrived.
                        if (Interlocked.Read(ref _lastData) >= 0) _done.Set();
                        continue;
                    }
                    // Punches and steps beyond the plan are dropped. The step is never negative,
                    // because Valid builds it from two bytes.
                    if (type != Data || step >= _count.Length) continue;
                    if (_count[step] == 0) _first[step] = now;
                    _last[step] = now;
                    _count[step]++;
                    // Counts the whole datagram, header included, so received Mbps is on the same
                    // basis as the sender's count × Size.
                    _bytes[step] += n;
                    // The highest sequence seen shows how many packets the sender had sent by its
                    // last delivered one, and reordering does not lower it.
                    _maxSeq[step] = Math.Max(_maxSeq[step], seq);
                    Interlocked.Exchange(ref _lastData, _clock.ElapsedMilliseconds);
                }
                catch (SocketException)
                {
                    // Quiet for 4 s after data, or 20 s of waiting without any: the other side is done.
                    long last = Interlocked.Read(ref _lastData);
                    if (last >= 0 && _clock.ElapsedMilliseconds - last > 4000) _done.Set();
                    if (last < 0 && _clock.ElapsedMilliseconds - Interlocked.Read(ref _waitFrom) > 20000) _done.Set();
                }
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>
        /// Lost is the highest sequence plus one minus what arrived: if 207 was the highest and 200
        /// arrived, 8 were lost. Packets sent after the last one to arrive are not counted as lost.
        /// </summary>
        public IEnumerable<BenchStep> Results()
        {
            for (int i = 0; i < _count.Length; i++)
            {
                // The duration runs from the first to the last arrival in the step; with one
                // packet or none it is 0, and Mbps becomes 0.
                var seconds = _count[i] > 1 ? (_last[i] - _first[i]) / (double)Stopwatch.Frequency : 0;
                yield return new BenchStep
                {
                    RateKbps = _plan.RatesKbps[i],
                    Packets = _count[i],
                    Bytes = _bytes[i],
                    Lost = Math.Max(0, _maxSeq[i] + 1 - _count[i]),
                    // Bytes over the real spread, not over the plan, so a stretched step shows.
                    Mbps = seconds > 0 ? _bytes[i] * 8.0 / seconds / 1e6 : 0,
                };
            }
        }
    }
}

public sealed record BenchPlan(int[] RatesKbps, int StepMs, int Size)
{
    /// <summary>
    /// Twelve rates from 1 to 128 Mbit/s, 2000 ms each, with 1200-byte datagrams, so sending takes
    /// about 24 s per side.
    /// </summary>
    public static BenchPlan Standard => new(new[] { 1000, 2000, 4000, 8000, 12000, 16000, 24000, 32000, 48000, 64000, 96000, 128000 }, 2000, 1200);
}

/// <summary>
/// One step of a report. Lost is set only for received steps, so sent steps leave it at 0.
/// </summary>
public sealed class BenchStep
{
    public int RateKbps { get; set; }
    public long Packets { get; set; }
    public long Bytes { get; set; }
    public long Lost { get; set; }
    public double Mbps { get; set; }
}

/// <summary>
/// Written by the run's thread while Result reads it, and Done is the last field written.
/// </summary>
public sealed class BenchReport
{
    public string Phase { get; set; } = "";
    public bool Done { get; set; }
    public string? Error { get; set; }
    public string? Peer { get; set; }
    public List<BenchStep> Received { get; } = new();
    public List<BenchStep> Sent { get; } = new();
}

/// <summary>
/// A real bulk transfer over the transport, in both directions.
/// </summary>
public sealed class FsuBenchReport
{
    /// <summary>Set as soon as the transfer test was started.</summary>
    public bool Started { get; set; }
    public bool Done { get; set; }
    public string? Error { get; set; }
    public double ToPhoneMBps { get; set; }
    public double FromPhoneMBps { get; set; }
    /// <summary>The send rate at the end of all this, and the round trip it converged to.</summary>
    public double RateMbit { get; set; }
    public double RttMs { get; set; }
    public long Lost { get; set; }
    public long Sent { get; set; }
}

/// <summary>
/// Entry points for the page that asks what the two networks really do.
/// </summary>
public static class NetBenchHost
{
    /// <summary>
    /// Guards _current, _cts and _id, so that PrepareAsync, Run and Result always see a matching
    /// set.
    /// </summary>
    private static readonly object Gate = new();
    private static NetBench? _current;
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Holds a 12-hex-character id made by PrepareAsync. Every other entry point returns null
    /// unless given this value, which refuses calls meant for an earlier bench.
    /// </summary>
    private static string _id = "";

    public static async Task<object> PrepareAsync()
    {
        NetBench bench;
        lock (Gate)
        {
            // Replacing the bench cancels and disposes the previous one, so only the latest test
            // socket stays open.
            _cts?.Cancel();
            _current?.Dispose();
            bench = _current = new NetBench();
            // The three-minute limit on the UDP run starts counting here, not when Run is called.
            _cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            _id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        }
        // Discovery runs outside the lock because STUN can take seconds. No first answer gives
        // "unknown", two answers on different ports give "port-changes", and everything else gives
        // "stable", including when only the first server answered.
        var (first, second) = await bench.DiscoverAsync();
        // Two STUN servers that see different ports mean the mapping depends on
        // where you ask.
        var nat = first is null
            ? "unknown"
            : second is not null && first.Port != second.Port ? "port-changes" : "stable";
        AppLog.Info("bench", $"UDP test prepared: public address {first?.ToString() ?? "unknown"} (second server: {second?.ToString() ?? "unknown"}), NAT {nat}");
        // The nonce is returned in base64 so the caller can pass it to the peer, whose datagrams
        // must carry it to pass Valid.
        return new
        {
            id = _id,
            nonce = Convert.ToBase64String(bench.Nonce),
            endpoint = first?.ToString(),
            second = second?.ToString(),
            nat,
        };
    }

    /// <summary>
    /// Starts the responder half with the standard plan and logs the outcome when it ends.
    /// </summary>
    public static object? Run(string id, string peer)
    {
        NetBench bench;
        CancellationToken ct;
        lock (Gate)
        {
            if (id != _id || _current is null || _cts is null) return null;
            bench = _current;
            ct = _cts.Token;
        }
        // Only an IPv4 endpoint is accepted, matching the socket's address family; anything else
        // returns null without starting the test.
        if (!IPEndPoint.TryParse(peer, out var ep) || ep.AddressFamily != AddressFamily.InterNetwork) return null;
        var started = DateTime.UtcNow;
        // Not awaited: the caller gets an immediate answer and follows progress through Result,
        // while the continuation logs the outcome.
        bench.RunResponderAsync(ep, BenchPlan.Standard, ct).ContinueWith(_ =>
        {
            var report = bench.Report;
            AppLog.Info("bench", $"UDP test finished after {(DateTime.UtcNow - started).TotalSeconds:0} s" + (report.Error is not null ? ": " + report.Error : ""));
            // Packets plus Lost is the sender's count up to the last packet seen, so the line
            // reads as lost out of what was sent.
            foreach (var r in report.Received) AppLog.Info("bench", $"  from phone: offered {r.RateKbps / 1000.0:0.#} Mbit/s, received {r.Mbps:0.0} Mbit/s, lost {r.Lost} of {r.Packets + r.Lost} packets");
            foreach (var s in report.Sent) AppLog.Info("bench", $"  to phone:   sent {s.Mbps:0.0} Mbit/s (offered {s.RateKbps / 1000.0:0.#})");
        });
        return new { started = true };
    }

    /// <summary>
    /// Runs a real bulk transfer over the transport in both directions, on the test's own
    /// socket, and fills <see cref="NetBench.Fsu"/> with the result.
    /// </summary>
    public static object? RunFsu(string id, string peer)
    {
        NetBench bench;
        lock (Gate)
        {
            // Unlike Run, this does not take the bench's cancellation token, so the three-minute
            // limit does not cover it.
            if (id != _id || _current is null) return null;
            bench = _current;
        }
        if (!IPEndPoint.TryParse(peer, out var endpoint) || endpoint.AddressFamily != AddressFamily.InterNetwork) return null;

        var report = bench.Fsu;
        report.Started = true;
        Task.Run(() =>
        {
            FsuConnection? connection = null;
            try
            {
                // Keys from the shared nonce. 24 MB each way, measured in both directions
                // rather than assumed equal.
                var (phoneKey, pcKey) = FsuWire.DeriveKeys(SHA256.HashData([.. bench.Nonce, .. "fsu bench"u8]), [1, 2, 3]);
                connection = new FsuConnection(new FsuUdpPort(bench.Socket, endpoint), pcKey, phoneKey, false);
                int received = 0;
                var first = new Stopwatch();
                double receiveSeconds = 0;
                var all = new ManualResetEventSlim();
                connection.Message += m =>
                {
                    if (received == 0) first.Start();
                    // Receive time spans the first message to the 24th, so the first message's own
                    // transfer time is not included.
                    if (Interlocked.Increment(ref received) == 24) { receiveSeconds = first.Elapsed.TotalSeconds; all.Set(); }
                };
                connection.Start();

                // Waits up to 20 s, in 20 ms steps, for the connection to report that it is open.
                var up = Stopwatch.StartNew();
                while (!connection.IsOpen && up.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(20);
                if (!connection.IsOpen) { report.Error = "The phone could not be reached with our own transport."; return; }

                var sw = Stopwatch.StartNew();
                var payload = new byte[1_000_000];
                // Sends 24 payloads of 1,000,000 bytes and holds back while more than 6 MiB is
                // buffered, which keeps the connection's queue bounded.
                for (int i = 0; i < 24; i++)
                {
                    while (connection.BufferedAmount > 6L * 1024 * 1024) Thread.Sleep(1);
                    connection.Send(payload);
                }
                while (connection.BufferedAmount > 0 && sw.Elapsed < TimeSpan.FromSeconds(90)) Thread.Sleep(10);
                // Gives decimal megabytes per second, timed until the send buffer drains or 90 s
                // pass; for example, 24 MB in 12 s gives 2.00.
                report.ToPhoneMBps = 24 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                report.RateMbit = connection.RateMbit;
                report.RttMs = connection.SmoothedRttMs;

                // The phone's part may already have begun while this side was sending; this waits
                // at most 90 s more for the 24th message.
                if (!all.Wait(TimeSpan.FromSeconds(90)))
                    report.Error = "The phone did not send its part.";
                else
                    report.FromPhoneMBps = 24 / Math.Max(0.001, receiveSeconds);
                report.Lost = connection.PacketsLost;
                report.Sent = connection.PacketsSent;
                AppLog.Info("bench", $"our own transport: to phone {report.ToPhoneMBps:0.00} MB/s, from phone {report.FromPhoneMBps:0.00} MB/s, round trip {report.RttMs:0} ms, lost {report.Lost} of {report.Sent}");
                Thread.Sleep(1500);
            }
            catch (Exception ex) { report.Error = ex.Message; }
            finally
            {
                connection?.Close("Closed.");
                // Done last, after the result and the close.
                report.Done = true;
            }
        });
        return new { started = true };
    }

    /// <summary>
    /// Returns a snapshot in which the step lists are copied with ToArray. fsu is the live report
    /// object, whose Done becomes true only after its figures are set.
    /// </summary>
    public static object? Result(string id)
    {
        lock (Gate)
        {
            if (id != _id || _current is null) return null;
            var r = _current.Report;
            return new
            {
                done = r.Done,
                phase = r.Phase,
                error = r.Error,
                peer = r.Peer,
                received = r.Received.ToArray(),
                sent = r.Sent.ToArray(),
                fsu = _current.Fsu,
            };
        }
    }
}
