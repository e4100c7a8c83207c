using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// Answers a browser that asked the PC to relay for it. No agent need run anywhere: this
/// client turns itself into the other end of a WebRTC peer connection and serves the same
/// share‑session protocol the agent would.
/// </summary>
public sealed class ShareHost
{
    private sealed class Visitor
    {
        /// <summary>
        /// Set right after construction. Session stays null until a data channel arrives, hence the
        /// null check in Close.
        /// </summary>
        public NativePeer Connection = null!;
        public ShareSession Session = null!;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>True once this visitor's own connection reported Connected. Connections
        /// still setting themselves up are not counted.</summary>
        public volatile bool Connected;

        /// <summary>
        /// Can run several times, from state changes, channel close and hang-up. Each step is
        /// guarded so one failure does not skip the next.
        /// </summary>
        public void Close()
        {
            Cts.Cancel();
            try { Session?.Close(); } catch { }
            try { Connection.Dispose(); } catch { }
        }
    }

    // A WebRTC data channel accepts bytes into memory far faster than the network drains them,
    // so an unbounded send fills the process until it dies. 4 MiB per visitor is a few seconds
    // of payload, and the sender simply waits it out.
    private const long SendQueueLimit = 4L * 1024 * 1024;

    private readonly Func<object, Task<JsonElement>> _api;
    private readonly ShareStore _shares;
    private readonly IShareMedia _media;
    private readonly List<Visitor> _visitors = [];

    /// <summary>The limit is on simultaneous native peer connections; beyond it a new visitor
    /// is turned away rather than left to exhaust the process.</summary>
    public int MaxVisitors { get; set; } = 150;

    /// <summary>The ceiling on shared-file requests in flight at once. New requests beyond it
    /// wait their turn rather than being refused.</summary>
    public ShareGate Gate { get; }

    /// <summary>How long a visitor may sit between receiving an offer and a working connection
    /// before being closed.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 45;

    /// <summary>How a visitor's native transport is told to listen: an address to bind, or ""
    /// for any interface.</summary>
    public string? BindAddress { get; set; }

    public event Action<string>? Log;

    public ShareHost(Func<object, Task<JsonElement>> api, ShareStore shares, IShareMedia media, ShareGate? gate = null)
    {
        _api = api;
        _shares = shares;
        _media = media;
        Gate = gate ?? new ShareGate();
    }

    public int Connected
    {
        get { lock (_visitors) return _visitors.Count(v => v.Connected); }
    }

    public async Task AcceptAsync(JsonElement offer, List<string> ice, CancellationToken ct)
    {
        var sid = offer.GetProperty("sid").GetString() ?? "";
        var shareId = offer.GetProperty("share_id").GetString() ?? "";
        var sdp = offer.GetProperty("sdp").GetString() ?? "";

        // Ends the signalling session on the server. The finally below calls it on every path,
        // success included, once the direct connection no longer needs it.
        async Task Close() { try { await _api(new { action = "close", sid }); } catch { } }

        // An unknown share is closed before it takes a visitor place.
        if (_shares.Get(shareId) == null) { await Close(); return; }

        var visitor = new Visitor();
        lock (_visitors)
        {
            // Counts visitors still connecting too. The check and the add share one lock, so
            // concurrent accepts cannot pass the limit.
            if (_visitors.Count >= MaxVisitors)
            {
                // Not awaited, since await is not allowed inside a lock.
                _ = Close();
                Log?.Invoke("a visitor was turned away: too many connected");
                return;
            }
            _visitors.Add(visitor);
        }
        NetStats.VisitorConnected();

        try
        {
            // Candidates are trickled through the server and polled below.
            var native = visitor.Connection = new NativePeer(ice, BindAddress);
            // Removing a visitor already gone does nothing, so repeated calls are harmless.
            void Forget() { visitor.Connected = false; visitor.Close(); lock (_visitors) _visitors.Remove(visitor); }

            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            native.LocalDescription += (text, type) => { if (type == "answer") answer.TrySetResult(text); };
            // Each local candidate is wrapped the way a browser sends one and posted to the server.
            native.LocalCandidate += (candidate, mid) =>
            {
                // Strips a leading "a=" from the candidate. The line index is always sent as 0.
                var inner = candidate.StartsWith("a=") ? candidate[2..] : candidate;
                var wrapped = JsonSerializer.Serialize(new { candidate = inner, sdpMid = mid, sdpMLineIndex = 0 });
                _ = Safe(() => _api(new { action = "candidate", sid, candidate = wrapped }));
            };
            native.StateChanged += state =>
            {
                if (state == NativeState.Connected) visitor.Connected = true;
                if (state is NativeState.Disconnected or NativeState.Failed or NativeState.Closed) Forget();
            };
            native.DataChannel += channel =>
            {
                visitor.Session = new ShareSession(
                    (data, t) => SendOnChannel(channel, data, t), _shares, _media, Gate);
                // A PC can tell a phone to stop, and without this a move is the same as a vanish.
                visitor.Session.HangUp += () => _ = Task.Delay(500).ContinueWith(_ => Forget());
                channel.Message += visitor.Session.OnMessage;
                channel.Closed += Forget;
            };

            native.SetRemoteDescription(sdp, "offer");
            // No answer within 10 s throws, and the catch below closes the visitor.
            var sdpAnswer = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            await _api(new { action = "answer", sid, sdp = sdpAnswer });

            var deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
            // Highest candidate id seen so far; each poll asks only for newer ones.
            long after = 0;
            while (!visitor.Connected && DateTime.UtcNow < deadline && !visitor.Cts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                var pc = await _api(new { action = "candidates", sid, after });
                foreach (var c in pc.GetProperty("candidates").EnumerateArray())
                {
                    after = Math.Max(after, c.GetProperty("id").GetInt64());
                    // A missing candidate string parses as an empty object and is skipped. sdpMid
                    // defaults to "0".
                    var payload = JsonSerializer.Deserialize<JsonElement>(c.GetProperty("candidate").GetString() ?? "{}");
                    if (payload.TryGetProperty("candidate", out var cand) && cand.GetString() is { Length: > 0 } text)
                        native.AddRemoteCandidate(text,
                            payload.TryGetProperty("sdpMid", out var mid) ? mid.GetString() ?? "0" : "0");
                }
                // Cancelling the visitor ends the pause without throwing; the loop condition then
                // stops polling.
                await Task.Delay(700, visitor.Cts.Token).ContinueWith(_ => { });
            }
            if (!visitor.Connected)
            {
                Log?.Invoke($"a visitor of link {shareId[..8]} could not connect directly within {ConnectTimeoutSeconds} s");
                NetStats.VisitorFailed();
                visitor.Connected = false; visitor.Close();
                lock (_visitors) _visitors.Remove(visitor);
                return;
            }
            Log?.Invoke($"a visitor connected to link {shareId[..8]}");
        }
        catch (Exception ex)
        {
            Log?.Invoke("a visitor's connection failed: " + ex.Message);
            NetStats.VisitorFailed();
            visitor.Connected = false; visitor.Close();
            lock (_visitors) _visitors.Remove(visitor);
        }
        finally { await Safe(Close); }
    }

    public int ConnectedVisitors
    {
        get { lock (_visitors) return _visitors.Count(v => v.Connected); }
    }

    public void CloseAll()
    {
        lock (_visitors)
        {
            // Iterates a copy, since closing a visitor can lead to Forget removing it from this
            // list.
            foreach (var v in _visitors.ToList())
                v.Close();
        }
    }

    private static async Task SendOnChannel(NativeChannel channel, byte[] data, CancellationToken ct)
    {
        // Polls every 2 ms while more than 4,194,304 bytes are queued. Cancelling ct ends the wait
        // with an exception.
        while (channel.BufferedAmount > SendQueueLimit)
        {
            if (!channel.IsOpen) throw new IOException("channel closed");
            await Task.Delay(2, ct);
        }
        // A refused send is treated as a closed channel.
        if (!channel.Send(data)) throw new IOException("channel closed");
    }

    /// <summary>
    /// Swallows every exception, used for best-effort server calls.
    /// </summary>
    private static async Task Safe(Func<Task> action)
    {
        try { await action(); } catch { }
    }
}
