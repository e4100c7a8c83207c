using System.Collections.Concurrent;

namespace FileSyncClient.Services;

/// <summary>
/// Which phones are being backed up to a plugged-in PC right now — the
/// Phone backup page TASKS calls this whenever a mirror pass begins and
/// ends (it knows the counts: plan size vs what's left to copy); the PC's
/// Backup page and its tray menu read Active() to show it as a task.
/// </summary>
public static class BackupActivity
{
    public sealed record Entry(string Phone, int Total, int Left, DateTime UpdatedUtc);

    /// <summary>
    /// There is one entry per device id, and a newer report replaces the old one. Stale entries
    /// stay here and are only filtered out by Active after 45 seconds.
    /// </summary>
    static readonly ConcurrentDictionary<long, Entry> _byPhone = new();

    /// <summary>A run older than this with bytes still "left" is taken as stopped.</summary>
    public const int StaleSeconds = 45;

    public static event Action? Changed;

    public static void Report(long deviceId, string phone, int total, int processed, bool active)
    {
        // Inactive, a zero total, or processed at or above total all count as finished and remove
        // the entry.
        if (active && total > 0 && processed < total)
        {
            // For example, a total of 120 with 30 processed leaves 90.
            _byPhone[deviceId] = new Entry(phone, total, Math.Max(0, total - processed), DateTime.UtcNow);
            // The same "backup:{id}" key is used in Finish, which pairs the two feed calls.
            ActivityFeed.Report($"backup:{deviceId}", phone, "Backing up",
                $"{processed:N0} of {total:N0} files", TimeSpan.FromSeconds(StaleSeconds), "stopped");
        }
        else
        {
            _byPhone.TryRemove(deviceId, out _);
            // This gives "1 file" or "3 files". It also runs when no entry existed.
            ActivityFeed.Finish($"backup:{deviceId}", "done", $"{total:N0} file{(total == 1 ? "" : "s")}");
        }
        // Changed fires on the reporting thread after every report.
        Changed?.Invoke();
    }

    /// <summary>Runs in progress, omitting any a crash left to rot.</summary>
    public static List<Entry> Active() =>
        _byPhone.Values.Where(e => (DateTime.UtcNow - e.UpdatedUtc).TotalSeconds < StaleSeconds)
            .OrderBy(e => e.Phone).ToList();
}
