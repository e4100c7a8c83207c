using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// The desktop's end of the fallback tunnel: it carries whole HTTP exchanges between the phone's
/// browser and the desktop's own listener, over a WebRTC data channel, so one page
/// load costs one setup instead of one per object.
///
/// The phone's single `fetch` body becomes a stream, and three things stop that stream from
/// becoming a hole in the timeouts. A body may take as long as the transfer takes, so the window
/// to the local server is refreshed by every chunk and only ends after two minutes of silence.
/// A response body is offered to no more of the channel than the phone has opened credit for,
/// so the relay between them queues at most a window per stream instead of everything the
/// desktop can read. And a reader that stops reading cancels the stream's request to the server,
/// freeing that server slot.
/// </summary>
public sealed class RtcTunnel : IDisposable
{
    /// <summary>
    /// Each direction starts with 1 MiB (1,048,576 bytes) of credit per stream.
    /// </summary>
    public const int WindowSize = 1 << 20;
    /// <summary>
    /// A frame is one type byte, a 4-byte big-endian stream id, then the payload.
    /// </summary>
    internal const byte ReqHead = 1, ReqBody = 2, ReqEnd = 3, ResHead = 4, ResBody = 5, ResEnd = 6, Cancel = 7, WinReq = 8, WinRes = 9;
    // Small, so a close lands within a chunk; still well under SCTP's message cap.
    public static int ChunkSize = 15 * 1024;

    // Never forward these, in either direction: stale for a re-encoded stream.
    private static readonly HashSet<string> NotForwarded = new(StringComparer.OrdinalIgnoreCase)
    {
        "host", "connection", "transfer-encoding", "keep-alive", "upgrade", "proxy-connection"
    };

    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private readonly Dictionary<int, Stream> _streams = new();
    private readonly CancellationTokenSource _closed = new();

    // What the phone has opened for one stream, and what the body is waiting on.
    private sealed class Stream
    {
        public readonly CancellationTokenSource Cts;
        public readonly System.Threading.Channels.Channel<byte[]> Body =
            System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        public readonly Credit ResponseCredit = new(WindowSize);
        public Stream(CancellationToken parent) => Cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
    }

    // Counting permits, released by the phone's windows. A take of zero waits.
    private sealed class Credit
    {
        private long _left;
        private TaskCompletionSource? _wake;
        private readonly object _lock = new();
        /// <summary>
        /// Credit is permitted to grow above the starting window with each Add.
        /// </summary>
        public Credit(long start) => _left = start;

        public void Add(long n)
        {
            // Every waiter is woken together, and each one loops back to recheck _left.
            lock (_lock) { _left += n; _wake?.TrySetResult(); _wake = null; }
        }

        public async Task<int> TakeAsync(int most, CancellationToken ct)
        {
            while (true)
            {
                Task wait;
                lock (_lock)
                {
                    if (_left > 0)
                    {
                        // This hands out at most what is left. With 4,096 left and a request for
                        // 15,360, it returns 4,096.
                        var use = (int)Math.Min(_left, most);
                        _left -= use;
                        return use;
                    }
                    // Continuations run asynchronously, so a woken waiter never runs inline inside
                    // the thread that called Add.
                    _wake ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = _wake.Task;
                }
                // Cancellation throws from here without consuming any credit.
                await wait.WaitAsync(ct);
            }
        }
    }

    public RtcTunnel(Func<byte[], CancellationToken, Task> send, string baseUrl)
    {
        _send = send;
        _baseUrl = baseUrl.TrimEnd('/');
        // Manual redirect following: the browser resolves the location. The local listener's
        // self-signed certificate is accepted.
        _http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
            },
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
        })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public void OnMessage(byte[] data)
    {
        NetStats.PhoneReceived(data.Length);
        // A frame under 5 bytes has no room for the header and is dropped.
        if (data.Length < 5) return;
        var type = data[0];
        var id = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1, 4));
        var payload = data.AsMemory(5);

        if (type == ReqHead)
        {
            var s = new Stream(_closed.Token);
            lock (_streams)
            {
                // A duplicate id, or a 65th concurrent stream, is ignored without any reply.
                if (_streams.ContainsKey(id) || _streams.Count >= 64) return;
                _streams[id] = s;
            }
            // The head is copied because the caller's buffer may be reused after this returns.
            var head = payload.ToArray(); // read() may reuse the buffer
            // Work runs off the receive path, so OnMessage never waits on the local server.
            _ = Task.Run(() => HandleAsync(id, s, head));
            return;
        }

        Stream? existing;
        lock (_streams) _streams.TryGetValue(id, out existing);
        if (existing == null) return;
        switch (type)
        {
            case ReqBody:
                // The channel is unbounded, so the pace comes from the WinReq credit. After
                // completion, TryWrite fails and late chunks are dropped.
                existing.Body.Writer.TryWrite(payload.ToArray());
                break;
            case ReqEnd:
                existing.Body.Writer.TryComplete();
                break;
            case Cancel:
                // Cancelling before completing the writer lets the handler's catch filter see
                // cancellation rather than a normal end of body.
                try { existing.Cts.Cancel(); } catch (ObjectDisposedException) { /* handler already finished */ }
                existing.Body.Writer.TryComplete();
                break;
            case WinRes when payload.Length >= 4:
                // Credit arrives as an unsigned 32-bit count.
                existing.ResponseCredit.Add(BinaryPrimitives.ReadUInt32BigEndian(payload.Span));
                break;
        }
    }

    private async Task HandleAsync(int id, Stream s, byte[] headJson)
    {
        var ct = s.Cts.Token;
        // This decides how a failure is reported: a 502 head if no head has gone out yet,
        // otherwise a Cancel frame.
        var headSent = false;
        try
        {
            using var head = JsonDocument.Parse(headJson);
            var method = head.RootElement.GetProperty("method").GetString() ?? "GET";
            var target = head.RootElement.GetProperty("target").GetString() ?? "/";
            if (!target.StartsWith('/')) throw new InvalidOperationException("bad target");

            using var request = new HttpRequestMessage(new HttpMethod(method), _baseUrl + target);
            var contentHeaders = new List<KeyValuePair<string, string>>();
            foreach (var h in head.RootElement.GetProperty("headers").EnumerateObject())
            {
                var value = h.Value.GetString() ?? "";
                if (NotForwarded.Contains(h.Name)) continue;
                if (h.Name.StartsWith("content-", StringComparison.OrdinalIgnoreCase)) contentHeaders.Add(new(h.Name, value));
                else request.Headers.TryAddWithoutValidation(h.Name, value);
            }
            if (head.RootElement.TryGetProperty("body", out var hasBodyEl) && hasBodyEl.GetBoolean())
            {
                // Content-Length is used only if it parses. Otherwise the length is unknown and
                // the body goes out chunked.
                long? length = contentHeaders.Any(h => h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(h.Value, out _))
                    ? long.Parse(contentHeaders.First(h => h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)).Value)
                    : null;
                request.Content = new TunnelBody(this, id, s, length);
                foreach (var h in contentHeaders)
                    if (!h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase))
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            // ResponseHeadersRead lets the head reach the phone before any of the body has
            // arrived.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var headers = new Dictionary<string, string>();
            foreach (var h in response.Headers.Concat(response.Content.Headers))
                if (!NotForwarded.Contains(h.Key)) headers[h.Key] = string.Join(", ", h.Value);
            await SendAsync(ResHead, id, JsonSerializer.SerializeToUtf8Bytes(new
            {
                status = (int)response.StatusCode,
                headers,
            }), ct);
            headSent = true;

            await using var body = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[ChunkSize];
            while (true)
            {
                // The timeout is per read, which on a stream as long as the transfer must mean
                // activity, not the whole exchange.
                int read;
                try { read = await body.ReadAsync(buffer, ct).AsTask().WaitAsync(TimeSpan.FromMinutes(2), ct); }
                catch (TimeoutException) { throw new IOException("The local server stopped sending; the stream went quiet for 2 minutes."); }
                if (read == 0) break;
                var offset = 0;
                // A chunk is offered only as far as the phone's open window reaches, so the
                // relay holds at most that window per stream instead of everything read here.
                while (offset < read)
                {
                    // Each take returns between 1 and the bytes still to send. With 15,360 bytes
                    // read and 5,000 bytes of credit, 5,000 go now and the rest wait for the next
                    // window.
                    var allowed = await s.ResponseCredit.TakeAsync(read - offset, ct);
                    await SendAsync(ResBody, id, buffer.AsMemory(offset, allowed), ct);
                    offset += allowed;
                }
            }
            await SendAsync(ResEnd, id, default, ct);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // The phone aborted or the channel closed: nothing to report to either side.
        }
        catch (Exception)
        {
            try
            {
                if (!headSent)
                {
                    // The phone may already have abandoned the stream (aborted the fetch); then
                    // nothing can receive this.
                    await SendAsync(ResHead, id, JsonSerializer.SerializeToUtf8Bytes(new { status = 502, headers = new Dictionary<string, string>() }), _closed.Token);
                    await SendAsync(ResEnd, id, default, _closed.Token);
                }
                else
                    await SendAsync(Cancel, id, default, _closed.Token); // ends the phone's response
            }
            catch (Exception) { /* channel already gone */ }
        }
        finally
        {
            // The stream is removed first, so later frames for this id are dropped. Cancelling
            // then releases any pending credit or body waits.
            lock (_streams) _streams.Remove(id);
            s.Cts.Cancel();
            s.Cts.Dispose();
        }
    }

    private Task SendAsync(byte type, int id, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1, 4), id);
        payload.CopyTo(frame.AsMemory(5));
        NetStats.PhoneSent(frame.Length);
        return _send(frame, ct);
    }

    internal static byte[] WindowBytes(int n)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)n);
        return b;
    }

    public void Dispose()
    {
        // Cancelling this token also cancels every stream's linked token.
        _closed.Cancel();
        // Completing the writers ends any upload that is waiting for more body.
        lock (_streams) foreach (var s in _streams.Values) s.Body.Writer.TryComplete();
        _http.Dispose();
    }

    // Streams the phone's upload in, presenting credit as it is read, so a full pipe at the
    // desktop's listener stalls the send instead of letting the relay absorb the body.
    private sealed class TunnelBody : HttpContent
    {
        private readonly long? _knownLength;
        private readonly RtcTunnel _tunnel;
        private readonly int _id;
        private readonly Stream _stream;
        public TunnelBody(RtcTunnel tunnel, int id, Stream stream, long? knownLength)
        {
            _tunnel = tunnel;
            _id = id;
            _stream = stream;
            _knownLength = knownLength;
        }
        protected override bool TryComputeLength(out long length)
        {
            // Returning false makes the length unknown.
            length = _knownLength ?? 0;
            return _knownLength.HasValue;
        }
        protected override async Task SerializeToStreamAsync(System.IO.Stream target, System.Net.TransportContext? context)
        {
            var ct = _stream.Cts.Token;
            // The first window is opened only when the server starts reading the body, not when
            // the head arrives.
            await _tunnel.SendAsync(WinReq, _id, WindowBytes(WindowSize), ct);
            var reader = _stream.Body.Reader;
            var unacked = 0;
            while (true)
            {
                while (reader.TryRead(out var chunk))
                {
                    await target.WriteAsync(chunk, ct);
                    unacked += chunk.Length;
                    // Credit is returned in quarter-window steps of 262,144 bytes, so the phone is
                    // not told after every chunk.
                    if (unacked >= WindowSize / 4)
                    {
                        await _tunnel.SendAsync(WinReq, _id, WindowBytes(unacked), ct);
                        unacked = 0;
                    }
                }
                // This returns false once the phone's ReqEnd has completed the writer and the
                // queue is drained. Two minutes of silence throws a TimeoutException instead.
                if (!await reader.WaitToReadAsync(ct).AsTask().WaitAsync(TimeSpan.FromMinutes(2), ct)) break;
            }
        }
    }
}
