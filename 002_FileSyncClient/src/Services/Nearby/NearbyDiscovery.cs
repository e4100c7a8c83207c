using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FileSyncClient.Services.Nearby;

/// <summary>
/// Finds other devices over UDP. A round sends a "query" and this device's own announcement:
/// "here" (with key, name, platform and transfer port) when Nearby is on and visible, else
/// "bye". Every device that is on and visible answers a query with "here" to whoever asked.
/// Rounds go to the LAN broadcast address, or only to the seeds when seeds are given.
/// </summary>
public sealed class NearbyDiscovery(NearbyIdentity identity, Func<NearbyOptions> options,
    int discoveryPort, int transferPort, string platform, IEnumerable<IPEndPoint>? seeds) : IDisposable
{
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Busy = TimeSpan.FromSeconds(3);
    // After NoteActive, rounds come every 3 s for this long.
    private static readonly TimeSpan ActiveFor = TimeSpan.FromMinutes(2);
    // A device not heard from in three idle rounds is gone.
    private static readonly TimeSpan PeerExpiry = TimeSpan.FromSeconds(95);
    // Answers get this long to come in before a round counts as a finished scan.
    private static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(1);

    private readonly IPEndPoint[] _targets = seeds?.ToArray() is { Length: > 0 } s
        ? s : [new IPEndPoint(IPAddress.Broadcast, discoveryPort)];
    private readonly ConcurrentDictionary<string, NearbyPeer> _peers = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private DateTime _activeUntil;

    public bool IsRunning => _udp != null;

    /// <summary>When the last round's answers were in; DateTime.MinValue until the first.</summary>
    public DateTime LastScan { get; private set; } = DateTime.MinValue;

    /// <summary>Devices heard from lately, by name.</summary>
    public IReadOnlyList<NearbyPeer> Peers
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            return _peers.Values.Where(p => now - p.LastSeen < PeerExpiry)
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_udp != null) return;
            var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.EnableBroadcast = true;
            try { udp.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort)); }
            catch (SocketException) { udp.Dispose(); throw; }
            _udp = udp;
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => ListenLoop(udp, _cts.Token));
            _ = Task.Run(() => ScanLoop(_cts.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            _udp?.Dispose();
            _udp = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>The window is in front: look more often for a while.</summary>
    public void NoteActive() => _activeUntil = DateTime.UtcNow + ActiveFor;

    /// <summary>A round now: others hear a new name, or that this device is off, at once.</summary>
    public void ScanNow()
    {
        if (!Round()) return;
        CancellationToken ct = _cts?.Token ?? CancellationToken.None;
        _ = Task.Delay(AnswerWait, ct).ContinueWith(t => { if (!t.IsCanceled) LastScan = DateTime.UtcNow; }, TaskScheduler.Default);
    }

    /// <summary>Drop a device from the list until it is heard from again.</summary>
    public void Forget(string id) => _peers.TryRemove(id, out _);

    private async Task ScanLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Round();
                await Task.Delay(AnswerWait, ct);
                LastScan = DateTime.UtcNow;
                await Task.Delay((DateTime.UtcNow < _activeUntil ? Busy : Idle) - AnswerWait, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Sends a query and this device's announcement to every target; false when stopped.</summary>
    private bool Round()
    {
        UdpClient? udp = _udp;
        if (udp == null) return false;
        byte[] query = Message("query"), me = Announcement();
        foreach (IPEndPoint target in _targets)
        {
            try
            {
                udp.Send(me, me.Length, target);
                udp.Send(query, query.Length, target);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // No network, or stopped meanwhile: the next round tries again.
            }
        }
        return true;
    }

    private byte[] Announcement()
    {
        NearbyOptions o = options();
        return Message(o != null && o.Enabled && o.Visible ? "here" : "bye");
    }

    private byte[] Message(string kind)
    {
        NearbyOptions o = options();
        return JsonSerializer.SerializeToUtf8Bytes(new Packet
        {
            App = "nearby", Version = 1, Kind = kind, Id = identity.Id,
            Key = kind == "here" ? Convert.ToBase64String(identity.PublicKey) : "",
            Name = kind == "here" ? NearbyProtocol.CleanName(o?.Name) : "",
            Platform = platform, Port = transferPort,
        });
    }

    private async Task ListenLoop(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            Packet? p;
            try { p = JsonSerializer.Deserialize<Packet>(Encoding.UTF8.GetString(r.Buffer)); }
            catch (JsonException) { continue; }
            if (p == null || p.App != "nearby" || p.Version != 1 || p.Id == identity.Id) continue;

            switch (p.Kind)
            {
                case "query":
                    // Only a device that is on and visible answers.
                    NearbyOptions o = options();
                    if (o == null || !o.Enabled || !o.Visible) break;
                    byte[] me = Message("here");
                    try { await udp.SendAsync(me, me.Length, r.RemoteEndPoint); }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
                    break;
                case "here":
                    byte[] key;
                    try { key = Convert.FromBase64String(p.Key); }
                    catch (FormatException) { break; }
                    // The key must hash to the id, as in an offer.
                    if (key.Length == 0 || NearbyIdentity.IdOf(key) != p.Id || p.Port is < 1 or > 65535) break;
                    _peers[p.Id] = new NearbyPeer(p.Id, key, NearbyProtocol.CleanName(p.Name),
                        p.Platform ?? "", r.RemoteEndPoint.Address, p.Port, DateTime.UtcNow);
                    break;
                case "bye":
                    _peers.TryRemove(p.Id, out _);
                    break;
            }
        }
    }

    private sealed class Packet
    {
        public string App { get; set; } = "";
        public int Version { get; set; }
        public string Kind { get; set; } = "";
        public string Id { get; set; } = "";
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Platform { get; set; }
        public int Port { get; set; }
    }
}
