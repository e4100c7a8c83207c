/*
 * Opens a WebRTC data channel to another PC of the account through signalling calls, then carries
 * HTTP requests over it as small frames. ConnectAsync invites a session, signs and sends the
 * offer, and polls for the other PC's answer and candidates until the channel opens or time runs
 * out; the session is then closed either way. Each request gets an Exchange under a fresh id in a
 * shared dictionary. OnMessage routes incoming frames to it by that id, and the request body is
 * sent only as fast as the other side grants credit. The response body is read through BodyStream,
 * which grants window back, and Fail or Dispose ends every pending exchange at once.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using static FileSyncClient.Services.RtcTunnel;   // its frame types and WindowBytes: the frames are RtcTunnel's

namespace FileSyncClient.Services.Replica;

/// <summary>
/// A link to another PC of the account that is not on this network, made the way a phone reaches
/// a PC away from home: through the website's signalling, a WebRTC data channel (<see
/// cref="NativePeer"/>) that the other PC's <see cref="RtcHost"/> answers, and the frames its
/// <see cref="RtcTunnel"/> replays to its own local server. This PC takes the phone's part: it
/// signs the offer with its device key (the other PC knows it as a peer), and takes only an answer
/// signed by the key the other PC was paired with.
/// </summary>
/// <remarks>
/// The signalling calls, each a body for <c>signal</c>: <c>invite</c> opens a session and gives the
/// ICE servers; <c>offer</c> hands over this PC's signed offer; <c>candidate</c> hands over one of
/// this PC's candidates; <c>candidates</c> (after the highest id seen) gives the other PC's
/// candidates and, once there, its signed <c>answer</c>; <c>close</c> ends the session.
/// </remarks>
public sealed class PcRtcLink : IDisposable
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes: SendAsync holds a frame back, polling every 2 ms, while
    /// the channel already buffers more than this.
    /// </summary>
    private const long SendQueueLimit = 4 << 20;

    private readonly NativePeer _peer;
    private readonly NativeChannel _channel;
    /// <summary>
    /// Requests add and remove entries while OnMessage and Fail read them from channel callbacks,
    /// so every access locks on the dictionary itself.
    /// </summary>
    private readonly Dictionary<int, Exchange> _exchanges = new();
    /// <summary>
    /// Advanced only by Interlocked.Increment, so concurrent requests get distinct ids, the first
    /// being 1.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Set by Fail and read by senders and credit waiters on other threads, which then stop with an
    /// IOException.
    /// </summary>
    private volatile bool _closed;

    /// <summary>Sends HTTP requests to the other PC's local server over this link.</summary>
    public HttpMessageHandler Handler { get; }

    private PcRtcLink(NativePeer peer, NativeChannel channel)
    {
        _peer = peer;
        _channel = channel;
        Handler = new TunnelHandler(this);
        // Subscribing Closed to Fail means a channel that drops wakes and fails every pending
        // request instead of leaving it waiting.
        channel.Message += OnMessage;
        channel.Closed += Fail;
    }

    /// <summary>
    /// Null when no link opened within <paramref name="timeout"/>, the answer was not signed by the
    /// other PC, or this PC cannot run WebRTC at all.
    /// </summary>
    public static async Task<PcRtcLink?> ConnectAsync(Func<object, Task<JsonElement>> signal, long deviceId, ECDsa ecdsa,
        long serverId, string publicKey, TimeSpan timeout, Action<string> log)
    {
        using var serverKey = ECDsa.Create();
        // A key that is not base64 SubjectPublicKeyInfo ends the attempt before any signalling
        // happens.
        try { serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _); }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { log("the other PC's key cannot be read"); return null; }

        // The deadline is fixed before the invite, so signalling time counts against the timeout.
        var deadline = DateTime.UtcNow + timeout;
        var open = await signal(new { action = "invite" });
        var session = open.GetProperty("session").GetInt64();
        var ice = RtcHost.IceServers(open);

        NativePeer peer;
        NativeChannel channel;
        // Where the native library cannot be loaded there is no internet route.
        try
        {
            peer = new NativePeer(ice);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException or InvalidOperationException)
        {
            log("WebRTC cannot run on this PC: " + ex.Message);
            // The invited session is closed before giving up, so the other side does not keep it
            // open.
            await Close(signal, session);
            return null;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that sets the result, which here is a peer callback.
        var offer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.LocalDescription += (sdp, type) => { if (type is "offer") offer.TrySetResult(sdp); };
        peer.LocalCandidate += (candidate, mid) =>
        {
            // A leading "a=" is stripped, so "a=candidate:1 1 UDP ..." is sent as "candidate:1 1
            // UDP ...", wrapped in JSON with its mid and line index 0.
            var text = JsonSerializer.Serialize(new { candidate = candidate.StartsWith("a=") ? candidate[2..] : candidate, sdpMid = mid, sdpMLineIndex = 0 });
            // Fire and forget: the empty continuation observes any failure of the send, so one
            // lost candidate does not throw anywhere.
            _ = signal(new { action = "candidate", session, candidate = text }).ContinueWith(_ => { }, TaskScheduler.Default);
        };
        peer.StateChanged += state => log($"link to PC {serverId}: {state}");
        // Decides in the finally block whether the peer is disposed: only a link that is handed
        // back keeps it.
        var linked = false;
        try
        {
            // Creating the channel starts the negotiation: the offer follows by itself.
            channel = peer.CreateChannel("tunnel");
            channel.Opened += () => opened.TrySetResult();

            // The offer gets its own 10 s limit; a TimeoutException from here still passes through
            // the finally, which disposes the peer and closes the session.
            var offerSdp = await offer.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var sig = Convert.ToBase64String(ecdsa.SignData(RtcHost.OfferText(serverId, offerSdp), HashAlgorithmName.SHA256));
            await signal(new { action = "offer", session, sdp = offerSdp, sig });

            // The highest candidate id taken so far; each poll asks only for later ones, so no
            // candidate is added twice.
            long after = 0;
            var answered = false;
            // Each round polls once and then waits up to 700 ms, returning early as soon as the
            // channel opens.
            while (!opened.Task.IsCompleted && DateTime.UtcNow < deadline)
            {
                var r = await signal(new { action = "candidates", session, after });
                // The answer is checked and set only once; it may still be present in later polls
                // and is then ignored.
                if (!answered && r.TryGetProperty("answer", out var answer) && answer.ValueKind == JsonValueKind.Object)
                {
                    var answerSdp = answer.GetProperty("sdp").GetString() ?? "";
                    bool verified;
                    // Checked against the key the other PC was paired with; a signature that is
                    // not base64 counts as unsigned, and the finally block still disposes the peer
                    // and closes the session.
                    try { verified = serverKey.VerifyData(RtcHost.AnswerText(session, deviceId, answerSdp), Convert.FromBase64String(answer.GetProperty("sig").GetString() ?? ""), HashAlgorithmName.SHA256); }
                    catch (FormatException) { verified = false; }
                    if (!verified)
                    {
                        log($"link to PC {serverId}: the answer is not signed by that PC");
                        return null;
                    }
                    peer.SetRemoteDescription(answerSdp, "answer");
                    answered = true;
                }
                // The other PC's candidates are taken only once its answer is set; until then they wait there.
                if (answered && r.TryGetProperty("candidates", out var list))
                    foreach (var item in list.EnumerateArray())
                    {
                        after = Math.Max(after, item.GetProperty("id").GetInt64());
                        // Each candidate is itself a JSON string; a missing sdpMid falls back to
                        // "0", and an empty candidate line is skipped.
                        var c = JsonSerializer.Deserialize<JsonElement>(item.GetProperty("candidate").GetString() ?? "{}");
                        var line = c.GetProperty("candidate").GetString();
                        if (!string.IsNullOrEmpty(line)) peer.AddRemoteCandidate(line, c.TryGetProperty("sdpMid", out var m) ? m.GetString() ?? "0" : "0");
                    }
                await Task.WhenAny(opened.Task, Task.Delay(700));
            }
            if (!opened.Task.IsCompleted)
            {
                log($"link to PC {serverId}: no direct connection within {timeout.TotalSeconds:0} s");
                return null;
            }
            // Set just before returning so the finally keeps the peer; the session is closed in
            // both cases, since signalling is needed only until the channel opens.
            linked = true;
            return new PcRtcLink(peer, channel);
        }
        finally
        {
            if (!linked) peer.Dispose();
            await Close(signal, session);
        }
    }

    private static async Task Close(Func<object, Task<JsonElement>> signal, long session)
    {
        // Errors are swallowed so that a failed close never replaces the result or exception of
        // the caller.
        try { await signal(new { action = "close", session }); }
        catch (Exception) { }
    }

    // One request and its answer on the link.
    private sealed class Exchange
    {
        /// <summary>
        /// Completes once, with the response head from a ResHead frame or with an IOException on
        /// Cancel or link failure.
        /// </summary>
        public readonly TaskCompletionSource<JsonElement> Head = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Unbounded because the other PC sends no more than the window this side grants, which
        /// bounds what can pile up here.
        /// </summary>
        public readonly Channel<byte[]> Body = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// Released on every credit grant and on Fail, waking the body sender so it checks Credit
        /// and _closed again.
        /// </summary>
        public readonly SemaphoreSlim CreditChanged = new(0);
        /// <summary>
        /// Request body bytes this PC may still send; it starts at 0, so no body leaves before the
        /// first WinReq grant.
        /// </summary>
        public long Credit;
    }

    private void OnMessage(byte[] data)
    {
        // A frame is one type byte, a 4-byte big-endian id, then the payload; shorter frames and
        // frames for ids no longer registered are dropped.
        if (data.Length < 5) return;
        var type = data[0];
        var id = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1, 4));
        Exchange? x;
        lock (_exchanges) _exchanges.TryGetValue(id, out x);
        if (x == null) return;
        switch (type)
        {
            case ResHead:
                // Clone gives an element that does not depend on the parsed document, so it stays
                // valid after this handler returns.
                try { x.Head.TrySetResult(JsonDocument.Parse(data.AsMemory(5)).RootElement.Clone()); }
                catch (JsonException ex) { x.Head.TrySetException(new IOException("The other PC sent a head that could not be read.", ex)); }
                break;
            case ResBody:
                // The range makes a new array of the payload alone, so the channel's buffer is not
                // kept.
                x.Body.Writer.TryWrite(data[5..]);
                break;
            case ResEnd:
                x.Body.Writer.TryComplete();
                break;
            case Cancel:
                x.Head.TrySetException(new IOException("The other PC ended the answer."));
                x.Body.Writer.TryComplete(new IOException("The other PC ended the answer."));
                break;
            case WinReq when data.Length >= 9:
                // The grant is a 4-byte big-endian unsigned count after the id: a grant of 65536
                // raises Credit by 65536.
                Interlocked.Add(ref x.Credit, BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(5, 4)));
                x.CreditChanged.Release();
                break;
        }
    }

    /// <summary>
    /// Marks the link closed and fails every pending exchange, both heads and bodies, so readers
    /// and writers waiting on any of them end with an IOException.
    /// </summary>
    private void Fail()
    {
        _closed = true;
        lock (_exchanges)
            foreach (var x in _exchanges.Values)
            {
                x.Head.TrySetException(new IOException("The link to the other PC closed."));
                x.Body.Writer.TryComplete(new IOException("The link to the other PC closed."));
                x.CreditChanged.Release();
            }
    }

    private async Task SendAsync(byte type, int id, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // A 3-byte payload makes an 8-byte frame: the type, the id, then the payload.
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1, 4), id);
        payload.CopyTo(frame.AsMemory(5));
        while (_channel.BufferedAmount > SendQueueLimit)
        {
            if (!_channel.IsOpen) throw new IOException("The link to the other PC closed.");
            await Task.Delay(2, ct);
        }
        // Send returning false counts as a closed link, as does a Fail that came while waiting.
        if (_closed || !_channel.Send(frame)) throw new IOException("The link to the other PC closed.");
    }

    private async Task<HttpResponseMessage> ExchangeAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var x = new Exchange();
        // Registered before the head goes out, so answer frames that come back quickly already
        // find their exchange.
        lock (_exchanges) _exchanges[id] = x;
        var done = false;
        try
        {
            var headers = new Dictionary<string, string>();
            foreach (var h in request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                headers[h.Key] = string.Join(", ", h.Value);
            await SendAsync(ReqHead, id, JsonSerializer.SerializeToUtf8Bytes(new
            {
                method = request.Method.Method,
                target = request.RequestUri!.PathAndQuery,
                headers,
                body = request.Content != null,
            }), ct);
            if (request.Content != null)
            {
                // The body goes only as far as the other PC has opened its window.
                await using var body = await request.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[RtcTunnel.ChunkSize];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    var offset = 0;
                    while (offset < read)
                    {
                        while (Interlocked.Read(ref x.Credit) <= 0)
                        {
                            if (_closed) throw new IOException("The link to the other PC closed.");
                            await x.CreditChanged.WaitAsync(ct);
                        }
                        // With 1000 bytes of credit and 3000 read, 1000 bytes are sent, then the
                        // loop waits for more credit before sending the remaining 2000.
                        var allowed = (int)Math.Min(Interlocked.Read(ref x.Credit), read - offset);
                        Interlocked.Add(ref x.Credit, -allowed);
                        await SendAsync(ReqBody, id, buffer.AsMemory(offset, allowed), ct);
                        offset += allowed;
                    }
                }
                // Sent only when there is a body; the head's body flag already told the other PC
                // whether to wait for one.
                await SendAsync(ReqEnd, id, default, ct);
            }

            // The head is awaited only after the whole body has gone out.
            var head = await x.Head.Task.WaitAsync(ct);
            var response = new HttpResponseMessage((HttpStatusCode)head.GetProperty("status").GetInt32())
            {
                RequestMessage = request,
                Content = new StreamContent(new BodyStream(this, id, x)),
            };
            if (head.TryGetProperty("headers", out var hs))
                foreach (var h in hs.EnumerateObject())
                    if (!response.Headers.TryAddWithoutValidation(h.Name, h.Value.GetString()))
                        response.Content.Headers.TryAddWithoutValidation(h.Name, h.Value.GetString());
            done = true;
            return response;
        }
        finally
        {
            // On an exception or cancellation the exchange is dropped, and the other PC is told by
            // a best-effort Cancel that the answer is no longer wanted.
            if (!done)
            {
                lock (_exchanges) _exchanges.Remove(id);
                try { await SendAsync(Cancel, id, default, CancellationToken.None); } catch (Exception) { }
            }
        }
    }

    // The answer's body as it arrives, handing the other PC more window as it is read.
    private sealed class BodyStream(PcRtcLink link, int id, Exchange x) : Stream
    {
        /// <summary>
        /// The chunk being read and the position in it; the empty start makes the first read fetch
        /// a chunk.
        /// </summary>
        private byte[] _chunk = [];
        private int _at;
        /// <summary>
        /// Bytes read since window was last granted back to the other PC.
        /// </summary>
        private int _unacked;
        private bool _ended;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // Loops past empty chunks; WaitToReadAsync returns false once ResEnd completes the
            // body, and throws the IOException after Cancel or link failure.
            while (_at >= _chunk.Length)
            {
                if (_ended || !await x.Body.Reader.WaitToReadAsync(ct)) { _ended = true; return 0; }
                if (x.Body.Reader.TryRead(out var next)) { _chunk = next; _at = 0; }
            }
            var n = Math.Min(buffer.Length, _chunk.Length - _at);
            _chunk.AsMemory(_at, n).CopyTo(buffer);
            _at += n;
            _unacked += n;
            // Window is granted back in batches of at least a quarter of WindowSize rather than
            // per read, which keeps frame traffic down.
            if (_unacked >= RtcTunnel.WindowSize / 4)
            {
                await link.SendAsync(WinRes, id, WindowBytes(_unacked), ct);
                _unacked = 0;
            }
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (link._exchanges) link._exchanges.Remove(id);
                // Cancel is sent only when the body was not read to its end, telling the other PC
                // to stop sending; failures are ignored.
                if (!_ended) _ = link.SendAsync(Cancel, id, default, CancellationToken.None).ContinueWith(_ => { }, TaskScheduler.Default);
            }
            base.Dispose(disposing);
        }
    }

    private sealed class TunnelHandler(PcRtcLink link) : HttpMessageHandler
    {
        /// <summary>
        /// Every request sent through Handler becomes one exchange on this link.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => link.ExchangeAsync(request, ct);
    }

    public void Dispose()
    {
        // Fail runs first, so pending requests end with an IOException before the peer is
        // disposed.
        Fail();
        _peer.Dispose();
    }
}
