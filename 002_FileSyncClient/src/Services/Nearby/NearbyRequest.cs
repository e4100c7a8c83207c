namespace FileSyncClient.Services.Nearby;

/// <summary>What the receiver's prompt shows about an offer.</summary>
public sealed record NearbyRequest(
    string SenderId,
    string SenderName,
    string Fingerprint,
    IReadOnlyList<NearbyFileInfo> Files,
    long TotalBytes)
{
    /// <summary>True when any file runs as a program when opened.</summary>
    public bool HasRisky => Files.Any(f => f.Risky);
}

/// <summary>One offered file, under the name it is saved as.</summary>
public sealed record NearbyFileInfo(string Name, long Size, bool Risky);
