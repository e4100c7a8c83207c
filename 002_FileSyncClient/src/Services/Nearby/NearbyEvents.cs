namespace FileSyncClient.Services.Nearby;

/// <summary>
/// How a send is going. Stage is "preparing" (FileName is being hashed), "waiting" (for the
/// other side to accept), "sending" or "done"; AllSent and AllSize count bytes across all files.
/// </summary>
public sealed record NearbySendProgress(string Stage, string? FileName, long AllSent, long AllSize);

/// <summary>
/// Something that happened to a transfer this device is receiving. Kind is "accepted",
/// "progress", "completed", "cancelled" or "failed" (FileName then holds why); SavedPaths is set
/// only on "completed".
/// </summary>
public sealed record NearbyReceiveEvent(
    string Kind,
    string Token,
    string SenderId,
    string SenderName,
    string? FileName,
    long Done,
    long Total,
    IReadOnlyList<string>? SavedPaths);
