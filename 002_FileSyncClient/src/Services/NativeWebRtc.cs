using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace FileSyncClient.Services;

/// <summary>
/// libDataChannel transport for the remote screen/control protocol. A control channel ("ctl", one UTF-8
/// JSON message per send) and a media channel ("media") that carries our ChunkedTransfer chunks one per
/// message.
/// </summary>
public sealed class NativePeer : TelriRio.Agent.IRtcPeer
{
    private readonly int _id;
    private bool _disposed;

    public event Action<string /*sdp*/, string /*type*/>? LocalDescription;
    public event Action<string /*candidate*/, string /*mid*/>? LocalCandidate;
    public event Action<NativeState>? StateChanged;
    public event Action<NativeChannel>? DataChannel;
    // The agent's interface sees the same event; Invoke wraps its handler so add and remove match.
    event Action<TelriRio.Agent.IRtcChannel>? TelriRio.Agent.IRtcPeer.DataChannel { add => DataChannel += value!.Invoke; remove => DataChannel -= value!.Invoke; }

    /// <summary>
    /// Callbacks are static and receive only the native id, so these tables map ids back to managed
    /// objects. The user pointer is not used.
    /// </summary>
    private static readonly ConcurrentDictionary<int, NativePeer> Peers = new();
    private static readonly ConcurrentDictionary<int, NativeChannel> Channels = new();
    private readonly List<NativeChannel> _channels = [];

    /// <summary>
    /// These delegates sit in static readonly fields, so they are never collected while
    /// libDataChannel holds their function pointers. One set serves every peer.
    /// </summary>
    private static readonly RtcNative.DescriptionCb OnDescription = (pc, sdp, type, _) => Guard(() =>
    {
        // A null SDP is dropped; a null type becomes an empty string.
        if (Peers.TryGetValue(pc, out NativePeer? p) && RtcNative.Text(sdp) is { } s) p.LocalDescription?.Invoke(s, RtcNative.Text(type) ?? "");
    });
    private static readonly RtcNative.CandidateCb OnCandidate = (pc, cand, mid, _) => Guard(() =>
    {
        // A null mid is reported as "0".
        if (Peers.TryGetValue(pc, out NativePeer? p) && RtcNative.Text(cand) is { } c) p.LocalCandidate?.Invoke(c, RtcNative.Text(mid) ?? "0");
    });
    private static readonly RtcNative.StateCb OnState = (pc, state, _) => Guard(() =>
    {
        if (Peers.TryGetValue(pc, out NativePeer? p)) p.StateChanged?.Invoke((NativeState)state);
    });
    private static readonly RtcNative.DataChannelCb OnChannel = (pc, dc, _) => Guard(() =>
    {
        if (!Peers.TryGetValue(pc, out NativePeer? p)) return;
        NativeChannel ch = new(dc);
        Channels[dc] = ch;
        lock (p._channels) p._channels.Add(ch);
        RtcNative.rtcSetOpenCallback(dc, OnOpen);
        RtcNative.rtcSetClosedCallback(dc, OnClosed);
        RtcNative.rtcSetErrorCallback(dc, OnError);
        RtcNative.rtcSetMessageCallback(dc, OnMessage);
        p.DataChannel?.Invoke(ch);
    });
    private static readonly RtcNative.OpenCb OnOpen = (id, _) => Guard(() => { if (Channels.TryGetValue(id, out NativeChannel? c)) c.RaiseOpened(); });
    private static readonly RtcNative.ClosedCb OnClosed = (id, _) => Guard(() => { if (Channels.TryGetValue(id, out NativeChannel? c)) c.RaiseClosed(); });
    /// <summary>
    /// An error is surfaced as a close; listeners get no separate error event.
    /// </summary>
    private static readonly RtcNative.ErrorCb OnError = (id, error, _) => Guard(() => { if (Channels.TryGetValue(id, out NativeChannel? c)) c.RaiseClosed(); });
    private static readonly RtcNative.MessageCb OnMessage = (id, message, size, _) => Guard(() =>
    {
        if (!Channels.TryGetValue(id, out NativeChannel? c)) return;
        // A negative size marks a null-terminated text message. Text is kept only on "ctl", as its
        // UTF-8 bytes; text on any other channel is dropped.
        if (size < 0) { if (c.Label == "ctl") c.RaiseMessage(Encoding.UTF8.GetBytes(Marshal.PtrToStringUTF8(message) ?? "")); return; }
        byte[] data = new byte[size];
        // The data is copied before the callback returns, since the buffer belongs to the native
        // side.
        Marshal.Copy(message, data, 0, size);
        c.RaiseMessage(data);
    });

    /// <summary>
    /// An exception must not unwind into native code, where it would bring down the process. It
    /// goes to the debug output instead.
    /// </summary>
    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { System.Diagnostics.Debug.WriteLine("webrtc callback failed: " + e.Message); }
    }

    /// <summary>Selected candidate pair as "local -> remote" (null if unavailable).</summary>
    public string? SelectedPath()
    {
        try
        {
            var local = new System.Text.StringBuilder(256);
            var remote = new System.Text.StringBuilder(256);
            // Each side is limited to 256 characters, and any negative result yields null.
            return RtcNative.rtcGetSelectedCandidatePair(_id, local, local.Capacity, remote, remote.Capacity) < 0
                ? null : local + " -> " + remote;
        }
        catch (Exception e) { System.Diagnostics.Debug.WriteLine("webrtc path query failed: " + e.Message); return null; }
    }

    public NativePeer(IEnumerable<string> iceServers, string? bindAddress = null)
    {
        List<string> servers = iceServers.ToList();
        // At least one slot is allocated, so AllocHGlobal never gets a zero size. With no servers,
        // the count passed is still 0.
        IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, servers.Count));
        List<IntPtr> owned = [];
        IntPtr bind = IntPtr.Zero;
        try
        {
            for (int i = 0; i < servers.Count; i++)
            {
                // These strings and the array are freed as soon as create returns, so the library
                // is relied on to copy the configuration during that call.
                IntPtr s = Marshal.StringToCoTaskMemUTF8(servers[i]);
                owned.Add(s);
                Marshal.WriteIntPtr(array, i * IntPtr.Size, s);
            }
            // Bind to the given local address when asked; otherwise libDataChannel picks the interfaces.
            if (bindAddress != null) bind = Marshal.StringToCoTaskMemUTF8(bindAddress);
            var config = new RtcNative.Configuration { IceServers = array, IceServersCount = servers.Count, BindAddress = bind };
            _id = RtcNative.rtcCreatePeerConnection(ref config);
            // The throw still runs the finally below, so nothing allocated here leaks.
            if (_id < 0) throw new InvalidOperationException($"Could not start the WebRTC library (error {_id}).");
        }
        finally
        {
            foreach (IntPtr s in owned) Marshal.FreeCoTaskMem(s);
            if (bind != IntPtr.Zero) Marshal.FreeCoTaskMem(bind);
            Marshal.FreeHGlobal(array);
        }
        // The peer is registered before its callbacks are installed, so the first callback can
        // always find it.
        Peers[_id] = this;
        RtcNative.rtcSetLocalDescriptionCallback(_id, OnDescription);
        RtcNative.rtcSetLocalCandidateCallback(_id, OnCandidate);
        RtcNative.rtcSetStateChangeCallback(_id, OnState);
        RtcNative.rtcSetDataChannelCallback(_id, OnChannel);
    }

    /// <summary>Apply the browser's offer; a rejected description is surfaced to the caller as an error.</summary>
    public void SetRemoteDescription(string sdp, string type)
    {
        int rc = RtcNative.rtcSetRemoteDescription(_id, sdp, type);
        if (rc < 0) throw new InvalidOperationException($"The connection offer was not accepted (error {rc}).");
    }

    public void AddRemoteCandidate(string candidate, string mid) => RtcNative.rtcAddRemoteCandidate(_id, candidate, mid);

    public NativeChannel CreateChannel(string label)
    {
        // Registration mirrors OnChannel: table entry first, then callbacks, so OnOpen and
        // OnMessage can find the channel.
        int id = RtcNative.rtcCreateDataChannel(_id, label);
        if (id < 0) throw new InvalidOperationException("Could not create the data channel.");
        NativeChannel ch = new(id);
        Channels[id] = ch;
        lock (_channels) _channels.Add(ch);
        RtcNative.rtcSetOpenCallback(id, OnOpen);
        RtcNative.rtcSetClosedCallback(id, OnClosed);
        RtcNative.rtcSetErrorCallback(id, OnError);
        RtcNative.rtcSetMessageCallback(id, OnMessage);
        return ch;
    }

    /// <summary>Trigger local description generation; it arrives via the LocalDescription callback.</summary>
    public void SetLocalDescription(string? type = null) => RtcNative.rtcSetLocalDescription(_id, type);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Callbacks run on libDataChannel threads; keep the ids in the tables until delete returns,
        // so a late callback can never observe a recycled rtcid. rtcDelete itself waits
        // for in-flight callbacks. Off-thread: deleting the peer blocks on that same wait.
        Task.Run(() =>
        {
            try
            {
                List<NativeChannel> chs;
                // The list is snapshotted under the lock so deletion runs outside it. OnChannel
                // takes the same lock on a callback thread, and rtcDelete waits for callbacks.
                lock (_channels) chs = [.. _channels];
                // Channels go before the peer, and each leaves the table only after its delete has
                // returned.
                foreach (NativeChannel ch in chs) { ch.Delete(); Channels.TryRemove(ch.Id, out _); }
                RtcNative.rtcClosePeerConnection(_id);
                RtcNative.rtcDeletePeerConnection(_id);
            }
            catch (Exception e) { System.Diagnostics.Debug.WriteLine("webrtc peer teardown failed: " + e.Message); }
            // This sits outside the try so the peer leaves the table even when teardown throws.
            Peers.TryRemove(_id, out _);
        });
    }
}

/// <summary>One data channel of a peer connection.</summary>
public sealed class NativeChannel : TelriRio.Agent.IRtcChannel
{
    internal readonly int Id;
    /// <summary>Channel label ("ctl" or "media"), used to tell channels apart.</summary>
    public string Label { get; } = "";
    public event Action? Opened;
    public event Action? Closed;
    public event Action<byte[]>? Message;
    private bool _deleted;
    private long _bytesSent, _bytesReceived;
    internal NativeChannel(int id)
    {
        Id = id;
        try
        {
            var buf = new byte[256];
            // A failure or non-positive result leaves the label empty, so the channel matches
            // neither "ctl" nor "media".
            int n = RtcNative.rtcGetDataChannelLabel(id, buf, buf.Length);
            // Math.Min guards against a count larger than the buffer. TrimEnd drops a trailing
            // terminator if the count included it.
            if (n > 0) Label = Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length)).TrimEnd('\0');
        }
        catch (Exception e) { System.Diagnostics.Debug.WriteLine("data channel label query failed: " + e.Message); }
    }
    /// <summary>
    /// After Delete, the id is not passed to the library again, since it may be reused.
    /// </summary>
    public bool IsOpen => !_deleted && RtcNative.rtcIsOpen(Id);
    /// <summary>
    /// A negative result from the library reads as 0.
    /// </summary>
    public long BufferedAmount => _deleted ? 0 : Math.Max(0, RtcNative.rtcGetBufferedAmount(Id));

    /// <summary>Send one complete user message (framing is libDataChannel's; chunking is ChunkedTransfer's).
    /// False means the channel is gone and the frame was discarded.</summary>
    public bool Send(byte[] data)
    {
        // Only sends the library accepts are counted.
        if (_deleted || RtcNative.rtcSendMessage(Id, data, data.Length) < 0) return false;
        Interlocked.Add(ref _bytesSent, data.Length);
        return true;
    }

    /// <summary>Cumulative user-message bytes sent/received on this channel (unencrypted payload, excludes SCTP/DTLS overhead).</summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    internal void RaiseOpened() => Opened?.Invoke();
    internal void RaiseClosed() => Closed?.Invoke();
    /// <summary>
    /// Bytes are counted before handlers run, so they are counted even when nobody listens.
    /// </summary>
    internal void RaiseMessage(byte[] data) { Interlocked.Add(ref _bytesReceived, data.Length); Message?.Invoke(data); }
    internal void Delete()
    {
        // Repeat calls do nothing, so close and delete reach the library once.
        if (_deleted) return;
        _deleted = true;
        RtcNative.rtcClose(Id);
        RtcNative.rtcDelete(Id); // waits for in-flight callbacks, so the id stays valid meanwhile
    }
}
