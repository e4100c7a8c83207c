using Microsoft.AspNetCore.Http;
using System;

namespace FileSyncClient.Services.Plan;

/// <summary>
/// The gate the phone requests pass through, in <see cref="ServerService"/>.
/// </summary>
public static class PlanGate
{
    /// <summary>
    /// Which feature a request uses, from its method and path. <c>null</c> for a
    /// request that is not gated at all.
    /// </summary>
    public static string? FeatureFor(string method, string path)
    {
        // Trimmed, so "/v1/chat/send/" matches "/v1/chat/send". Comparisons ignore case.
        path = path.TrimEnd('/');
        // GET and DELETE pass, which is what keeps viewing, downloading and deleting open, as the
        // messages say.
        if (method is not ("POST" or "PUT" or "PATCH"))
            return null;   // only adding and changing are gated

        if (path.StartsWith("/v1/drive", StringComparison.OrdinalIgnoreCase))
            return PlanState.Drive;
        if (path.Equals("/v1/chat/send", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/v1/chat/upload", StringComparison.OrdinalIgnoreCase))
            return PlanState.Chat;
        // Only paths below `/v1/faces/people/` are gated; after trimming, `/v1/faces/people`
        // itself is not.
        if (path.Equals("/v1/faces/settings", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/v1/faces/answer", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/v1/faces/people/", StringComparison.OrdinalIgnoreCase))
            return PlanState.Faces;
        return null;
    }

    /// <summary>
    /// What the phone shows for a feature its plan does not include.
    /// </summary>
    public static string Message(string feature) => feature switch
    {
        PlanState.Drive => "Your plan does not include adding or changing files in the Drive. You can still view, download and delete them.",
        PlanState.Chat => "Your plan does not include sending chat messages. You can still read the history.",
        PlanState.Faces => "Your plan does not include finding and naming people. You can still view the people found so far.",
        _ => "Your plan does not include this.",
    };

}
