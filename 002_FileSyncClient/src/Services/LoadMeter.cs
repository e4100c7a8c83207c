using System.Collections.Concurrent;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// How busy this PC is with the phones: bytes per second out and in (from NetStats), the busiest
/// second seen (kept in the data folder), and how many phones are moving files now.
/// </summary>
public sealed class LoadMeter : IDisposable
{
    public sealed record LoadReport(double OutBps, double InBps, double PeakBps, int ActivePhones, bool Ready);

    public static LoadMeter? Current { get; private set; }

    /// <summary>Uploads and downloads of files count; checks, lists and small requests do not.</summary>
    public static bool IsTransfer(string method, string path) =>
        method == "PUT" || path.EndsWith("/file", StringComparison.Ordinal);

    public static void Start(string dataDir)
    {
        Current?.Dispose();
        Current = new LoadMeter(Path.Combine(dataDir, "load-peak.json"));
    }

    private readonly ConcurrentDictionary<long, int> _active = new();
    private readonly string _file;
    private readonly Timer _timer;
    private readonly object _lock = new();
    private long _lastOut, _lastIn;
    private double _out, _in, _peak;
    private bool _ready;

    private LoadMeter(string file)
    {
        _file = file;
        try { if (File.Exists(file)) _peak = JsonSerializer.Deserialize<double>(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        _lastOut = NetStats.PhoneOut + NetStats.ShareOut;
        _lastIn = NetStats.PhoneIn + NetStats.ShareIn;
        _timer = new Timer(_ => Sample(), null, 1000, 1000);
    }

    public void BeginTransfer(long device) => _active.AddOrUpdate(device, 1, (_, n) => n + 1);

    public void EndTransfer(long device)
    {
        if (_active.AddOrUpdate(device, 0, (_, n) => n - 1) <= 0) _active.TryRemove(device, out _);
    }

    /// <summary>Null until the first second has been measured.</summary>
    public LoadReport? Report()
    {
        lock (_lock)
            return _ready ? new LoadReport(_out, _in, _peak, _active.Count(a => a.Value > 0), true) : null;
    }

    private void Sample()
    {
        long o = NetStats.PhoneOut + NetStats.ShareOut, i = NetStats.PhoneIn + NetStats.ShareIn;
        bool newPeak;
        lock (_lock)
        {
            _out = o - _lastOut;
            _in = i - _lastIn;
            _lastOut = o;
            _lastIn = i;
            _ready = true;
            newPeak = Math.Max(_out, _in) > _peak;
            if (newPeak) _peak = Math.Max(_out, _in);
        }
        if (!newPeak) return;
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_peak)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _timer.Dispose();
        if (Current == this) Current = null;
    }
}
