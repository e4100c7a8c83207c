using System.Diagnostics;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace FileSyncClient.Services;

/// <summary>
/// Measures how fast the link to a phone actually is.
///
/// Why both ways, by different means:
///
/// - The phone's own test sees only its own network and the short path to the
///   relay. It does not show what a transfer to this PC does.
///
/// - This measures what a transfer to the phone really does: the PC fills the
///   download the phone asked for, and the phone reads the upload the PC asked
///   for. That traffic goes over the connection the phone is using now.
/// </summary>
public static class SpeedTests
{
    public enum Phase { Waiting, Pinging, Download, Upload, Done, Failed }

    public sealed record Status(
        long Id, Phase Phase,
        double DownMbps, double UpMbps, double PingMs,
        string? Route, string? Message, DateTime At);

    public sealed record Sample(string Phase, double T, double Mbps);

    private sealed class Run
    {
        public Status Status = null!;
        public readonly List<Sample> Samples = new();
    }

    /// <summary>
    /// One run per phone, guarded by _lock. A new request replaces a finished run together with its
    /// samples.
    /// </summary>
    private static readonly Dictionary<long, Run> _byDevice = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Ids are seeded from the clock, so ids after a restart are unlikely to match ones a phone saw
    /// earlier.
    /// </summary>
    private static long _nextId = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

    /// <summary>How long the phone may take to answer before the test fails.</summary>
    public static TimeSpan WaitLimit { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>How long a running test may take before it fails - a phone on a bad link, not a hung one.</summary>
    public static TimeSpan RunLimit { get; set; } = TimeSpan.FromMinutes(2);
    // Seconds each transfer phase runs.
    public static int PhaseSeconds { get; set; } = 5;

    public static event Action? Changed;

    /// <summary>
    /// Wakes a phone that may have slept. Fire and forget.
    /// </summary>
    public static Action<long>? Wake { get; set; }

    /// <summary>The id of an open test that has not run yet, or null. The agent polls this.</summary>
    public static (long Id, int PhaseSeconds)? Pending(long deviceId)
    {
        lock (_lock)
        {
            // There is no timer. Stalled runs are failed whenever they are read.
            Expire(deviceId);
            return _byDevice.TryGetValue(deviceId, out var run) && run.Status.Phase == Phase.Waiting
                ? (run.Status.Id, PhaseSeconds)
                : null;
        }
    }

    /// <summary>Opens a test. A second request while one is already running just returns it.</summary>
    public static long Request(long deviceId)
    {
        long id;
        lock (_lock)
        {
            Expire(deviceId);
            // IsGoing includes Waiting, so asking again returns the open test's id instead of
            // starting another.
            if (_byDevice.TryGetValue(deviceId, out var run) && IsGoing(run.Status.Phase))
                return run.Status.Id;

            id = ++_nextId;
            _byDevice[deviceId] = new Run { Status = new(id, Phase.Waiting, 0, 0, 0, null, null, DateTime.UtcNow) };
        }
        // Phone id only - traffic, not the phone's name, which can be personal.
        AppLog.Info("speed", $"Phone {deviceId}: speed test asked for");
        // Events fire outside the lock, so handlers never run while holding it.
        Changed?.Invoke();
        Wake?.Invoke(deviceId);
        return id;
    }

    /// <summary>Marks the ping part done and the first transfer started.</summary>
    public static bool Start(long deviceId, long id, double pingMs)
    {
        lock (_lock)
        {
            // Only a waiting run with the current id can start. Calls carrying an older run's id
            // are rejected.
            if (!_byDevice.TryGetValue(deviceId, out var run) || run.Status.Id != id || run.Status.Phase != Phase.Waiting) return false;
            // The phase goes to Pinging, which is the state BeginTransfer("down") requires.
            run.Status = run.Status with { Phase = Phase.Pinging, PingMs = Clean(pingMs), At = DateTime.UtcNow };
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Moves to the next transfer. The phone says which one it is starting.</summary>
    public static bool BeginTransfer(long deviceId, long id, string direction)
    {
        lock (_lock)
        {
            if (!_byDevice.TryGetValue(deviceId, out var run) || run.Status.Id != id) return false;

            // Any direction other than "down" counts as upload. The order is Pinging, then
            // Download, then Upload. Repeating Upload is allowed.
            var next = direction == "down" ? Phase.Download : Phase.Upload;
            var ok = direction == "down"
                ? run.Status.Phase == Phase.Pinging
                : run.Status.Phase is Phase.Download or Phase.Upload;
            if (!ok) return false;

            // Repeating the current phase leaves At alone, so the repeat does not extend RunLimit,
            // which Expire measures from the last phase change.
            if (run.Status.Phase != next) run.Status = run.Status with { Phase = next, At = DateTime.UtcNow };
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>One throughput reading, for the graph.</summary>
    public static void AddSample(long deviceId, long id, string direction, double t, double mbps)
    {
        lock (_lock)
        {
            // Samples for an older run are dropped, but Changed still fires.
            if (_byDevice.TryGetValue(deviceId, out var run) && run.Status.Id == id)
                run.Samples.Add(new Sample(direction, Math.Round(t, 2), Clean(mbps)));
        }
        Changed?.Invoke();
    }

    /// <summary>Records a transfer's measured speed. In the Mb/s the report shows.</summary>
    public static void EndTransfer(long deviceId, long id, string direction, double averageMbps)
    {
        lock (_lock)
        {
            if (!_byDevice.TryGetValue(deviceId, out var run) || run.Status.Id != id) return;
            run.Status = direction == "down"
                ? run.Status with { DownMbps = Clean(averageMbps) }
                : run.Status with { UpMbps = Clean(averageMbps) };
        }
        Changed?.Invoke();
    }

    /// <summary>Marks a run done and records the route the phone used, if it is a known one.</summary>
    public static bool Finish(long deviceId, long id, string route)
    {
        // CloseUpload takes _lock itself. When a meter exists, it overwrites any upload speed from
        // EndTransfer with the meter's average.
        CloseUpload(deviceId, id);
        lock (_lock)
        {
            // Waiting is excluded, so a run must have been started before it can finish.
            if (!_byDevice.TryGetValue(deviceId, out var run) || run.Status.Id != id
                || !IsGoing(run.Status.Phase) || run.Status.Phase == Phase.Waiting) return false;

            // Any other route string is stored as null and logged as "unknown route".
            var knownRoute = route == "Wi-Fi" || route == "Internet";
            run.Status = run.Status with { Phase = Phase.Done, Route = knownRoute ? route : null, At = DateTime.Now };
            AppLog.Info("speed", $"Phone {deviceId}: download {run.Status.DownMbps} Mbps, upload {run.Status.UpMbps} Mbps, latency {run.Status.PingMs} ms ({run.Status.Route ?? "unknown route"})");
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Marks a running test as failed with the reason the phone gave.</summary>
    public static bool Fail(long deviceId, long id, string message)
    {
        CloseUpload(deviceId, id);
        lock (_lock)
        {
            if (!_byDevice.TryGetValue(deviceId, out var run) || run.Status.Id != id || !IsGoing(run.Status.Phase)) return false;
            run.Status = run.Status with { Phase = Phase.Failed, Message = message, At = DateTime.Now };
            AppLog.Warn("speed", $"Phone {deviceId}: the speed test failed: {message}", null);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The upload meter for this phone's run, made on first use and dropped by <see cref="CloseUpload"/>.</summary>
    private static readonly Dictionary<(long, long), Meter> _uploads = new();
    public static Meter UploadMeter(long deviceId, long id)
    {
        // The meter's clock starts on this first call, so its averages are timed from then.
        lock (_lock) return _uploads.TryGetValue((deviceId, id), out var m) ? m : (_uploads[(deviceId, id)] = new Meter());
    }

    /// <summary>Records the upload's speed and drops its meter, so the count stops growing.</summary>
    private static void CloseUpload(long deviceId, long id)
    {
        lock (_lock)
        {
            if (!_uploads.Remove((deviceId, id), out var m)) return;
            // Keep what the phone will be reported. A finished or failed run is released by then.
            if (_byDevice.TryGetValue(deviceId, out var run) && run.Status.Id == id)
                run.Status = run.Status with { UpMbps = Clean(m.AverageMbps()) };
        }
    }

    // Chunk of 64 KB, shared by download and upload. High-entropy random data: some 4G
    // links compress traffic, and compressible chunks would overstate the speed.
    public static readonly byte[] Chunk = System.Security.Cryptography.RandomNumberGenerator.GetBytes(64 * 1024);

    /// <summary>Counts bytes on a stream. Lets the upload throughput graph follow the phone while it runs, not just a total at the end.</summary>
    public sealed class Meter
    {
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly object _gate = new();
        private long _bytes, _lastBytes, _bytesAtRamp;
        private double _lastT;
        private bool _rampSeen;
        /// <summary>Past TCP slow start, which no phase can warm up - the phone opens a new connection for each one.</summary>
        public const double RampSeconds = 1;
        public double Seconds => _clock.Elapsed.TotalSeconds;
        public long Bytes { get { lock (_gate) return _bytes; } }

        public void Add(int n)
        {
            lock (_gate)
            {
                _bytes += n;
                // The snapshot includes the bytes of the Add that crosses one second.
                if (!_rampSeen && Seconds >= RampSeconds) { _rampSeen = true; _bytesAtRamp = _bytes; }
            }
        }

        /// <summary>The speed over the last stretch, or null too soon after the last one.</summary>
        public (double T, double Mbps)? Tick()
        {
            lock (_gate)
            {
                var t = Seconds;
                // Readings come at least 0.25 s apart. For example, 2,000,000 bytes in 0.5 s gives
                // 2e6*8/0.5/1e6 = 32 Mbps.
                if (t - _lastT < .25) return null;
                var mbps = (_bytes - _lastBytes) * 8.0 / (t - _lastT) / 1_000_000;
                _lastT = t;
                _lastBytes = _bytes;
                return (t, mbps);
            }
        }

        /// <summary>Everything sent, over the time spent sending.</summary>
        public double AverageMbps()
        {
            lock (_gate)
            {
                var t = Seconds;
                // The ramp second is left out once more than 0.5 s has passed after it. For
                // example, 12.5 MB sent with 2.5 MB by the ramp at t=5 s gives 10e6*8/4/1e6 = 20
                // Mbps.
                if (_rampSeen && t - RampSeconds > .5) return (_bytes - _bytesAtRamp) * 8.0 / (t - RampSeconds) / 1_000_000;
                // This falls back to the whole-time average, and to 0 before any time has passed.
                return t > 0 ? _bytes * 8.0 / t / 1_000_000 : 0;
            }
        }
    }

    public static Status? Get(long deviceId)
    {
        lock (_lock)
        {
            Expire(deviceId);
            return _byDevice.TryGetValue(deviceId, out var run) ? run.Status : null;
        }
    }

    public static List<Sample> SamplesOf(long deviceId)
    {
        // A copy is returned, so callers can enumerate it outside the lock.
        lock (_lock) return _byDevice.TryGetValue(deviceId, out var run) ? run.Samples.ToList() : new();
    }

    public static bool InProgress(long deviceId)
    {
        var s = Get(deviceId);
        return s is not null && IsGoing(s.Phase);
    }

    /// <summary>
    /// NaN, infinity, zero and negative values become 0. Anything else is rounded to one decimal.
    /// </summary>
    private static double Clean(double v) => double.IsFinite(v) && v > 0 ? Math.Round(v, 1) : 0;

    /// <summary>"11.4 Mbps", or "112 Mbps" once it is big enough that the decimal is noise.</summary>
    public static string Mbps(double v) => v >= 100 ? $"{v:0} Mbps" : $"{v:0.0} Mbps";

    /// <summary>Marks a run that has stalled as failed, so the screen does not spin forever.</summary>
    private static void Expire(long deviceId)
    {
        if (!_byDevice.TryGetValue(deviceId, out var run)) return;
        var s = run.Status;
        if (!IsGoing(s.Phase)) return;

        // At is sometimes local and sometimes UTC. Converting it makes both compare correctly with
        // UtcNow.
        var now = DateTime.UtcNow - s.At.ToUniversalTime();
        // A waiting run is timed from its request, and a running one from its last phase change.
        if (s.Phase == Phase.Waiting && now > WaitLimit)
            run.Status = s with
            {
                Phase = Phase.Failed,
                Message = "The phone did not answer. Open WELVALIO-FileSync on the phone, on the same Wi-Fi as this PC, and try again.",
                At = DateTime.Now
            };
        else if (s.Phase != Phase.Waiting && now > RunLimit)
            run.Status = s with { Phase = Phase.Failed, Message = "The test did not finish. The connection may have dropped.", At = DateTime.Now };
    }

    private static bool IsGoing(Phase p) => p is Phase.Waiting or Phase.Pinging or Phase.Download or Phase.Upload;
}
