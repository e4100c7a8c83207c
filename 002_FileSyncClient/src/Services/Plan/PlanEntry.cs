using System;
using System.Collections.Generic;

namespace FileSyncClient.Services.Plan
{
    /// <summary>An account's plan: its features, when they end, the features that
    /// apply afterwards, the user it is for and the tiers by name.</summary>
    public sealed record PlanEntry(
        System.Collections.Generic.Dictionary<string, int> Features,
        DateTime? EndsAtUtc,
        System.Collections.Generic.Dictionary<string, int> Fallback,
        long UserId = 0,
        string? Tier = null, string? FallbackTier = null)
    {
    }
}
