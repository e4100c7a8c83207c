using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>One job in the Activity list: who (Device) does what, and how it ended.</summary>
public sealed class ActivityJob
{
    public string Key { get; set; } = "";
    public string Device { get; set; } = "";
    public string What { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    /// <summary>"done", "problem" or "stopped"; "" while it runs.</summary>
    public string Outcome { get; set; } = "";
    // While it runs: when it was last reported, how long a report holds, and the outcome if none comes.
    internal DateTime ReportedUtc;
    internal TimeSpan? Stale;
    internal string StopHint = "stopped";
}

/// <summary>
/// What this PC is doing and has done for others: backups, copies to the duplicate PC, files
/// opened by phones and link visitors. Jobs run under a key; reporting the same key again
/// updates its line. The last KeepLimit finished jobs are kept in the data folder.
/// </summary>
public static class ActivityFeed
{
    public const int KeepLimit = 20;

    private static readonly object _lock = new();
    private static readonly Dictionary<string, ActivityJob> _running = new();
    private static List<ActivityJob> _recent = new();
    private static string? _file;

    /// <summary>Raised on the reporting thread whenever a job starts, changes or ends.</summary>
    public static event Action? Changed;

    public static void Init(string dataDir)
    {
        lock (_lock)
        {
            _file = Path.Combine(dataDir, "activity.json");
            try { if (File.Exists(_file)) _recent = JsonSerializer.Deserialize<List<ActivityJob>>(File.ReadAllText(_file)) ?? new(); }
            catch (Exception ex) when (ex is IOException or JsonException) { _recent = new(); }
        }
    }

    /// <summary>
    /// A job is running, or still running. With a stale time, a job not reported again within it
    /// ends by itself with the stopHint outcome.
    /// </summary>
    public static void Report(string key, string device, string what, string detail = "", TimeSpan? stale = null, string stopHint = "stopped")
    {
        lock (_lock)
        {
            if (!_running.TryGetValue(key, out var job))
                _running[key] = job = new ActivityJob { Key = key, StartedUtc = DateTime.UtcNow };
            job.Device = device;
            job.What = what;
            job.Detail = detail ?? "";
            job.ReportedUtc = DateTime.UtcNow;
            job.Stale = stale;
            job.StopHint = stopHint;
        }
        Changed?.Invoke();
    }

    /// <summary>Ends a running job; a key with no running job is left alone.</summary>
    public static void Finish(string key, string outcome, string note = "")
    {
        lock (_lock)
        {
            if (!_running.Remove(key, out var job)) return;
            End(job, outcome, note);
        }
        Changed?.Invoke();
    }

    /// <summary>A phone opened a file of this PC: a job that is over as soon as it is told.</summary>
    public static void Opened(long device, string who, string key, string name, long size)
    {
        lock (_lock)
        {
            _running.Remove(key);
            var job = new ActivityJob { Key = key, Device = who, What = "Opened " + name, StartedUtc = DateTime.UtcNow };
            End(job, "done", size > 0 ? Format.Bytes(size) : "");
        }
        Changed?.Invoke();
    }

    /// <summary>The jobs running now, oldest first.</summary>
    public static List<ActivityJob> Running()
    {
        bool ended = false;
        List<ActivityJob> list;
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var job in _running.Values.Where(j => j.Stale is { } s && now - j.ReportedUtc > s).ToList())
            {
                _running.Remove(job.Key);
                End(job, job.StopHint, job.Detail);
                ended = true;
            }
            list = _running.Values.OrderBy(j => j.StartedUtc).ToList();
        }
        if (ended) Changed?.Invoke();
        return list;
    }

    /// <summary>The finished jobs, newest first.</summary>
    public static List<ActivityJob> Recent() { lock (_lock) return _recent.ToList(); }

    // Under the lock.
    private static void End(ActivityJob job, string outcome, string note)
    {
        job.Outcome = outcome;
        job.Detail = note ?? "";
        job.EndedUtc = DateTime.UtcNow;
        _recent.Insert(0, job);
        if (_recent.Count > KeepLimit) _recent.RemoveRange(KeepLimit, _recent.Count - KeepLimit);
        if (_file is null) return;
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_recent)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Warn("activity", "Could not save the activity list: " + ex.Message); }
    }
}
