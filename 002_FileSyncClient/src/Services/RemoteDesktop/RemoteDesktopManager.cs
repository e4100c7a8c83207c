using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using TelriRio.Agent;

[assembly: InternalsVisibleTo("FileSyncClient.Tests")]

namespace FileSyncClient.Services.RemoteDesktop;

/// <summary>
/// Makes this PC a remote-desktop host while signed in: asks the website (remote.php) for viewers'
/// offers, and answers each with its own peer and HostSession.
///
/// remote.php, as used here:
/// - poll → { offers: [{ sid, sdp, who?, fingerprint? }], candidates: [{ sid, candidate, mid }], ice_servers: [{ urls: [...] }] };
/// - answer { sid, sdp }, candidate { sid, candidate, mid }, close { sid };
/// - withdraw: this PC is no longer offered as a host.
/// </summary>
public sealed class RemoteDesktopManager : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly AppSettings _settings;
    private readonly IRemoteSite _site;
    private readonly PinVault _vault;
    private readonly IHostUi _ui;
    private readonly Func<List<string>, IRtcPeer> _newPeer;
    private readonly Dictionary<string, (HostSession Session, IRtcPeer Peer)> _sessions = new();
    private CancellationTokenSource? _cts;

    /// <summary>Built on the UI thread, whose queue shows the prompt and the banner.</summary>
    public RemoteDesktopManager(AppSettings settings, ApiClient api, string dataDir)
        : this(settings, new Site(api), new PinVault(Path.Combine(dataDir, "remote-desktop")),
               new WindowsHostUi(DispatcherQueue.GetForCurrentThread()), ice => new NativePeer(ice))
    { }

    internal RemoteDesktopManager(AppSettings settings, IRemoteSite site, PinVault vault, IHostUi ui, Func<List<string>, IRtcPeer> newPeer)
    {
        _settings = settings;
        _site = site;
        _vault = vault;
        _ui = ui;
        _newPeer = newPeer;
    }

    /// <summary>remote.php through ApiClient; Call waits for the reply.</summary>
    internal sealed class Site(ApiClient api) : IRemoteSite
    {
        public JsonElement Call(object body) => api.RemoteAsync(body).GetAwaiter().GetResult();
    }

    public int Sessions
    {
        get { lock (_sessions) return _sessions.Count; }
    }

    public void Start()
    {
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_settings.IsLoggedIn) Poll(ct);
                failures = 0;
            }
            catch (DeviceRemovedException) { }
            // Only the first failure in a streak is logged.
            catch (Exception ex) { if (failures++ == 0) AppLog.Warn("remote-desktop", "poll failed: " + ex.Message); }
            await Task.Delay(PollInterval, ct).ContinueWith(_ => { });
        }
    }

    private void Poll(CancellationToken ct)
    {
        var reply = _site.Call(new { action = "poll" });
        var ice = RtcHost.IceServers(reply);
        if (reply.TryGetProperty("offers", out var offers))
            foreach (var offer in offers.EnumerateArray().Select(x => x.Clone()))
                _ = Task.Run(() => AcceptAsync(offer, ice), ct);
        if (reply.TryGetProperty("candidates", out var candidates))
            foreach (var c in candidates.EnumerateArray())
            {
                IRtcPeer? peer;
                lock (_sessions) peer = _sessions.GetValueOrDefault(c.GetProperty("sid").GetString() ?? "").Peer;
                peer?.AddRemoteCandidate(c.GetProperty("candidate").GetString() ?? "",
                    c.TryGetProperty("mid", out var mid) ? mid.GetString() ?? "0" : "0");
            }
    }

    private async Task AcceptAsync(JsonElement offer, List<string> ice)
    {
        var sid = offer.GetProperty("sid").GetString() ?? "";
        // remote.php is told when this sid ends, whether or not a session was made for it.
        void Closed()
        {
            lock (_sessions) _sessions.Remove(sid);
            Later(new { action = "close", sid });
        }
        try
        {
            var peer = _newPeer(ice);
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            peer.LocalDescription += (sdp, type) => { if (type == "answer") answer.TrySetResult(sdp); };
            peer.LocalCandidate += (candidate, mid) => Later(new { action = "candidate", sid, candidate, mid });
            var session = new HostSession(peer, new HostSessionOptions
            {
                Security = new HostSecurity
                {
                    Vault = _vault,
                    // With a PIN set here the viewer proves it; without one the owner is asked.
                    Consent = _vault.HasPin ? ConsentMode.Pin : ConsentMode.Ask,
                    Who = offer.TryGetProperty("who", out var who) ? who.GetString() ?? "someone" : "someone",
                    ControllerFingerprint = offer.TryGetProperty("fingerprint", out var fp) ? fp.GetString() ?? "" : "",
                },
            }, _ui);
            lock (_sessions) _sessions[sid] = (session, peer);
            session.Closed += Closed;
            if (!session.Answer(offer.GetProperty("sdp").GetString() ?? "")) return;
            _site.Call(new { action = "answer", sid, sdp = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10)) });
        }
        catch (Exception ex)
        {
            AppLog.Warn("remote-desktop", "a viewer could not be answered: " + ex.Message);
            lock (_sessions) if (_sessions.Remove(sid, out var s)) { s.Session.Close(); return; }
            Closed();
        }
    }

    /// <summary>A best-effort call, off the caller's thread: Call waits for its reply, which must
    /// never happen on the UI thread (Dispose and sign-out close sessions from there).</summary>
    private void Later(object body) => Task.Run(() =>
    {
        try { _site.Call(body); } catch (Exception) { }
    });

    private void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        List<HostSession> open;
        lock (_sessions) open = _sessions.Values.Select(s => s.Session).ToList();
        foreach (var s in open) s.Close();
    }

    /// <summary>Ends every session and withdraws this PC as a host, before the sign-in is cleared.</summary>
    public async Task SignOutAsync()
    {
        Stop();
        await Task.Run(() => _site.Call(new { action = "withdraw" }));
    }

    public void Dispose() => Stop();
}
