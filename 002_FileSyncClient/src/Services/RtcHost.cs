/*
 * Runs the PC side of direct phone links. A poll loop asks the server API for pending offers,
 * relay assignments, encrypted fallback jobs and guest work, and hands each item to a background
 * task. Each offer must carry a valid signature from the paired phone, may set up a shared
 * fallback key, and is answered either over the custom UDP transport (offers starting "FSU1 ") or
 * over the native peer runtime, with candidates exchanged through the same API. Open links are
 * kept per phone under a lock, and each carries a tunnel to the local URL. Cached or fetched
 * tuning values set the poll intervals, and the wait between passes shortens after activity and
 * lengthens after failures.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services.Fsu;

namespace FileSyncClient.Services;

/// <summary>
/// Connects this PC to the phones directly, so photos and files travel without the server in between.
///
/// Every few seconds it asks the server for new connection requests and answers each one, either
/// over the native peer runtime or over this program's own UDP transport. When no direct link can
/// be made, the server passes on encrypted requests that this PC answers and encrypts in return.
/// </summary>
public sealed class RtcHost : IPollStatus
{
    /// <summary>Largest amount queued on one connection before the sending waits for it to drain.</summary>
    private const long SendQueueLimit = 4 << 20;

    /// <summary>Whether this PC is allowed to answer right now; asked before every poll.</summary>
    private readonly Func<bool> _enabled;
    /// <summary>
    /// Every server call goes through this delegate: polls, answers, candidates, closes and
    /// fallback results. The "action" field of the object passed in selects the operation.
    /// </summary>
    private readonly Func<object, Task<JsonElement>> _api;
    /// <summary>
    /// This id is built into the text a phone signs, so an offer signed for a different PC fails
    /// verification here.
    /// </summary>
    private readonly long _myDeviceId;
    /// <summary>
    /// Signs every answer, including the key-exchange answer, that this PC sends back.
    /// </summary>
    private readonly ECDsa _myKey;
    /// <summary>
    /// Looks up a paired phone's public key by id. A null result makes the offer count as
    /// unverified, so it is closed.
    /// </summary>
    private readonly Func<long, ECDsa> _phoneKey;
    /// <summary>
    /// Target that both the tunnels and the fallback answerer forward requests to.
    /// </summary>
    private readonly string _localUrl;
    /// <summary>
    /// Increments use Interlocked so the status properties can read the counters from other
    /// threads.
    /// </summary>
    private long _polls;
    private long _pollFailures;

    /// <summary>
    /// Only stores the dependencies; nothing happens until RunAsync starts the loop.
    /// </summary>
    public RtcHost(Func<bool> enabled, Func<object, Task<JsonElement>> api, long myDeviceId, ECDsa myKey, Func<long, ECDsa> phoneKey, string localUrl)
    {
        _enabled = enabled;
        _api = api;
        _myDeviceId = myDeviceId;
        _myKey = myKey;
        _phoneKey = phoneKey;
        _localUrl = localUrl;
    }

    /// <summary>
    /// Whether phone-to-phone relays may be used at all. With it off the relay link gets an empty
    /// assignment at the next poll.
    /// </summary>
    public Func<bool> UseRelays { get; set; }

    /// <summary>The relay pool this PC was last assigned.</summary>
    public Services.Relays.RelayLink? Relays { get; set; }

    /// <summary>True while relay use is switched on.</summary>
    public bool UsingRelays => UseRelays?.Invoke() == true;

    /// <summary>
    /// Ask the poll loop to check now instead of wherever its clock says it is. Boosting also counts
    /// as activity, so the quick rhythm carries on afterwards.
    /// </summary>
    public void Boost()
    {
        // Counts as activity, so the next rhythm decision stays quick for ActiveWindow from now.
        _lastActivity = DateTime.UtcNow;
        // Releasing only at count zero keeps the semaphore at one at most. Several boosts before
        // the loop waits then end a single wait instead of cutting short later ones too.
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    /// <summary>
    /// Separate endpoint for performance settings. When it is null, RunAsync neither loads the
    /// cache nor fetches settings.
    /// </summary>
    public Func<object, Task<JsonElement>>? TuningApi { get; set; }

    /// <summary>Where the last set of performance settings was kept, so the next start is right from the first poll.</summary>
    public string TuningCachePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "tuning.json");

    /// <summary>
    /// Version from the last settings reply, sent with the next request and kept in the cache.
    /// </summary>
    private string _tuningVersion = "";
    /// <summary>
    /// MinValue makes the first refresh fetch at once, unless the cache supplied a fetch time.
    /// </summary>
    private DateTime _tuningFetched = DateTime.MinValue;
    /// <summary>
    /// Period between fetches, always clamped to 1–168 hours wherever it is set.
    /// </summary>
    private TimeSpan _tuningRefresh = TimeSpan.FromHours(24);
    /// <summary>
    /// Set one hour ahead after a failed fetch; until then RefreshTuningAsync returns early.
    /// </summary>
    private DateTime _tuningRetryAt = DateTime.MinValue;

    /// <summary>
    /// Restores version, fetch time, refresh period and values from the cache so the first poll
    /// already uses them. A missing file or any parse error leaves the defaults unchanged.
    /// </summary>
    private void LoadTuning()
    {
        try
        {
            if (!File.Exists(TuningCachePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(TuningCachePath));
            var root = doc.RootElement;
            _tuningVersion = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            // Converted to UTC because RefreshTuningAsync compares it with DateTime.UtcNow.
            if (root.TryGetProperty("fetched_at", out var at) && at.TryGetDateTime(out var fetched)) _tuningFetched = fetched.ToUniversalTime();
            // Clamping example: refresh_hours 500 becomes 168 hours, and 0 becomes 1.
            if (root.TryGetProperty("refresh_hours", out var re) && re.TryGetInt32(out var refresh)) _tuningRefresh = TimeSpan.FromHours(Math.Clamp(refresh, 1, 168));
            if (root.TryGetProperty("values", out var values)) ApplyTuning(values);
        }
        catch (Exception) { }
    }

    /// <summary>True if the value is present and within bounds.</summary>
    internal static bool Num(JsonElement values, string name, double min, double max, out double n)
    {
        // The out value must be assigned. When the method returns false, n may still hold a parsed
        // out-of-range number, so callers use it only on true.
        n = 0;
        // Example: pc_active_poll_seconds 1.5 with min 2 returns false, and the current interval
        // stays.
        return values.TryGetProperty(name, out var e) && e.TryGetDouble(out n) && n >= min && n <= max;
    }

    /// <summary>
    /// Applies what the website sent back; values outside their bounds are ignored. An empty reply
    /// changes nothing.
    /// </summary>
    private void ApplyTuning(JsonElement values)
    {
        // The active interval is applied first, so the idle check below compares against the new
        // value.
        if (Num(values, "pc_active_poll_seconds", 2, 60, out var active)) PollInterval = TimeSpan.FromSeconds(active);
        // Idle is raised to at least the active interval: active 10 with idle 5 gives idle 10 s.
        if (Num(values, "pc_idle_poll_seconds", 2, 600, out var idle)) IdlePollInterval = TimeSpan.FromSeconds(Math.Max(idle, PollInterval.TotalSeconds));
        // Window is read in minutes, from 1 to 120.
        if (Num(values, "pc_active_window_minutes", 1, 120, out var win)) ActiveWindow = TimeSpan.FromMinutes(win);
    }

    /// <summary>
    /// Fetches only when an API is set, the refresh period has passed since the last fetch, and any
    /// retry delay is over. It then applies the values and rewrites the cache.
    /// </summary>
    private async Task RefreshTuningAsync(CancellationToken ct)
    {
        var api = TuningApi;
        var now = DateTime.UtcNow;
        // Example: fetched 23 h ago with a 24 h period, so this returns without a call.
        if (api is null || now - _tuningFetched < _tuningRefresh || now < _tuningRetryAt) return;
        try
        {
            var r = await api(new { version = _tuningVersion });
            // A reply without a version keeps the previous one.
            _tuningVersion = r.TryGetProperty("version", out var v) ? v.GetString() ?? "" : _tuningVersion;
            if (r.TryGetProperty("refresh_hours", out var re) && re.TryGetInt32(out var refresh)) _tuningRefresh = TimeSpan.FromHours(Math.Clamp(refresh, 1, 168));
            // Recorded before the cache write, so a failing write still counts as a fetch, and the
            // next fetch waits a full period.
            _tuningFetched = now;
            if (r.TryGetProperty("values", out var values))
            {
                ApplyTuning(values);
                Log?.Invoke($"performance settings updated from the website: active {PollInterval.TotalSeconds:0} s, idle {IdlePollInterval.TotalSeconds:0} s, window {ActiveWindow.TotalMinutes:0} min");
            }
            // Creates the settings folder, which the first write needs.
            Directory.CreateDirectory(Path.GetDirectoryName(TuningCachePath)!);
            // A reply without values keeps the previously saved values in the cache, so a later
            // start still finds them.
            var saved = r.TryGetProperty("values", out var all) ? all.GetRawText() : ReadSavedValues();
            // Built by hand: the values are inserted as raw JSON, and the version and time are
            // serialized so they are quoted and escaped. Hours are written as an integer because
            // LoadTuning reads them with TryGetInt32.
            await File.WriteAllTextAsync(TuningCachePath, "{\"version\":" + JsonSerializer.Serialize(_tuningVersion)
                + ",\"fetched_at\":" + JsonSerializer.Serialize(now)
                + ",\"refresh_hours\":" + (int)_tuningRefresh.TotalHours
                + ",\"values\":" + saved + "}", ct);
        }
        catch (DeviceRemovedException) { }
        catch (Exception ex)
        {
            // The current values stay in force, and the next attempt waits an hour even if the
            // refresh period has passed.
            _tuningRetryAt = now.AddHours(1);
            Log?.Invoke("could not read the performance settings (the current ones stay): " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the cached "values" object as raw JSON, or "{}" when the file is missing, unreadable
    /// or lacks it. The rewritten cache therefore always stays valid JSON.
    /// </summary>
    private string ReadSavedValues()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(TuningCachePath));
            return doc.RootElement.TryGetProperty("values", out var v) ? v.GetRawText() : "{}";
        }
        catch (Exception) { return "{}"; }
    }

    /// <summary>How often the server is asked for new connection requests while this PC is active.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>How often the server is asked while this PC has seen no activity for a while.</summary>
    public TimeSpan IdlePollInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How long after the last activity this PC keeps checking at the quick rhythm.</summary>
    public TimeSpan ActiveWindow { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Starting at now puts the loop in the quick rhythm for ActiveWindow after launch.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;
    /// <summary>
    /// Starts at zero. The loop waits on it with a timeout, and Boost or a relay Wake releases it
    /// to end that wait early.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>Local address handed to the native peer runtime.</summary>
    public string BindAddress { get; set; }

    /// <summary>How long a new connection may take to open before it is given up.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 45;

    /// <summary>Most connections held to one phone at a time; a new request beyond this closes the oldest.</summary>
    public int MaxLinksPerPhone { get; set; } = 4;

    /// <summary>
    /// Counts only links marked Connected, not attempts still being set up. The lock is needed
    /// because accept tasks change the lists.
    /// </summary>
    public int ConnectedPeers
    {
        get { lock (_peers) return _peers.Values.Sum(list => list.Count(p => p.Connected)); }
    }

    /// <summary>
    /// May include expired keys until the next successful poll sweeps them.
    /// </summary>
    public int FallbackKeysHeld => _httpFallbackKeys.Count;

    public long Polls => Interlocked.Read(ref _polls);
    public long PollFailures => Interlocked.Read(ref _pollFailures);
    /// <summary>
    /// Local time, as is NextPollAt.
    /// </summary>
    public DateTime? LastPollAt { get; private set; }
    public double LastPollMs { get; private set; }
    public string? LastPollError { get; private set; }
    public DateTime NextPollAt { get; private set; }
    /// <summary>
    /// Phone id to its links, oldest first. Every access locks on this dictionary.
    /// </summary>
    private readonly Dictionary<long, List<Peer>> _peers = new();
    /// <summary>Keys for the CGNAT fallback, by session.</summary>
    private readonly ConcurrentDictionary<long, (byte[] Key, DateTime ExpiresAt)> _httpFallbackKeys = new();
    /// <summary>
    /// Sliding lifetime: each fallback job for a session pushes its expiry another 15 minutes
    /// ahead.
    /// </summary>
    private static readonly TimeSpan HttpFallbackKeyTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Recomputed after every pass, whether the pass succeeded or not.
    /// </summary>
    public bool InQuickRhythm { get; private set; }

    public bool Active => _enabled();

    public event Action<string>? Log;
    /// <summary>
    /// Receives each guest job together with this reply's ICE list. It runs fire-and-forget, and
    /// nothing awaits its result.
    /// </summary>
    public Func<JsonElement, List<string>, CancellationToken, Task>? GuestHandler { get; set; }
    /// <summary>
    /// One link attempt to a phone. It holds whichever transport objects the chosen path created,
    /// so Close can tear down any of them.
    /// </summary>
    private sealed class Peer
    {
        /// <summary>
        /// Cancelling this token stops the set-up waits and the speed watchers for this link.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
        public NativePeer? Connection;
        public FsuConnection? Fsu;
        public RtcTunnel? Tunnel;
        public NativeChannel? Channel;
        /// <summary>
        /// Volatile because transport callbacks set it while set-up and watcher loops read it on
        /// other threads.
        /// </summary>
        public volatile bool Connected;

        /// <summary>
        /// Cancels first so the waiting loops stop, then disposes each part on its own. One
        /// throwing does not keep the others open.
        /// </summary>
        public void Close()
        {
            Cts.Cancel();
            try { Tunnel?.Dispose(); } catch (Exception) { }
            try { Connection?.Dispose(); } catch (Exception) { }
            try { Fsu?.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// What a phone signs when offering: this PC's id and the offer. The id keeps the signature from
    /// being replayed against another PC.
    /// </summary>
    public static byte[] OfferText(long pcId, string sdp)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-offer\n{pcId}\n{sdp}");

    /// <summary>
    /// Binds the session and the phone id, so an answer cannot be reused for another session or
    /// phone.
    /// </summary>
    public static byte[] AnswerText(long session, long phoneId, string sdp)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-answer\n{session}\n{phoneId}\n{sdp}");

    // Variants that also bind the key-exchange public key: see RtcHttpCrypto.
    public static byte[] OfferKxText(long pcId, string sdp, string kxPublicB64)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-offer-kx\n{pcId}\n{sdp}\n{kxPublicB64}");

    /// <summary>
    /// Adds the PC's key-exchange public key to the signed text, so that key cannot be swapped in
    /// transit.
    /// </summary>
    public static byte[] AnswerKxText(long session, long phoneId, string sdp, string kxPublicB64)
        => Encoding.UTF8.GetBytes($"FileSync-RTC-answer-kx\n{session}\n{phoneId}\n{sdp}\n{kxPublicB64}");

    /// <summary>
    /// Keeps answering connection requests until cancelled. Whether this PC is switched on is re-read
    /// on every pass; on the way out whatever is connected is closed.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Consecutive failed passes. It drives both the slower wait and logging only the first
        // failure.
        var failures = 0;

        // The cache is read once, before the first pass.
        if (TuningApi is not null) LoadTuning();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // While disabled, nothing is polled, but the loop still waits its interval and
                // keeps the failure count.
                if (_enabled())
                {
                    // Runs before the poll so new intervals already shape this pass's wait.
                    await RefreshTuningAsync(ct);
                    Interlocked.Increment(ref _polls);
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Relays are requested only when both the switch is on and a relay link
                    // exists.
                    var useRelays = UseRelays?.Invoke() == true && Relays != null;
                    // The cast is needed because the two anonymous types differ.
                    var reply = await _api(useRelays ? new { action = "poll", use_relays = true } : (object)new { action = "poll" });
                    // Runs even when relays are not wanted, so the link receives an empty
                    // assignment.
                    if (Relays != null) TakeRelays(reply, useRelays);
                    LastPollMs = clock.Elapsed.TotalMilliseconds;
                    LastPollAt = DateTime.Now;
                    LastPollError = null;
                    if (failures > 0) Log?.Invoke("the website answers again");
                    failures = 0;
                    // Computed once and shared by every session, and every guest, in this reply.
                    var ice = IceServers(reply);
                    // Clone detaches each element from the reply's document, so the background
                    // task can read it after this pass moves on.
                    foreach (var session in reply.GetProperty("sessions").EnumerateArray().Select(x => x.Clone()))
                    {
                        _lastActivity = DateTime.UtcNow;
                        // Not awaited: each offer is set up alongside the others, and Start
                        // catches its own errors.
                        _ = Task.Run(() => AcceptAsync(session, ice, ct), ct);
                    }
                    // Work the website handed back for a connection that could not be set up:
                    // requests are encrypted with a key this PC alone holds, so the website passes
                    // them on without being able to read them. The reply is encrypted with the same
                    // key here before it goes back.
                    if (reply.TryGetProperty("http_jobs", out var httpJobs) && httpJobs.ValueKind == JsonValueKind.Array)
                    {
                        // Each job likewise runs on its own, using the session key stored when its
                        // offer arrived.
                        foreach (var job in httpJobs.EnumerateArray().Select(x => x.Clone()))
                        {
                            _lastActivity = DateTime.UtcNow;
                            _ = Task.Run(() => AnswerHttpJobAsync(job, ct), ct);
                        }
                    }
                    // Expired keys are dropped once per successful pass.
                    SweepHttpFallbackKeys();
                    // Read into a local so the value checked for null is the same one every job
                    // below uses.
                    var guest = GuestHandler;
                    if (guest is not null && reply.TryGetProperty("guests", out var guests) && guests.ValueKind == JsonValueKind.Array)
                        foreach (var job in guests.EnumerateArray().Select(x => x.Clone()))
                        {
                            _lastActivity = DateTime.UtcNow;
                            _ = Task.Run(() => guest(job, ice, ct), ct);
                        }
                    // Open links count as activity, which keeps the quick rhythm while a phone is
                    // connected.
                    if (ConnectedPeers > 0) _lastActivity = DateTime.UtcNow;
                }
            }
            catch (DeviceRemovedException) { }
            catch (Exception ex)
            {
                // Counted across the whole run, unlike the local failures count, which resets on
                // success.
                Interlocked.Increment(ref _pollFailures);
                LastPollError = ex.Message;
                // The post-increment test is true only for the first failure in a row, so only
                // that one is logged.
                if (failures++ == 0) Log?.Invoke($"poll failed (further failures are not repeated; checks slow down to once a minute): {ex.Message}");
            }

            // While a relayed peer is alive the quick rhythm steps aside.
            InQuickRhythm = DateTime.UtcNow - _lastActivity < ActiveWindow
                && (Relays?.Alive ?? 0) == 0;
            // Quick rhythm uses PollInterval; otherwise IdlePollInterval applies.
            var interval = InQuickRhythm ? PollInterval : IdlePollInterval;
            // The wait grows with each failure, capped at 60 s or the interval if that is longer.
            // Interval 4 s: 1 failure gives min(60, 8) = 8 s, and 20 failures give min(60, 84) =
            // 60 s. Interval 120 s with 1 failure gives 120 s.
            var wait = failures == 0 ? interval
                : TimeSpan.FromSeconds(Math.Min(Math.Max(60, interval.TotalSeconds), interval.TotalSeconds * (1 + failures)));
            // Shown to status readers; it ignores an early wake.
            NextPollAt = DateTime.Now + wait;
            // Returns early when released. Cancellation breaks out of the loop so the peers below
            // get closed.
            try { await _wake.WaitAsync(wait, ct); } catch (OperationCanceledException) { break; }
        }

        // Closes every tracked link on exit. The lists themselves are left as they are.
        lock (_peers)
            foreach (var p in _peers.Values.SelectMany(list => list)) p.Close();
    }

    /// <summary>Gives a relay link this poll's assignment - empty when this PC has not asked, has
    /// switched relay use off, or has nothing to connect to right now.</summary>
    private void TakeRelays(JsonElement reply, bool wanted)
    {
        // The caller has already checked that Relays is set.
        var r = Relays!;
        // Subscribes once, so relay events can wake the loop by the same single-release rule as
        // Boost.
        if (!_relaysHooked)
        {
            _relaysHooked = true;
            r.Wake += () => { if (_wake.CurrentCount == 0) _wake.Release(); };
        }
        // Starts empty, so not wanting relays, or a reply without "relays", hands the link an
        // empty assignment.
        var list = new List<Services.Relays.RelayAssignment>();
        if (wanted && reply.TryGetProperty("relays", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
            {
                // An entry missing a field or with a non-numeric port throws, so it is skipped
                // while the others are kept.
                try
                {
                    var host = item.GetProperty("host").GetString();
                    var pin = item.GetProperty("pin").GetString();
                    var token = item.GetProperty("token").GetString();
                    // Empty host, pin or token skips the entry as well.
                    if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(token)) continue;
                    list.Add(new Services.Relays.RelayAssignment(host, item.GetProperty("port").GetInt32(), pin, token));
                }
                catch (Exception) { }
            }
        // Replaces the link's assignments with this pass's list.
        r.SetAssignments(list);
    }

    private bool _relaysHooked;

    /// <summary>Answers one request the website passed on and posts the result back encrypted.</summary>
    private async Task AnswerHttpJobAsync(JsonElement job, CancellationToken ct)
    {
        // GetProperty throws on a missing field, which ends this job without posting any result.
        var id = job.GetProperty("id").GetInt64();
        var reqId = job.GetProperty("req_id").GetInt64();
        var session = job.GetProperty("session").GetInt64();
        var encoded = job.GetProperty("enc_b64").GetString() ?? "";
        // Without a key for the session, the website gets an error result it can show, instead of
        // silence.
        if (!_httpFallbackKeys.TryGetValue(session, out var keyEntry))
        {
            await Safe(() => _api(new { action = "http_result", id, error = "This connection is no longer available on this PC. Try reconnecting." }));
            return;
        }
        // Extends the key's lifetime from now, so a session in steady use outlives the original 15
        // minutes.
        _httpFallbackKeys[session] = (keyEntry.Key, DateTime.UtcNow + HttpFallbackKeyTtl);
        // Yields either an encrypted result or an error message, and the post below sends
        // whichever is set.
        var (resultEncB64, error) = await RtcHttpFallback.AnswerAsync(reqId, encoded, keyEntry.Key, _localUrl, ct);
        // Safe swallows a failed post; the job is not retried from here.
        await Safe(() => _api(resultEncB64 is not null
            ? new { action = "http_result", id, enc_b64 = resultEncB64 }
            : (object)new { action = "http_result", id, error }));
    }

    /// <summary>
    /// Drops keys whose expiry has passed. ConcurrentDictionary allows removal while it is being
    /// enumerated.
    /// </summary>
    private void SweepHttpFallbackKeys()
    {
        var now = DateTime.UtcNow;
        foreach (var entry in _httpFallbackKeys)
            if (entry.Value.ExpiresAt < now)
                _httpFallbackKeys.TryRemove(entry.Key, out _);
    }

    /// <summary>
    /// Flattens the "urls" of every server into one list. A missing "ice_servers" gives an empty
    /// list, but a server without "urls" throws.
    /// </summary>
    internal static List<string> IceServers(JsonElement reply)
    {
        var list = new List<string>();
        if (reply.TryGetProperty("ice_servers", out var arr))
            foreach (var server in arr.EnumerateArray())
                foreach (var url in server.GetProperty("urls").EnumerateArray())
                    if (url.GetString() is { } s) list.Add(s);
        return list;
    }

    /// <summary>
    /// Answers one request. Only requests whose offer is signed by a paired phone's own key are
    /// answered; anything signed by someone else is closed and ignored.
    /// </summary>
    private Task AcceptAsync(JsonElement offer, List<string> ice, CancellationToken ct)
    {
        var session = offer.GetProperty("session").GetInt64();
        var phoneId = offer.GetProperty("phone_id").GetInt64();
        var sdp = offer.GetProperty("sdp").GetString() ?? "";
        var sig = offer.GetProperty("sig").GetString() ?? "";
        // Null when the phone is not paired, which fails verification below.
        var key = _phoneKey(phoneId);
        bool verified;
        // Verifies against this PC's own id. Malformed base64 or a bad key throws and counts as
        // unverified.
        try { verified = key is not null && key.VerifyData(OfferText(_myDeviceId, sdp), Convert.FromBase64String(sig), HashAlgorithmName.SHA256); }
        catch (Exception) { verified = false; }
        if (!verified)
        {
            Log?.Invoke($"refused connection request {session}: not signed by a paired phone");
            // A refused request is closed on the server, and no peer is created for it.
            return Safe(() => _api(new { action = "close", session }));
        }

        // Stays null unless a signed key exchange succeeds. It decides whether an answer carries
        // "kx" and whether the session is closed at the end.
        byte[]? myKxPublic = null;
        // The key exchange is optional. A missing, empty or unpackable blob just means no fallback
        // key for this session.
        if (offer.TryGetProperty("kx", out var kxEl)
            && kxEl.GetString() is { Length: > 0 } kxBlob
            && RtcHttpCrypto.TryUnpackKx(kxBlob, out var kxPublic, out var kxSig))
        {
            bool kxVerified;
            // The signature must cover this PC's id, the offer and the phone's exchange public key
            // together.
            try { kxVerified = key is not null && key.VerifyData(OfferKxText(_myDeviceId, sdp, Convert.ToBase64String(kxPublic)), kxSig, HashAlgorithmName.SHA256); }
            catch (Exception) { kxVerified = false; }
            if (kxVerified)
            {
                try
                {
                    // A fresh key pair per session, with the derived key stored under the session
                    // id for AnswerHttpJobAsync.
                    var (priv, pub) = RtcHttpCrypto.GenerateEphemeral();
                    var k = RtcHttpCrypto.DeriveSessionKey(priv, kxPublic);
                    _httpFallbackKeys[session] = (k, DateTime.UtcNow + HttpFallbackKeyTtl);
                    myKxPublic = pub;
                }
                catch (Exception ex) { Log?.Invoke($"phone {phoneId}: could not set up the CGNAT fallback for this connection: {ex.Message}"); }
            }
        }

        // Counts API calls per action for the set-up summary logged at the end.
        var hits = new ConcurrentDictionary<string, int>();
        // Every server call made during set-up goes through this so it is counted.
        Task<JsonElement> Send(string action, object body) { hits.AddOrUpdate(action, 1, (_, n) => n + 1); return _api(body); }

        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The peer is registered before set-up starts, so Close from the limit below or from
        // RunAsync can stop it mid-way.
        var peer = new Peer();
        lock (_peers)
        {
            if (!_peers.TryGetValue(phoneId, out var list)) _peers[phoneId] = list = new();
            list.Add(peer);
            // Closes the oldest links beyond the limit. With the default 4, a fifth request closes
            // list[0]. Math.Max keeps at least one even when the setting is 0.
            while (list.Count > Math.Max(1, MaxLinksPerPhone)) { list[0].Close(); list.RemoveAt(0); }
        }

        // Can run more than once for the same peer; on later runs the list removal simply finds
        // nothing. It also drops the phone's entry once its list is empty.
        void Remove()
        {
            peer.Connected = false;
            peer.Close();
            lock (_peers)
            {
                if (_peers.TryGetValue(phoneId, out var list)) { list.Remove(peer); if (list.Count == 0) _peers.Remove(phoneId); }
            }
        }

        // Called with the reason the transport reports when it closes.
        void Failed(string reason)
        {
            Log?.Invoke($"phone {phoneId}: link ended ({reason})");
            Remove();
        }

        // Custom UDP transport: exchanges keys, learns this PC's public endpoint, answers, and
        // then waits for the link to open.
        async Task AcceptFsu()
        {
            // After the 5-character "FSU1 " prefix, the offer is JSON holding the phone's endpoint
            // and exchange public key.
            var phoneOffer = JsonDocument.Parse(sdp.Substring(5)).RootElement.Clone();
            var phoneEndpoint = IPEndPoint.Parse(phoneOffer.GetProperty("ep").GetString()!);
            var phonePublic = Convert.FromBase64String(phoneOffer.GetProperty("key").GetString()!);
            // Disposed when this method ends; only the keys derived from it are used afterwards.
            using var exchangeKey = FsuKeys.NewKey();
            var myPublic = FsuKeys.PublicBytes(exchangeKey);
            // Both public keys go into the derivation along with the shared secret.
            var keys = FsuKeys.Derive(FsuKeys.Agree(exchangeKey, phonePublic), phonePublic, myPublic);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the OS pick a free port, and the STUN query then learns how that port
            // looks from outside.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            var publicEndpoint = await FsuStun.QueryAsync(socket, "stun.l.google.com", 19302);
            // Without a public endpoint there is nothing to tell the phone. The socket is closed,
            // and the exception reaches Start's catch.
            if (publicEndpoint is null)
            {
                socket.Dispose();
                throw new IOException("This PC could not find its public address.");
            }
            // Same format as the offer: prefix plus JSON with endpoint and public key.
            var answerSdp = "FSU1 " + JsonSerializer.Serialize(new { ep = publicEndpoint.ToString(), key = Convert.ToBase64String(myPublic) });
            var signed = Convert.ToBase64String(_myKey.SignData(AnswerText(session, phoneId, answerSdp), HashAlgorithmName.SHA256));
            // The key-exchange reply is added only when a fallback key was made for this session.
            var answerKx = myKxPublic is null ? null : RtcHttpCrypto.PackKx(myKxPublic, _myKey.SignData(AnswerKxText(session, phoneId, answerSdp, Convert.ToBase64String(myKxPublic)), HashAlgorithmName.SHA256));
            // Stored on the peer so Close disposes it; it is built on the socket bound above.
            var connection = peer.Fsu = new FsuConnection(new FsuUdpPort(socket, phoneEndpoint), keys.PcKey, keys.PhoneKey, false);
            var tunnel = peer.Tunnel = new RtcTunnel((data, token) => SendOnFsu(connection, data, token), _localUrl);
            connection.Message += tunnel.OnMessage;
            // Opening marks the link connected and starts the once-every-2-seconds speed log.
            connection.Opened += () =>
            {
                peer.Connected = true;
                Log?.Invoke($"phone {phoneId}: Connected (our own transport)");
                WatchFsuAsync(peer, phoneId, connection);
            };
            connection.Closed += Failed;
            // Started before the answer is sent, so this PC is already listening when the phone
            // learns the endpoint.
            connection.Start();
            await Send("answer", new { action = "answer", session, sdp = answerSdp, sig = signed, kx = answerKx });

            // Checks every 100 ms until opened, timed out or cancelled. A Close during the delay
            // throws into Start's catch, which logs it and removes the peer.
            var deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
            while (!connection.IsOpen && DateTime.UtcNow < deadline && !peer.Cts.IsCancellationRequested && !ct.IsCancellationRequested)
                await Task.Delay(100, peer.Cts.Token);
            if (!connection.IsOpen)
            {
                Log?.Invoke($"phone {phoneId}: no direct connection within {ConnectTimeoutSeconds} s (our own transport)");
                Remove();
            }
        }

        // Chooses the transport, runs the set-up, and always ends with the optional close call and
        // a summary log.
        async Task Start()
        {
            try
            {
                // Our own transport is used when the phone offered it.
                if (sdp.StartsWith("FSU1 ", StringComparison.Ordinal))
                {
                    await AcceptFsu();
                    return;
                }

                // Native path: the runtime produces the answer and local candidates through
                // events.
                peer.Connection = new NativePeer(ice, BindAddress);

                // Continuations run asynchronously, so code awaiting the answer does not run on
                // the runtime's event thread.
                var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                peer.Connection.LocalDescription += (text, type) => { if (type is "answer") answer.TrySetResult(text); };
                peer.Connection.LocalCandidate += (candidate, mid) =>
                {
                    // Strips any "a=" prefix and wraps the line in the JSON shape that is sent as
                    // a candidate, with the line index fixed at 0.
                    var text = JsonSerializer.Serialize(new { candidate = candidate.StartsWith("a=") ? candidate[2..] : candidate, sdpMid = mid, sdpMLineIndex = 0 });
                    // Each local candidate is posted as it appears; a failed post is ignored.
                    _ = Safe(() => Send("candidate", new { action = "candidate", session, candidate = text }));
                };
                peer.Connection.StateChanged += state =>
                {
                    Log?.Invoke($"phone {phoneId}: {state}");
                    if (state == NativeState.Connected) { peer.Connected = true; WatchSpeedAsync(peer, phoneId, peer.Connection); }
                    // Any of these ends the link, whether set-up has finished or not.
                    if (state is NativeState.Failed or NativeState.Closed or NativeState.Disconnected) Remove();
                };
                // The tunnel is attached to the data channel the runtime reports, and closing that
                // channel removes the peer.
                peer.Connection.DataChannel += channel =>
                {
                    peer.Channel = channel;
                    var tunnel = peer.Tunnel = new RtcTunnel(
                        (data, token) => SendOnChannel(channel, data, token), _localUrl);
                    channel.Message += tunnel.OnMessage;
                    channel.Closed += Remove;
                };

                peer.Connection.SetRemoteDescription(sdp, "offer");
                // Waits at most 10 s for the answer; a timeout goes to the catch below.
                var answerSdp = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
                var signed = Convert.ToBase64String(_myKey.SignData(AnswerText(session, phoneId, answerSdp), HashAlgorithmName.SHA256));
                var answerKx = myKxPublic is null ? null : RtcHttpCrypto.PackKx(myKxPublic, _myKey.SignData(AnswerKxText(session, phoneId, answerSdp, Convert.ToBase64String(myKxPublic)), HashAlgorithmName.SHA256));
                await Send("answer", new { action = "answer", session, sdp = answerSdp, sig = signed, kx = answerKx });

                // Pulls the phone's candidates every 700 ms until connected, timed out or
                // cancelled.
                var deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
                long after = 0;
                while (!peer.Connected && DateTime.UtcNow < deadline && !peer.Cts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    var r = await Send("candidates", new { action = "candidates", session, after });
                    foreach (var item in r.GetProperty("candidates").EnumerateArray())
                    {
                        // Cursor: after receiving ids 3 and 7, the next request asks for those
                        // after 7.
                        after = Math.Max(after, item.GetProperty("id").GetInt64());
                        var c = JsonSerializer.Deserialize<JsonElement>(item.GetProperty("candidate").GetString() ?? "{}");
                        var line = c.GetProperty("candidate").GetString();
                        // sdpMid defaults to "0" when it is missing.
                        if (!string.IsNullOrEmpty(line)) peer.Connection.AddRemoteCandidate(line, c.TryGetProperty("sdpMid", out var m) ? m.GetString() ?? "0" : "0");
                    }
                    // A Close during the delay ends the loop quietly; the check below then removes
                    // the peer.
                    try { await Task.Delay(700, peer.Cts.Token); } catch (OperationCanceledException) { break; }
                }
                if (!peer.Connected)
                {
                    Log?.Invoke($"phone {phoneId}: no direct connection within {ConnectTimeoutSeconds} s");
                    Remove();
                }
            }
            catch (Exception ex) { Log?.Invoke($"connection request {session} failed: {ex.Message}"); Remove(); }
            finally
            {
                // Closes the session when connected or when there is no fallback key. A failed
                // link with a key leaves the session open, which lets its fallback jobs reach
                // AnswerHttpJobAsync.
                if (peer.Connected || myKxPublic is null) await Safe(() => Send("close", new { action = "close", session }));
                // Summary example: "made 5 calls to rtc.php (answer 1, candidate 2, candidates
                // 2)".
                Log?.Invoke($"phone {phoneId}: set-up took {watch.Elapsed.TotalSeconds:0.0} s and made {hits.Values.Sum()} calls to rtc.php ({string.Join(", ", hits.OrderBy(h => h.Key).Select(h => $"{h.Key} {h.Value}"))}); {Polls} polls so far");
            }
        }

        // The set-up task is returned to the caller as it runs.
        return Start();
    }

    /// <summary>
    /// Every 2 s it logs rates from the channel's byte counters. Example: 4,000,000 more bytes sent
    /// over 2 s gives 2.00 MB/s to the phone.
    /// </summary>
    private async Task WatchSpeedAsync(Peer peer, long phoneId, NativePeer native)
    {
        long lastOut = 0, lastIn = 0;
        var last = DateTime.UtcNow;
        var logged = 0;
        try
        {
            while (peer.Connected && !peer.Cts.IsCancellationRequested)
            {
                await Task.Delay(2000, peer.Cts.Token);
                // Until the channel arrives, there are no counters to read.
                if (peer.Channel is null) continue;
                var now = DateTime.UtcNow;
                // The 0.5 s floor keeps a very short interval from inflating the rates.
                var seconds = Math.Max(0.5, (now - last).TotalSeconds);
                last = now;
                var bytesOut = peer.Channel.BytesSent;
                var bytesIn = peer.Channel.BytesReceived;
                var outRate = (bytesOut - lastOut) / seconds;
                var inRate = (bytesIn - lastIn) / seconds;
                lastOut = bytesOut; lastIn = bytesIn;
                // Logged the first time, and after that only while something is actually moving.
                if (outRate + inRate < 20_000 && logged > 0) continue;
                // After the first line, quiet periods below 20,000 bytes/s are skipped.
                logged++;
                Log?.Invoke($"phone {phoneId}: link speed: to phone {outRate / 1_000_000:0.00} MB/s, from phone {inRate / 1_000_000:0.00} MB/s, queued {peer.Channel.BufferedAmount / 1024} KB, path {native.SelectedPath() ?? "?"}");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Like <see cref="SendOnChannel"/>, but over our own transport, with a queue ceiling of its own.
    /// </summary>
    private static async Task SendOnFsu(FsuConnection connection, byte[] data, CancellationToken ct)
    {
        // Waits in 2 ms steps while more than 6 MiB is queued. A link that closes during the wait
        // throws instead of waiting forever.
        while (connection.BufferedAmount > 6L << 20)
        {
            if (!connection.IsOpen) throw new IOException("link closed");
            await Task.Delay(2, ct);
        }
        // A refused send also counts as a closed link.
        if (!connection.Send(data)) throw new IOException("link closed");
    }

    /// <summary>
    /// Same rhythm and rules as WatchSpeedAsync, plus pace, round trip and loss figures from the
    /// transport. It also stops once the connection is no longer open.
    /// </summary>
    private async Task WatchFsuAsync(Peer peer, long phoneId, FsuConnection connection)
    {
        long lastOut = 0, lastIn = 0;
        var last = DateTime.UtcNow;
        var logged = 0;
        try
        {
            while (peer.Connected && connection.IsOpen && !peer.Cts.IsCancellationRequested)
            {
                await Task.Delay(2000, peer.Cts.Token);
                var now = DateTime.UtcNow;
                var seconds = Math.Max(0.5, (now - last).TotalSeconds);
                last = now;
                var bytesOut = connection.BytesSent;
                // Incoming rate uses delivered bytes.
                var bytesIn = connection.BytesDelivered;
                var outRate = (bytesOut - lastOut) / seconds;
                var inRate = (bytesIn - lastIn) / seconds;
                lastOut = bytesOut; lastIn = bytesIn;
                if (outRate + inRate < 20_000 && logged > 0) continue;
                logged++;
                Log?.Invoke($"phone {phoneId}: link speed: to phone {outRate / 1_000_000:0.00} MB/s, from phone {inRate / 1_000_000:0.00} MB/s, queued {connection.BufferedAmount / 1024} KB, pace {connection.RateMbit:0} Mbit/s, round trip {connection.SmoothedRttMs:0} ms, lost {connection.PacketsLost}/{connection.PacketsSent} (own transport)");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Holds each send while the channel queues more than SendQueueLimit (4 MiB), checking every 2
    /// ms. Cancellation throws from the delay.
    /// </summary>
    private static async Task SendOnChannel(NativeChannel channel, byte[] data, CancellationToken ct)
    {
        while (channel.BufferedAmount > SendQueueLimit)
        {
            if (!channel.IsOpen) throw new IOException("channel closed");
            await Task.Delay(2, ct);
        }
        if (!channel.Send(data)) throw new IOException("channel closed");
    }

    /// <summary>
    /// Used for best-effort server calls: any exception is swallowed, so a failed call neither
    /// stops set-up nor reaches an unawaited task.
    /// </summary>
    private static async Task Safe(Func<Task> action)
    {
        try { await action(); }
        catch (Exception) { }
    }
}
