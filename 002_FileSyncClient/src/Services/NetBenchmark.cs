using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// Measures the network this client is on: HEAD latency to a test
/// website, NAT mapping across STUN, and whether the machine has a
/// global IPv6 address.
/// </summary>
public static class NetBenchmark
{
    /// <summary>
    /// Fires twice per measurement, at start and at end, even when it fails; a skipped call fires
    /// nothing.
    /// </summary>
    public static event Action? Changed;

    // Computed from the interfaces on each call, never stored.
    public static bool HasGlobalIpv6()
    {
        // An interface query that fails counts as having no global IPv6.
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Any(IsGlobalIpv6);
        }
        catch (NetworkInformationException) { return false; }
    }

    /// <summary>Two public STUN servers: comparing the ports they see
    /// is what tells the NAT type.</summary>
    public static readonly string[] DefaultStunServers = ["stun.l.google.com:19302", "stun1.l.google.com:19302"];

    /// <summary>
    /// One request that pays for connection setup, then four that feed the median.
    /// </summary>
    public const int Requests = 5;
    private const int KeepResults = 20;

    /// <summary>
    /// Shared so requests after the first reuse its connection. At 6 s each, five dead requests
    /// plus delays take about 30.75 s.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>Where the results live. Null turns saving and loading off.</summary>
    public static string? SavePath { get; set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "network-measurements.json");

    private static List<BenchResult> _history = [];
    private static bool _loaded;
    private static DateTime _last = DateTime.MinValue;
    private static bool _running;
    private static readonly object _lock = new();

    public static bool Running { get { lock (_lock) return _running; } }
    public static IReadOnlyList<BenchResult> History
    {
        // _history is kept oldest first; callers get a copy, newest first.
        get { lock (_lock) { Load(); return _history.AsEnumerable().Reverse().ToList(); } }
    }
    /// <summary>
    /// Null when nothing has been measured or loaded.
    /// </summary>
    public static BenchResult? Latest => History.FirstOrDefault();

    /// <summary>
    /// Measures, appends, fires Changed, and returns the result.
    /// A call while a measurement runs, or within minGapSeconds of the
    /// last one, measures nothing and returns null.
    /// </summary>
    /// <param name="websiteUrl">URL of a small file to time with HEAD
    /// requests.</param>
    public static async Task<BenchResult?> RunAsync(
        string websiteUrl, string reason, int minGapSeconds = 0,
        string[]? stunServers = null)
    {
        lock (_lock)
        {
            // _last starts at MinValue, so the first call always passes the gap check. A run that
            // throws never sets _last, so it starts no gap.
            if (_running || (DateTime.UtcNow - _last).TotalSeconds < minGapSeconds)
                return null;
            _running = true;
        }
        // Raised outside the lock, after Running already reads true.
        Changed?.Invoke();

        try
        {
            // The NAT probe and the website timing run together; waiting
            // for one before starting the other only made every
            // measurement later.
            var nat = ProbeNatAsync(stunServers ?? DefaultStunServers);
            var web = TimeWebsiteAsync(websiteUrl);

            // A SocketException from NAT work is caught inside the probe; any other exception from
            // either task reaches the finally below.
            await Task.WhenAll(nat, web);
            // Safe to read Result here: WhenAll has already completed both tasks.
            var (first, median, ok) = web.Result;

            var title = DescribeNetwork();
            // Local time is for display; the gap check uses _last, which is UTC.
            var result = new BenchResult(
                DateTime.Now, reason, title,
                HasGlobalIpv6(), nat.Result,
                first, median,
                ok, Requests);

            lock (_lock)
            {
                // Loading first keeps earlier results in the file instead of overwriting them with
                // this session's only.
                Load();
                _history.Add(result);
                // Drops the oldest: 21 entries lose index 0, leaving the newest 20.
                if (_history.Count > KeepResults) _history.RemoveRange(0, _history.Count - KeepResults);
                Save();
                _last = DateTime.UtcNow;
            }

            AppLog.Info("network",
                $"measured ({reason}): {result.Network}, " +
                $"direct connections {result.Nat}, IPv6 {(result.Ipv6 ? "yes" : "no")}, " +
                $"website {(result.MedianMs is double m ? m.ToString("0") + " ms" : "no answer")}");

            return result;
        }
        finally
        {
            // Without this reset every later call would return null.
            lock (_lock) _running = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// HEAD latency to the public test site. First request includes DNS,
    /// TCP and TLS; the rest reuse the connection and give the median
    /// every decision should read.
    /// </summary>
    private static async Task<(double? first, double? median, int ok)> TimeWebsiteAsync(string url)
    {
        // An unparsable URL sends nothing and reports zero answers.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return (null, null, 0);

        var times = new List<double>();
        double? first = null;

        for (int i = 0; i < Requests; i++)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, uri);
                // Returns once headers arrive; disposing the response frees the connection for the
                // next request.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                var ms = clock.Elapsed.TotalMilliseconds;
                // The first time carries DNS, TCP and TLS, so it stays out of the median.
                if (i == 0) first = ms;
                else times.Add(ms);
            }
            catch (Exception)
            {
                // A failed request simply does not count.
            }

            await Task.Delay(150);
        }

        times.Sort();
        // For an even count this takes the upper middle: [40, 42, 45, 60] gives 45.
        double? median = times.Count > 0 ? times[times.Count / 2] : null;
        // The first answer counts too: first plus 3 later answers gives ok 4 of 5.
        return (first, median, times.Count + (first is null ? 0 : 1));
    }

    // BenchResult.Kind reads this text back, so the "Wi-Fi" prefix and
    // "Cable" must stay spelled as they are.
    private static string DescribeNetwork()
    {
        var w = WifiInfo.Read();
        // Anything other than a Wi-Fi or wired kind lands on "No network", which Kind reads as
        // "none".
        return w.Kind switch
        {
            NetworkKind.WiFi => "Wi-Fi" + (w.Band is null ? "" : " " + w.Band)
                + (w.LinkMbps is int m ? $", {m} Mbps to the router" : "")
                + (string.IsNullOrEmpty(w.Ssid) ? "" : $" ({w.Ssid})"),
            NetworkKind.Wired => "Cable",
            _ => "No network",
        };
    }

    // Only an IPv6 address that is routable on the internet counts:
    // link-local, site-local, unique-local, multicast, Teredo, loopback,
    // none and any are all excluded.
    public static bool IsGlobalIpv6(IPAddress a)
        => a.AddressFamily == AddressFamily.InterNetworkV6
           && !a.IsIPv6LinkLocal
           && !a.IsIPv6SiteLocal
           && !a.IsIPv6UniqueLocal
           && !a.IsIPv6Multicast
           && !a.IsIPv6Teredo
           && !IPAddress.IsLoopback(a)
           && !a.Equals(IPAddress.IPv6None)
           && !a.Equals(IPAddress.IPv6Any);

    // ───────────────────────── NAT probe (RFC 5389) ─────────────────────────
    //
    // Public STUN servers answer one question: what does this host look
    // like to the outside. Two servers, two ports from one socket: equal
    // ports on both come back; different ports is a symmetric NAT, which
    // is what blocks WebRTC and leaves the relay as the only route to a
    // phone. The app sees NAT itself from here and needs no library or
    // account for it.

    /// <summary>Classification needs more than one mapping; a blocked host
    /// is still reported as such.</summary>
    public static async Task<string> ProbeNatAsync(string[] servers, int timeoutMs = 2000)
    {
        // One entry per server in order, null where no answer came.
        var mapped = new List<IPEndPoint?>();

        try
        {
            // One socket for every server, so differing ports mean the NAT gave one local port
            // several mappings.
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            foreach (var server in servers)
            {
                var endpoint = await ResolveAsync(server);
                // A null keeps the count per server; Classify drops it.
                if (endpoint is null) { mapped.Add(null); continue; }

                var request = BindingRequest(out var txid);
                await udp.SendAsync(request, request.Length, endpoint);

                // Each server gets its own timeout: two silent servers cost about 4 s plus DNS.
                using var cts = new CancellationTokenSource(timeoutMs);
                try
                {
                    while (true)
                    {
                        var got = await udp.ReceiveAsync(cts.Token);
                        var parsed = ParseMapped(got.Buffer, txid);
                        // Stray datagrams and late replies for another transaction id are skipped,
                        // within the same timeout.
                        if (parsed is null) continue;
                        mapped.Add(parsed);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    mapped.Add(null);
                }
            }
        }
        catch (SocketException)
        {
            // Mappings already collected are discarded on a socket failure.
            return "unknown";
        }

        return Classify(mapped);
    }

    private static async Task<IPEndPoint?> ResolveAsync(string server)
    {
        // Only an IPv4 address will do: the probe socket is IPv4.
        int split = server.LastIndexOf(':');
        string host = split < 0 ? server : server[..split];
        // Port 3478 applies when the entry has no colon.
        int port = split < 0 ? 3478 : int.Parse(server[(split + 1)..]);

        try
        {
            // A host with only IPv6 addresses yields null, which counts as no answer.
            var v4 = (await Dns.GetHostAddressesAsync(host))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return v4 is null ? null : new IPEndPoint(v4, port);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>No answer is blocked and one answer is not a verdict;
    /// two or more compare their ports.</summary>
    public static string Classify(IEnumerable<IPEndPoint?> mapped)
    {
        var answers = mapped.Where(m => m is not null).Select(m => m!).ToList();
        if (answers.Count == 0) return "blocked";
        if (answers.Count == 1) return "unknown";
        // Only ports are compared: 50000 and 50000 is "open", 50000 and 50012 is "symmetric".
        return answers.Select(a => a.Port).Distinct().Count() <= 1 ? "open" : "symmetric";
    }

    /// <summary>RFC 5389: a 20-byte Binding Request, 0x0001, magic cookie
    /// 0x2112A442, a 12-byte transaction id.</summary>
    public static byte[] BindingRequest(out byte[] transactionId)
    {
        transactionId = new byte[12];
        // A random id lets replies be matched to this request and others rejected.
        System.Security.Cryptography.RandomNumberGenerator.Fill(transactionId);

        var packet = new byte[20];
        // Bytes 2–3 stay zero: the message length, since no attributes follow.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(packet, 0x0001);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), 0x2112A442);
        transactionId.CopyTo(packet, 8);
        return packet;
    }

    /// <summary>
    /// The reflexive address inside a Binding Success. XOR-MAPPED wins over
    /// plain MAPPED when both are present (some servers send both), because
    /// RFC 3489 MAPPED is the one a NAT can be seen rewriting.
    /// </summary>
    public static IPEndPoint? ParseMapped(byte[] data, byte[] transactionId)
    {
        // 0x0101 is a Binding Success Response; anything shorter than the header is rejected.
        if (data.Length < 20
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data) != 0x0101) return null;
        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) != 0x2112A442
            || !data.AsSpan(8, 12).SequenceEqual(transactionId)) return null;

        // The buffer can hold more than the header's Length claims; reading
        // the whole buffer would walk into unrelated bytes and invent an
        // address.
        int length = Math.Min(data.Length, 20 + System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2)));
        const uint cookie = 0x2112A442;
        // RFC 5389 attribute types: 0x0020 is XOR-MAPPED-ADDRESS, 0x0001 MAPPED-ADDRESS.
        const ushort SrflxXor = 0x0020, Srflx = 0x0001;

        IPEndPoint? plain = null;
        int offset = 20;
        while (offset + 4 <= length)
        {
            ushort type = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
            ushort len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2));
            int start = offset + 4;
            // An attribute that claims more bytes than remain ends the walk; an address found
            // earlier is still returned.
            if (start + len > length) break;

            // Family byte 1 is IPv4; IPv6 answers are skipped. Eight bytes cover reserved, family,
            // port and address.
            if ((type == SrflxXor || type == Srflx) && len >= 8 && data[start + 1] == 1)
            {
                ushort port = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(start + 2));
                byte[] addr = data.AsSpan(start + 4, 4).ToArray();

                if (type == SrflxXor)
                {
                    // Port bytes 0xE3C2 become 0xE3C2 ^ 0x2112 = 0xC2D0, port 49872.
                    port ^= (ushort)(cookie >> 16);
                    var key = new byte[] { 0x21, 0x12, 0xA4, 0x42 }; // the cookie, over the address
                    for (int i = 0; i < 4; i++) addr[i] ^= key[i];
                    // Returned at once, so an XOR address wins even after a plain one.
                    return new IPEndPoint(new IPAddress(addr), port);
                }

                // A later plain address replaces an earlier one.
                plain = new IPEndPoint(new IPAddress(addr), port);
            }

            // Attributes are padded to four bytes
            offset = start + len + ((4 - len % 4) % 4);
        }

        // Null when no IPv4 address attribute was found.
        return plain;
    }

    // ───────────────────────── persistence ─────────────────────────

    private static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing or unreadable file is not retried.
        _loaded = true;
        if (SavePath is null) return;
        try
        {
            if (File.Exists(SavePath))
                _history = JsonSerializer.Deserialize<List<BenchResult>>(File.ReadAllText(SavePath)) ?? [];
        }
        catch (Exception)
        {
            // The next Save then replaces the unreadable file with new results only.
            _history = [];
        }
    }

    private static void Save()
    {
        if (SavePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            // The whole list is rewritten each time, oldest first.
            File.WriteAllText(SavePath, JsonSerializer.Serialize(_history));
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    /// <summary>Back to the unmeasured state, for tests: a previous
    /// test's run would otherwise still be saying "measuring".</summary>
    public static void ResetForTests()
    {
        lock (_lock)
        {
            _history = [];
            // The next access reads SavePath again, which a test may have changed.
            _loaded = false;
            _running = false;
            _last = DateTime.MinValue;
        }
    }
}
