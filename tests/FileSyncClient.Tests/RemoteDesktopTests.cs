/*
 * Exercises the remote desktop host in memory. Pipe pairs two data channel ends, MemoryPeer
 * answers any offer at once and hands its channel ends to the session, FakePictures returns a
 * fixed 20,000-byte frame per grab, and Ui records the banner. Start wires these into a
 * HostSession and answers an offer. The viewer side then opens ctl and media channels, either
 * proves a PIN over SRP with ProvePin or relies on the ask callback, and rebuilds pictures from
 * media messages with FrameAssembler. The manager tests sign in to Site and drive
 * RemoteDesktopManager through remote_offer and remote_state.
 */
using System.Text.Json;
using System.Threading.Channels;
using FileSyncClient.Services;
using FileSyncClient.Services.RemoteDesktop;
using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

// The manager test signs in to the website stand-in (MachineId, the settings file): same collection as the others that do.
[Collection("Network")]
public class RemoteDesktopTests
{
    /// <summary>
    /// The viewer's fingerprint is CC:DD; ProvePin's "ccdd" and the fingerprint test's "cc:DD"
    /// refer to it.
    /// </summary>
    const string Offer = "v=0\r\na=fingerprint:sha-256 CC:DD\r\n";

    /// <summary>One end of an in-memory data channel; what one end sends the other's Inbox gets.</summary>
    internal sealed class Pipe(string label) : IRtcChannel
    {
        /// <summary>
        /// Other must be set before Send or Open; Connect links both ends.
        /// </summary>
        public Pipe Other = null!;
        /// <summary>
        /// Unbounded, so TryWrite always succeeds and a send is never dropped.
        /// </summary>
        public readonly Channel<byte[]> Inbox = Channel.CreateUnbounded<byte[]>();
        public string Label => label;
        public bool IsOpen { get; set; }
        /// <summary>
        /// Always 0, so the session never sees a backlog.
        /// </summary>
        public long BufferedAmount => 0;
        public event Action<byte[]>? Message;
        public event Action? Closed;
        public event Action? Opened;
        public bool Send(byte[] data)
        {
            // Nothing goes through until the channel is opened.
            if (!IsOpen) return false;
            // Fills the other end's Inbox for the test to read, and raises its Message for the
            // session's handler.
            Other.Inbox.Writer.TryWrite(data);
            Other.Message?.Invoke(data);
            return true;
        }
        /// <summary>
        /// Open and Close set the flag on both ends but raise the event only on this end.
        /// </summary>
        public void Open() { IsOpen = Other.IsOpen = true; Opened?.Invoke(); }
        public void Close() { IsOpen = Other.IsOpen = false; Closed?.Invoke(); }

        /// <summary>
        /// Waits at most 5 seconds, then throws TimeoutException, so a reply that never comes fails
        /// the test instead of hanging it.
        /// </summary>
        public async Task<JsonElement> ReadJson() =>
            JsonDocument.Parse(await Inbox.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5))).RootElement;
    }

    internal sealed class MemoryPeer : IRtcPeer
    {
        /// <summary>
        /// The host's fingerprint AA:BB, which appears as "aabb" in ProvePin.
        /// </summary>
        public string AnswerSdp = "v=0\r\na=fingerprint:sha-256 AA:BB\r\n";
        public string? RemoteSdp;
        public volatile bool Disposed;
        public event Action<string, string>? LocalDescription;
        public event Action<string, string>? LocalCandidate;
        public event Action<IRtcChannel>? DataChannel;
        /// <summary>
        /// Answers synchronously, inside SetRemoteDescription, with the answer and one host
        /// candidate for mid "0".
        /// </summary>
        public void SetRemoteDescription(string sdp, string type)
        {
            RemoteSdp = sdp;
            LocalDescription?.Invoke(AnswerSdp, "answer");
            LocalCandidate?.Invoke("candidate:1 1 udp 1 127.0.0.1 9 typ host", "0");
        }
        public void AddRemoteCandidate(string candidate, string mid) { }
        public void Dispose() => Disposed = true;

        /// <summary>The viewer opens a channel; its end comes back.</summary>
        public Pipe Connect(string label)
        {
            var host = new Pipe(label);
            var viewer = new Pipe(label) { Other = host };
            host.Other = viewer;
            // DataChannel is raised with the host end before Open, so the session has subscribed
            // by the time Opened fires.
            DataChannel?.Invoke(host);
            host.Open();
            return viewer;
        }
    }

    /// <summary>Stands in for the screen and the H.264 encoder, which only run on Windows.</summary>
    sealed class FakePictures : IPictureSource
    {
        public int Width => 4;
        public int Height => 2;
        /// <summary>
        /// Starts true, so the first Encode gives a key frame. Encode clears it, and
        /// RequestKeyFrame sets it again.
        /// </summary>
        public bool KeyRequested { get; private set; } = true;
        public string Cursor => "default";
        /// <summary>
        /// Every grab succeeds with a full picture, so each one is encoded.
        /// </summary>
        public bool TryGrab(byte[] bgra, int timeoutMs, out bool pointerOnly) { pointerOnly = false; return true; }
        public List<EncodedFrame> Encode(byte[] nv12)
        {
            var key = KeyRequested;
            KeyRequested = false;
            // One 20,000-byte frame, the size the PIN test checks on the rebuilt picture.
            return [new EncodedFrame(new byte[20_000], key, 0, 0)];
        }
        public void RequestKeyFrame() => KeyRequested = true;
        public void Dispose() { }
    }

    sealed class Ui : IHostUi
    {
        public bool BannerVisible { get; private set; }
        /// <summary>
        /// Always declines; the ask tests pass their own Ask through HostSecurity.
        /// </summary>
        public Task<bool> AskAsync(string who, CancellationToken ct) => Task.FromResult(false);
        public void ShowBanner(object owner, string who) => BannerVisible = true;
        public void HideBanner(object owner) => BannerVisible = false;
    }

    /// <summary>
    /// Closed is subscribed before Answer, because a refused fingerprint closes the session inside
    /// Answer itself.
    /// </summary>
    static (HostSession Session, MemoryPeer Peer, TaskCompletionSource Closed) Start(HostSecurity? security, Ui? ui = null, string offer = Offer)
    {
        var peer = new MemoryPeer();
        var session = new HostSession(peer, new HostSessionOptions { Security = security }, ui ?? new Ui(), () => new FakePictures());
        var closed = new TaskCompletionSource();
        session.Closed += () => closed.TrySetResult();
        session.Answer(offer);
        return (session, peer, closed);
    }

    /// <summary>
    /// Feeds media messages into the assembler until it returns a whole picture; each message waits
    /// at most 5 seconds.
    /// </summary>
    static async Task<FrameAssembler.Picture> NextPicture(Pipe media, FrameAssembler viewer)
    {
        while (true)
        {
            var m = await media.Inbox.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            if (viewer.Add(m) is { } picture) return picture;
        }
    }

    static PinVault Vault(string pin)
    {
        // A fresh temp folder for every vault, so PINs set in one test do not reach another.
        var vault = new PinVault(Path.Combine(Path.GetTempPath(), "rd-" + Guid.NewGuid().ToString("N")));
        vault.SetPin(pin);
        return vault;
    }

    /// <summary>Runs the viewer's side of the SRP exchange and returns the host's answer.</summary>
    static async Task<JsonElement> ProvePin(Pipe ctl, string pin)
    {
        var challenge = await ctl.ReadJson();
        Assert.Equal("srp", challenge.GetProperty("type").GetString());
        // Built from the two fingerprints, the offer's CC:DD and MemoryPeer's AA:BB, as lowercase
        // hex without colons.
        var client = new Srp.Client("ccdd", "aabb");
        var m1 = client.Proof(pin, challenge.GetProperty("salt").GetBytesFromBase64(),
            challenge.GetProperty("iterations").GetInt32(), challenge.GetProperty("b").GetBytesFromBase64());
        ctl.Send(JsonSerializer.SerializeToUtf8Bytes(new { type = "srp", a = client.A, m1 }));
        var reply = await ctl.ReadJson();
        // m2 is checked only when the host says ok; a denied reply carries none.
        if (reply.GetProperty("type").GetString() == "ok")
            Assert.True(client.VerifyServer(reply.GetProperty("m2").GetBytesFromBase64()));
        return reply;
    }

    [Fact]
    public async Task PinMode_RightPinStreams_WrongPinOrNoProofCloses()
    {
        var vault = Vault("2468");
        // AuthTimeout is 10 seconds unless a test passes a shorter one.
        HostSecurity Security(int timeoutMs = 10_000) => new() { Vault = vault, Consent = ConsentMode.Pin, AuthTimeout = TimeSpan.FromMilliseconds(timeoutMs) };

        // The right PIN: the banner shows and whole pictures arrive, the first a key one.
        var ui = new Ui();
        var (session, peer, _) = Start(Security(), ui);
        var ctl = peer.Connect("ctl");
        var media = peer.Connect("media");
        Assert.Equal("ok", (await ProvePin(ctl, "2468")).GetProperty("type").GetString());
        var first = await NextPicture(media, new FrameAssembler());
        Assert.True(first.Key);
        Assert.Equal(20_000, first.Data.Length);
        Assert.True(ui.BannerVisible);
        session.Dispose();
        // Disposing the session hides the banner.
        Assert.False(ui.BannerVisible);

        // A wrong PIN is refused and the session closes.
        (session, peer, var closed) = Start(Security());
        ctl = peer.Connect("ctl");
        // The media channel is open but never read; the wrong PIN alone closes the session.
        peer.Connect("media");
        Assert.Equal("denied", (await ProvePin(ctl, "1111")).GetProperty("type").GetString());
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(peer.Disposed);

        // No proof within AuthTimeout closes it.
        (session, peer, closed) = Start(Security(200));
        // ctl is connected, but no proof is ever sent within the 200 ms.
        peer.Connect("ctl");
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(peer.Disposed);
    }

    [Fact]
    public async Task AskMode_DeclinedOrUnansweredCloses_AcceptedStreams()
    {
        // This vault has no PIN set.
        var vault = new PinVault(Path.GetTempPath());
        // Two ways to get no yes: an outright no, and a task that never completes, which
        // AskTimeout ends after 200 ms.
        foreach (var answer in new Func<string, CancellationToken, Task<bool>>[]
                 {
                     (_, _) => Task.FromResult(false),
                     (_, _) => new TaskCompletionSource<bool>().Task,
                 })
        {
            var (_, peer, closed) = Start(new HostSecurity { Vault = vault, Consent = ConsentMode.Ask, Ask = answer, AskTimeout = TimeSpan.FromMilliseconds(200) });
            var ctl = peer.Connect("ctl");
            Assert.Equal("denied", (await ctl.ReadJson()).GetProperty("type").GetString());
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(peer.Disposed);
        }

        // Ask accepts only when who is "Ann", so this also checks that Who reaches the callback.
        var (session, peer2, _) = Start(new HostSecurity { Vault = vault, Consent = ConsentMode.Ask, Who = "Ann", Ask = (who, _) => Task.FromResult(who == "Ann") });
        var ctl2 = peer2.Connect("ctl");
        var media = peer2.Connect("media");
        // In ask mode there is no SRP exchange; the first ctl message is ok.
        Assert.Equal("ok", (await ctl2.ReadJson()).GetProperty("type").GetString());
        Assert.True((await NextPicture(media, new FrameAssembler())).Key);
        session.Dispose();
    }

    [Fact]
    public void Fingerprint_PresentAndDifferentIsRefused()
    {
        // Lowercase hex with the colons removed, taken from the first fingerprint line only.
        Assert.Equal("abcd01", Sdp.Fingerprint("v=0\r\na=fingerprint:sha-256 AB:CD:01\r\na=fingerprint:sha-256 FF:FF\r\n"));
        Assert.Equal("", Sdp.Fingerprint("v=0\r\n"));
        Assert.Equal("", Sdp.Fingerprint(null!));

        var vault = new PinVault(Path.GetTempPath());
        // 11:22 does not match the offer's CC:DD, so the session closes during Start and
        // SetRemoteDescription is never called.
        var (session, peer, closed) = Start(new HostSecurity { Vault = vault, ControllerFingerprint = "11:22" });
        Assert.True(closed.Task.IsCompleted);
        Assert.True(peer.Disposed);
        Assert.Null(peer.RemoteSdp);

        // The same fingerprint in other notation, or none known for the viewer, is let through.
        foreach (var known in new[] { "cc:DD", "" })
        {
            (session, peer, closed) = Start(new HostSecurity { Vault = vault, ControllerFingerprint = known });
            // cc:DD matches CC:DD ignoring case, and an empty known fingerprint lets any viewer
            // through.
            Assert.False(closed.Task.IsCompleted);
            Assert.Equal(Offer, peer.RemoteSdp);
            session.Dispose();
        }
    }

    [Fact]
    public async Task KeyPleaseMakesTheNextPictureAKeyOne()
    {
        var (session, peer, _) = Start(null);
        var media = peer.Connect("media");
        var viewer = new FrameAssembler();
        Assert.True((await NextPicture(media, viewer)).Key);
        // The second picture is a delta, because FakePictures cleared its key flag.
        Assert.False((await NextPicture(media, viewer)).Key);

        // The viewer asks for a key frame on the media channel.
        media.Send(FrameProtocol.KeyPlease());
        // Pictures already on their way before the request are deltas; a key one follows them.
        var key = false;
        // Allows up to 10 pictures for the key frame to arrive.
        for (int i = 0; i < 10 && !key; i++) key = (await NextPicture(media, viewer)).Key;
        Assert.True(key);
        session.Dispose();
    }

    /// <summary>A PC signed in to the website stand-in (as ApiClientTests sign in) hosts, with a viewer's offer
    /// waiting for it; State reads remote_state for that offer until <c>until</c> holds.</summary>
    static async Task<(RemoteDesktopManager Manager, Func<Func<JsonElement, bool>, Task<JsonElement>> State)> Offered(
        Site site, PinVault vault, Func<List<string>, IRtcPeer> newPeer)
    {
        var (settings, api) = await site.SignedInPc();
        var manager = new RemoteDesktopManager(settings, new RemoteDesktopManager.Site(api), vault, new Ui(), newPeer);
        // The offer is posted before manager.Start, so it is already waiting when the manager
        // first looks; its sid is what State polls.
        var sid = (await site.Control("remote_offer", new { host_id = settings.DeviceId, sdp = Offer, who = "Ann" })).GetProperty("sid").GetString();
        manager.Start();
        return (manager, until => site.Until("remote_state", new { sid }, until));
    }

    [Fact]
    public async Task Manager_AnswersAnOffer_SignOutWithdrawsTheHost()
    {
        // The peer stays in memory (the real one is native).
        await using var site = await Site.StartAsync();
        var peer = new MemoryPeer();
        // The factory always returns the same MemoryPeer, so the test can inspect it afterwards.
        var (manager, State) = await Offered(site, new PinVault(Path.Combine(Path.GetTempPath(), "rd-" + Guid.NewGuid().ToString("N"))), _ => peer);
        // Waits for the answer string and at least one candidate, which MemoryPeer raises right
        // after the answer.
        var answered = await State(s => s.GetProperty("answer").ValueKind == JsonValueKind.String && s.GetProperty("candidates").GetArrayLength() > 0);
        Assert.Equal(peer.AnswerSdp, answered.GetProperty("answer").GetString());
        Assert.Equal(Offer, peer.RemoteSdp);
        Assert.True(answered.GetProperty("hosting").GetBoolean());
        Assert.Equal(1, manager.Sessions);

        // Signing out closes the session, disposes the peer and stops hosting, as the next lines
        // read back.
        await manager.SignOutAsync();
        var closed = await State(s => s.GetProperty("closed").GetBoolean());
        Assert.True(closed.GetProperty("closed").GetBoolean());
        Assert.False(closed.GetProperty("hosting").GetBoolean());
        Assert.Equal(0, manager.Sessions);
        Assert.True(peer.Disposed);
    }

    [Fact]
    public async Task Manager_OfferWhosePeerCannotStart_IsClosed()
    {
        // No datachannel library here: the native peer throws, no session is made, and remote.php lets the viewer go.
        await using var site = await Site.StartAsync();
        // The factory builds a NativePeer from the ICE list the manager passes.
        var (manager, State) = await Offered(site, new PinVault(Path.Combine(Path.GetTempPath(), "rd-" + Guid.NewGuid().ToString("N"))), ice => new NativePeer(ice));
        var closed = await State(s => s.GetProperty("closed").GetBoolean());
        Assert.True(closed.GetProperty("closed").GetBoolean());
        // The offer closes without any answer having been posted.
        Assert.Equal(JsonValueKind.Null, closed.GetProperty("answer").ValueKind);
        Assert.Equal(0, manager.Sessions);
        manager.Dispose();
    }

    [Fact]
    public async Task Manager_NoEncoder_TellsTheViewerAndCloses()
    {
        // No H.264 encoder here (the Media Foundation stand-in finds none): past the PIN, the viewer is told and let go.
        await using var site = await Site.StartAsync();
        var peer = new MemoryPeer();
        var (manager, State) = await Offered(site, Vault("2468"), _ => peer);
        await State(s => s.GetProperty("answer").ValueKind == JsonValueKind.String);
        var ctl = peer.Connect("ctl");
        peer.Connect("media");
        Assert.Equal("ok", (await ProvePin(ctl, "2468")).GetProperty("type").GetString());
        // After the PIN is accepted, the next ctl message is noencoder, then the offer closes and
        // the peer is disposed.
        Assert.Equal("noencoder", (await ctl.ReadJson()).GetProperty("type").GetString());
        Assert.True((await State(s => s.GetProperty("closed").GetBoolean())).GetProperty("closed").GetBoolean());
        Assert.Equal(0, manager.Sessions);
        Assert.True(peer.Disposed);
        manager.Dispose();
    }
}
