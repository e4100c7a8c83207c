namespace FileSyncClient.Services.Nearby;

/// <summary>Ask the user whether to let a Nearby-Share request through.</summary>
public interface INearbyPrompt
{
    /// <summary>Ask the user and return the decision.</summary>
    Task<NearbyDecision> AskAsync(NearbyRequest request, CancellationToken ct);
}

/// <summary>
/// Accept is 0, so default(NearbyDecision) is an accept, not a decline.
/// </summary>
public enum NearbyDecision
{
    Accept,
    AcceptAlways,
    Decline,
    Block,
}
