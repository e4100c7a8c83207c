namespace FileSyncClient.Services;

/// <summary>One photo in the shared bin: what the owner deleted and may still want
/// back.</summary>
public sealed record PhotoBinEntry(string Id, string Name, string Type, long Size, string TakenIso, DateTime DeletedUtc)
{
    /// <summary>Thirty days after deletion, when the desktop empties the bin without
    /// being asked.</summary>
    public DateTime ExpiresUtc => DeletedUtc.AddDays(30);
}
