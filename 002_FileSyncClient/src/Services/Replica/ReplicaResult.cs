namespace FileSyncClient.Services.Replica;

/// <summary>
/// How one pass of <see cref="ReplicaSync.RunAsync"/> ended: what it copied, moved to the Bin and
/// could not copy, how far it got, and whether it finished with nothing left over.
/// </summary>
public sealed record ReplicaResult(int Copied, int Deleted, int Failed, int Synced, int Total, bool Complete, string Note);
