namespace FileSyncClient.Services;

/// <summary>
/// What PollLoop is doing right now — the cadence, the last cycle's stats, and the counters.
/// </summary>
public interface IPollStatus
{
    /// <summary>True while in the Active cadence; false when PollLoop is idle.</summary>
    bool Active { get; }
    bool InQuickRhythm { get; }
    TimeSpan PollInterval { get; }
    /// <summary>The slow cadence used while idle.</summary>
    TimeSpan IdlePollInterval { get; }

    /// <summary>
    /// The last cycle's stats; LastPollAt is nullable, so no cycle may have run yet.
    /// </summary>
    DateTime? LastPollAt { get; }
    double LastPollMs { get; }
    string? LastPollError { get; }

    /// <summary>Next scheduled cycle (UTC).</summary>
    DateTime NextPollAt { get; }

    /// <summary>
    /// Counters use long so long sessions cannot overflow them.
    /// </summary>
    long Polls { get; }
    long PollFailures { get; }

    int ConnectedPeers { get; }
    bool UsingRelays { get; }
    int FallbackKeysHeld { get; }
}
