// Temporary, replaced at merge: issue 6's helper writes ActivityFeed. Only what ReplicaService calls.
namespace FileSyncClient.Services;

public static class ActivityFeed
{
    public static void Report(string key, string who, string what, string detail = "", TimeSpan? stale = null, string stopHint = "") { }
    public static void Finish(string key, string outcome, string note = "") { }
}
