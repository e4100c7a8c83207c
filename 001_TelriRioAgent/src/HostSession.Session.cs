using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("FileSyncClient.Tests")]

namespace TelriRio.Agent;

/// <summary>
/// One viewer's session: answers its offer, holds it at the gate (PIN proof or the owner's yes),
/// then captures the chosen monitor, encodes it and sends the pictures on the "media" channel.
/// Control messages (the SRP exchange and its answer, the pointer's shape, no encoder) are JSON on the "ctl" channel.
/// </summary>
public sealed class HostSession : IDisposable
{
    private readonly IRtcPeer _peer;
    private readonly HostSessionOptions _options;
    private readonly IHostUi _ui;
    private readonly Func<IPictureSource> _source;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private IRtcChannel? _ctl, _media;
    private Srp.Server? _srp;
    private IPictureSource? _pictures;
    private FrameSender? _sender;
    private string _fpController = "", _fpHost = "";
    private bool _allowed, _ctlUp, _running;
    private int _closed;

    /// <summary>Raised once, when the session ends for any reason.</summary>
    public event Action? Closed;

    public HostSession(IRtcPeer peer, HostSessionOptions options, IHostUi ui)
        : this(peer, options, ui, () => new ScreenSource(options)) { }

    /// <summary>The pictures come from <paramref name="source"/>; the screen and encoder only run on Windows.</summary>
    internal HostSession(IRtcPeer peer, HostSessionOptions options, IHostUi ui, Func<IPictureSource> source)
    {
        _peer = peer; _options = options; _ui = ui; _source = source;
        // Driven from its own tests without a gate, the session streams as soon as it can.
        _allowed = options.Security == null;
    }

    /// <summary>
    /// Applies the viewer's offer; the answer comes out through the peer's LocalDescription. False,
    /// and the session closed, when the offer carries a controller fingerprint other than the one
    /// known for this viewer.
    /// </summary>
    public bool Answer(string offerSdp)
    {
        _fpController = Sdp.Fingerprint(offerSdp);
        var known = Srp.NormalizeFingerprint(_options.Security?.ControllerFingerprint ?? "");
        if (known != "" && _fpController != "" && known != _fpController) { Close(); return false; }
        _fpHost = Srp.NormalizeFingerprint(_options.Security?.HostFingerprint ?? "");
        _peer.LocalDescription += (sdp, type) => { if (type == "answer" && _fpHost == "") _fpHost = Sdp.Fingerprint(sdp); };
        _peer.DataChannel += OnChannel;
        _peer.SetRemoteDescription(offerSdp, "offer");
        return true;
    }

    private void OnChannel(IRtcChannel channel)
    {
        channel.Closed += Close;
        if (channel.Label == "ctl")
        {
            _ctl = channel;
            channel.Message += OnControl;
            channel.Opened += ControlUp;
            if (channel.IsOpen) ControlUp();
        }
        else if (channel.Label == "media")
        {
            _media = channel;
            channel.Message += OnMedia;
            channel.Opened += StartIfReady;
            if (channel.IsOpen) StartIfReady();
        }
    }

    /// <summary>The gate starts once the control channel is up: the SRP challenge, or the question.</summary>
    private void ControlUp()
    {
        var sec = _options.Security;
        lock (_lock)
        {
            if (_ctlUp || sec == null) return;
            _ctlUp = true;
        }
        if (sec.Consent == ConsentMode.Pin)
        {
            _srp = new Srp.Server(sec.Vault.Verifier, _fpController, _fpHost);
            SendControl(new { type = "srp", salt = sec.Vault.Salt, iterations = sec.Vault.Iterations, b = _srp.B });
            // No proof within AuthTimeout ends the session.
            _ = Task.Delay(sec.AuthTimeout, _cts.Token).ContinueWith(t => { if (!t.IsCanceled && !_allowed) Close(); });
        }
        else _ = AskAsync(sec);
    }

    private async Task AskAsync(HostSecurity sec)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        wait.CancelAfter(sec.AskTimeout);
        bool yes;
        // A question left unanswered past AskTimeout counts as declined.
        try { yes = await (sec.Ask ?? _ui.AskAsync)(sec.Who, wait.Token).WaitAsync(wait.Token); }
        catch (OperationCanceledException) { yes = false; }
        if (yes) { SendControl(new { type = "ok" }); Allow(); }
        else { SendControl(new { type = "denied" }); Close(); }
    }

    /// <summary>The viewer's side of the SRP exchange: {"type":"srp","a":…,"m1":…}, base64.</summary>
    private void OnControl(byte[] message)
    {
        if (_srp == null || _allowed || _closed != 0) return;
        byte[]? m2 = null;
        try
        {
            using var doc = JsonDocument.Parse(message);
            var r = doc.RootElement;
            if (r.GetProperty("type").GetString() != "srp") return;
            if (_srp.SetA(r.GetProperty("a").GetBytesFromBase64()))
                m2 = _srp.Verify(r.GetProperty("m1").GetBytesFromBase64());
        }
        catch (Exception) { }
        if (m2 == null) { SendControl(new { type = "denied" }); Close(); return; }
        SendControl(new { type = "ok", m2 });
        Allow();
    }

    private void SendControl(object body) => _ctl?.Send(JsonSerializer.SerializeToUtf8Bytes(body));

    private void Allow()
    {
        _allowed = true;
        StartIfReady();
    }

    private void StartIfReady()
    {
        lock (_lock)
        {
            if (!_allowed || _running || _closed != 0 || _media is not { IsOpen: true }) return;
            _running = true;
        }
        _ui.ShowBanner(this, _options.Security?.Who ?? "someone");
        _ = Task.Run(RunAsync);
    }

    /// <summary>What the viewer says on the media channel: KeyPlease or Ack.</summary>
    private void OnMedia(byte[] message)
    {
        var (type, number) = FrameProtocol.ReadControl(message);
        if (type == FrameProtocol.TypeKeyPlease) _pictures?.RequestKeyFrame();
        else if (type == FrameProtocol.TypeAck) _sender?.OnAck(number);
    }

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        var media = _media!;
        _sender = new FrameSender(media.Send, () => media.BufferedAmount, () => _pictures?.RequestKeyFrame());
        var idle = _options.Security?.Idle ?? TimeSpan.MaxValue;
        var lastFrame = DateTime.UtcNow;
        var frameTime = TimeSpan.FromSeconds(1.0 / _options.Fps);
        byte[] bgra = [], nv12 = [];
        bool have = false;
        var cursor = "";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = DateTime.UtcNow;
                try
                {
                    if (_pictures == null)
                    {
                        _pictures = _source();
                        bgra = new byte[_pictures.Width * _pictures.Height * 4];
                        nv12 = new byte[_pictures.Width * _pictures.Height * 3 / 2];
                        have = false;
                    }
                    var p = _pictures;
                    var grabbed = p.TryGrab(bgra, (int)frameTime.TotalMilliseconds, out _);
                    // The pointer's shape is read with each grab, a pointer-only one too, and goes out when it changes.
                    var shape = p.Cursor;
                    if (shape != cursor) { cursor = shape; SendControl(new { type = "cursor", shape }); }
                    bool fresh = grabbed && (_options.AllowFrame?.Invoke(bgra, p.Width, p.Height) ?? true);
                    if (fresh)
                    {
                        ToNv12(bgra, nv12, p.Width, p.Height);
                        have = true;
                    }
                    // A still screen sends nothing, but a key picture asked for goes out from the last one.
                    if (fresh || have && p.KeyRequested)
                        foreach (var frame in p.Encode(nv12)) if (_sender.Offer(frame)) lastFrame = DateTime.UtcNow;
                }
                // Without an encoder on this PC there is nothing to retry: the viewer is told and let go.
                catch (NoEncoderException) { SendControl(new { type = "noencoder" }); Close(); break; }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // The capture was lost (a desktop switch, a display change): it is made again.
                    try { _pictures?.Dispose(); } catch (Exception) { }
                    _pictures = null;
                    await Task.Delay(500, ct).ContinueWith(_ => { });
                }
                if (DateTime.UtcNow - lastFrame > idle) { Close(); break; }
                var rest = frameTime - (DateTime.UtcNow - started);
                if (rest > TimeSpan.Zero) await Task.Delay(rest, ct).ContinueWith(_ => { });
            }
        }
        finally
        {
            try { _pictures?.Dispose(); } catch (Exception) { }
            _pictures = null;
        }
    }

    /// <summary>BGRA to NV12 (BT.601, studio range): a full-size Y plane, then U and V interleaved
    /// at half size each way. Width and height are even.</summary>
    internal static void ToNv12(byte[] bgra, byte[] nv12, int width, int height)
    {
        int chroma = width * height;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            int b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            nv12[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            if ((x & 1) == 0 && (y & 1) == 0)
            {
                int o = chroma + (y / 2) * width + x;
                nv12[o] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                nv12[o + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _cts.Cancel();
        if (_running) _ui.HideBanner(this);
        try { _peer.Dispose(); } catch (Exception) { }
        Closed?.Invoke();
    }

    public void Dispose() => Close();

    /// <summary>The screen through the H.264 encoder, at the options' monitor, Fps, Kbps and PreferHardware.</summary>
    private sealed class ScreenSource : IPictureSource
    {
        private readonly DesktopCapture _capture;
        private readonly H264Encoder _encoder;
        private bool _abandoned;

        public ScreenSource(HostSessionOptions o)
        {
            if (H264Encoder.Available().Count == 0) throw new NoEncoderException();
            _capture = new DesktopCapture(o.Monitor);
            try { _encoder = new H264Encoder(_capture.Width, _capture.Height, o.Fps, o.Kbps, o.PreferHardware); }
            catch (Exception) { _capture.Dispose(); throw; }
        }

        public int Width => _capture.Width;
        public int Height => _capture.Height;
        public bool KeyRequested => _encoder.KeyRequested;
        public string Cursor => CursorWatcher.Current();
        public bool TryGrab(byte[] bgra, int timeoutMs, out bool pointerOnly) => _capture.TryGrab(bgra, timeoutMs, out pointerOnly);
        public List<EncodedFrame> Encode(byte[] nv12)
        {
            try { return _encoder.Encode(nv12); }
            // A hardware encoder that fails is given up on, so the next one made is software.
            catch (Exception) when (_encoder.Hardware) { H264Encoder.Abandon(_encoder); _abandoned = true; throw; }
        }
        public void RequestKeyFrame() => _encoder.RequestKeyFrame();
        public void Dispose() { if (!_abandoned) _encoder.Dispose(); _capture.Dispose(); }
    }

    private sealed class NoEncoderException() : Exception("No H.264 encoder on this PC.");
}

/// <summary>Where a session's pictures and the pointer's shape come from: DesktopCapture, H264Encoder and CursorWatcher on Windows.</summary>
internal interface IPictureSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    bool KeyRequested { get; }
    /// <summary>The pointer's shape as a browser names it.</summary>
    string Cursor { get; }
    bool TryGrab(byte[] bgra, int timeoutMs, out bool pointerOnly);
    List<EncodedFrame> Encode(byte[] nv12);
    void RequestKeyFrame();
}
