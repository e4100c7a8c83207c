namespace FileSyncClient.Services;

/// <summary>
/// Every byte this process moves, split by who is on the other end.
/// Counters only; nothing reports anywhere.
/// </summary>
public static class NetStats
{
    /// <summary>
    /// Written from any thread through Interlocked, so concurrent adds are not lost and 64-bit
    /// reads never tear.
    /// </summary>
    static long _phoneOut, _phoneIn, _shareOut, _shareIn, _visitorsTotal, _visitorsFailed;

    public static long PhoneOut => Interlocked.Read(ref _phoneOut);
    public static long PhoneIn => Interlocked.Read(ref _phoneIn);
    public static long ShareOut => Interlocked.Read(ref _shareOut);
    public static long ShareIn => Interlocked.Read(ref _shareIn);
    public static long VisitorsTotal => Interlocked.Read(ref _visitorsTotal);
    public static long VisitorsFailed => Interlocked.Read(ref _visitorsFailed);

    /// <summary>
    /// Adds the value as given; nothing here checks its sign.
    /// </summary>
    public static void PhoneSent(long bytes) => Interlocked.Add(ref _phoneOut, bytes);
    public static void PhoneReceived(long bytes) => Interlocked.Add(ref _phoneIn, bytes);
    public static void ShareSent(long bytes) => Interlocked.Add(ref _shareOut, bytes);
    public static void ShareReceived(long bytes) => Interlocked.Add(ref _shareIn, bytes);

    // Per attempt, not per person.
    public static void VisitorConnected() => Interlocked.Increment(ref _visitorsTotal);
    /// <summary>
    /// Failures have their own counter; VisitorFailed leaves VisitorsTotal unchanged.
    /// </summary>
    public static void VisitorFailed() => Interlocked.Increment(ref _visitorsFailed);

    /// <summary>What the host's endpoint is. Null until set.</summary>
    public static IPollStatus? Host { get; set; }

    /// <summary>Devices connected to us right now.</summary>
    public static Func<int>? VisitorsNow { get; set; }

    /// <summary>Relays serving the host. Null until set.</summary>
    public static Services.Relays.RelayLink? Relays { get; set; }

    /// <summary>
    /// 1536 gives "1.5 KB" and 1,536,000 gives "1.5 MB"; gigabytes keep two decimals. Negative
    /// counts fall into the byte case.
    /// </summary>
    public static string Bytes(long n) => n switch
    {
        < 1024 => $"{n} B",
        < 1024 * 1024 => $"{n / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024L => $"{n / 1048576.0:0.#} MB",
        _ => $"{n / 1073741824.0:0.##} GB"
    };

    /// <summary>Bytes per second, suffixed like the byte counts.</summary>
    public static string Rate(double bytesPerSecond)
        => bytesPerSecond < 1 ? "idle" : Bytes((long)bytesPerSecond) + "/s";
}
