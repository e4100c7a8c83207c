using System.IO;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// In-memory record of the last time each trusted phone talked to the desktop.
/// Phones poll frequently, so any request counts as "online".
/// </summary>
public static class PhoneActivity
{
    /// <summary>
    /// Keyed by device id. Holds the newest request of any kind, passive polls included.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> _lastSeen = new();

    /// <summary>How long a ping from the website keeps counting, so the badge does
    /// not flicker between the desktop's own timer ticks.</summary>
    public static readonly TimeSpan WebsiteWindow = TimeSpan.FromSeconds(150);

    /// <summary>When each phone last finished a backup. Kept on disk so the figure
    /// survives closing the program.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> _lastBackup = new();
    private static DateTime _lastSaved = DateTime.MinValue;
    private static string? _backupFile;

    /// <summary>Load what the owner last backed up, if anything was saved.</summary>
    public static void Init(string dataDir)
    {
        _backupFile = Path.Combine(dataDir, "phone_backups.json");
        try
        {
            if (!File.Exists(_backupFile)) return;
            // Saved as id text mapped to round-trip date text. An entry that fails to parse is
            // skipped without losing the others.
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_backupFile)) ?? new();
            foreach (var (idText, when) in saved)
                if (long.TryParse(idText, out var id) && DateTime.TryParse(when,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    _lastBackup[id] = t.ToUniversalTime();
        }
        catch (Exception) { }
    }

    /// <summary>Records a finished backup; written to disk at most every 15 seconds.</summary>
    public static void BackupDone(long deviceId)
    {
        _lastBackup[deviceId] = DateTime.UtcNow;
        // Writes at most once per 15 seconds. With backups at 0 s, 5 s and 20 s, the file is
        // written at 0 s and 20 s. The 5 s time stays in memory until the next Save.
        if (DateTime.UtcNow - _lastSaved < TimeSpan.FromSeconds(15)) return;
        Save();
    }

    /// <summary>Start the clock when a phone is first paired, so "last backup" reads
    /// as a real moment instead of an empty dash.</summary>
    public static void EnsureBaseline(long deviceId)
    {
        // TryAdd fails when a time is already recorded, so a real backup time is never replaced.
        // Only a newly paired phone causes a write.
        if (_lastBackup.TryAdd(deviceId, DateTime.UtcNow)) Save();
    }

    public static DateTime? LastBackup(long deviceId) =>
        _lastBackup.TryGetValue(deviceId, out var t) ? t : null;

    private static void Save()
    {
        // Stamped before the null check, so the 15-second throttle also counts calls made before
        // Init.
        _lastSaved = DateTime.UtcNow;
        if (_backupFile == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_backupFile)!);
            // JSON object keys must be strings, so ids go out as invariant text. The "O" format
            // keeps the UTC kind, which RoundtripKind reads back in Init.
            var dto = _lastBackup.ToDictionary(kv => kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                               kv => kv.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllText(_backupFile, JsonSerializer.Serialize(dto));
        }
        catch (Exception) { }
    }

    public static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        // Values are truncated, not rounded. 90 s reads "just now", 59.9 min reads "59 min ago",
        // 47.9 h reads "47 h ago", and 50 h reads "2 days ago".
        if (d.TotalMinutes < 2) return "just now";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalHours < 48) return $"{(int)d.TotalHours} h ago";
        return $"{(int)d.TotalDays} days ago";
    }

    /// <summary>Endpoints a phone polls all the time whether or not anyone is using it,
    /// so they do not prove the phone is connected. Everything else (pull, sync,
    /// check, upload) only happens when the owner acts, and counts as activity.</summary>
    public static bool IsPassive(string method, string path) =>
        path is "/v1/info" or "/v1/encryption/status" or "/v1/encryption/unlock"
            or "/v1/encryption/nudge" or "/v1/to-phone/pending" or "/v1/chat/stream"
            // the website's gallery reads: a browser tab left open loads these without a
            // finger being lifted, so they must not mean the owner is using the phone.
            or "/v1/gallery" or "/v1/to-phone/wait"
        // reading the collections is also done in the background, so it does not count
        // as the owner using the phone.
        || (method == "GET" && path == "/v1/collections");

    /// <param name="viaInternet">How the phone reached us, so the desktop can say so.</param>
    public static void Seen(long deviceId, bool viaInternet = false, bool active = true)
    {
        var now = DateTime.UtcNow;
        _lastSeen[deviceId] = now;
        // A passive poll refreshes only last-seen. It sets the route only when none is recorded,
        // so background polling never overrides the route of the last active request.
        if (!active) { _viaInternet.TryAdd(deviceId, viaInternet); return; }
        _lastActive[deviceId] = now;
        _viaInternet[deviceId] = viaInternet;
    }

    public static bool IsConnected(long deviceId)
    {
        var now = DateTime.UtcNow;
        // An unknown phone leaves t at DateTime.MinValue, so every window check below fails.
        _lastActive.TryGetValue(deviceId, out var t);
        // A phone with an open listen stream is connected, even though it makes no
        // other requests for a while.
        if (IsListening(deviceId)) return true;
        // Shortly after a stream ended, the phone counts as connected only within the
        // grace gap or when it made an active request in the last few seconds.
        if (_listenEnd.TryGetValue(deviceId, out var end) && now - end < TimeSpan.FromSeconds(90))
            return now - end < ListenGap || now - t < TimeSpan.FromSeconds(5);
        // From 90 seconds after a stream ended, only the 30-second active window decides.
        return now - t < ActiveWindow;
    }

    public static bool SeenWithin(long deviceId, TimeSpan time) =>
        _lastSeen.TryGetValue(deviceId, out var t) && DateTime.UtcNow - t < time;

    /// <summary>How recent an active request must be for the phone to count as connected.</summary>
    public static TimeSpan ActiveWindow { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a broken listen stream still counts as connected, so a quick
    /// reconnect does not flicker the dot.</summary>
    public static TimeSpan ListenGap { get; set; } = TimeSpan.FromSeconds(3);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> _lastActive = new();

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, bool> _viaInternet = new();

    private sealed class Listen : System.IDisposable
    {
        private readonly long _deviceId;
        private int _done;                // guards against the stream being dropped twice
        public Listen(long deviceId) { _deviceId = deviceId; }
        public void Dispose()
        {
            // Released more than once means the count would be decremented twice.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            // An unknown id is added as 0, and the count never drops below zero.
            _listening.AddOrUpdate(_deviceId, 0, (_, n) => Math.Max(0, n - 1));

            // Remember when the stream ended so the grace gap can keep the dot on
            // through a quick reconnect.
            _listenEnd[_deviceId] = DateTime.UtcNow;
            // re-evaluate just after the grace window closes
            Task.Delay(ListenGap + TimeSpan.FromMilliseconds(250)).ContinueWith(_ =>
                {
                    // Runs about 3.25 s after the stream closed with the default gap, on a pool
                    // thread. Changed and OnPhoneLeft may therefore fire off the UI thread.
                    Announce(_deviceId);
                    // Nothing listens any more: let the app check whether the phone
                    // has really gone.
                    if (!IsListening(_deviceId)) OnPhoneLeft?.Invoke();
                });
        }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> _listenEnd = new();

    /// <summary>Called when a phone stopped listening and did not come back within the grace gap.</summary>
    public static Action? OnPhoneLeft { get; set; }

    /// <summary>Raised when a phone's connected state changes, so the tray can
    /// recolour the owner's dot without waiting for its own timer.</summary>
    public static event Action? Changed;

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, bool> _announced = new();
    private static void Announce(long deviceId)
    {
        var now = IsConnected(deviceId);
        // An unknown phone defaults to false, so a first check that finds it disconnected raises
        // nothing. Changed fires only on a real transition.
        if (_announced.GetValueOrDefault(deviceId) == now) return;
        _announced[deviceId] = now;
        Changed?.Invoke();
    }

    /// <summary>There can be more than one listener at a time for the same phone:
    /// its own open stream together with the desktop's outcome test watching that
    /// stream, possibly the phone's reconnect as well. Only the last one closing
    /// must switch the dot off, or it flickers.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, int> _listening = new();

    public static IDisposable BeginListening(long deviceId)
    {
        // Counted before Announce, so IsConnected already sees the stream as open.
        _listening.AddOrUpdate(deviceId, 1, (_, n) => n + 1);
        Announce(deviceId);
        return new Listen(deviceId);
    }

    public static bool IsListening(long deviceId) =>
        _listening.TryGetValue(deviceId, out var n) && n > 0;

    /// <summary>How the phone currently reaches the ecosystem: straight "Wi-Fi", or a
    /// relayed "Internet" address. Null when the phone is not connected at all.
    /// Per phone, so two phones behind different addresses are each right.</summary>
    public static string? Route(long deviceId)
    {
        // Also null when no request has yet recorded how the phone arrived.
        if (!IsConnected(deviceId) || !_viaInternet.TryGetValue(deviceId, out var viaInternet)) return null;
        return viaInternet ? "Internet" : "Wi-Fi";
    }
}
