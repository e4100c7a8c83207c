namespace FileSyncClient.Services;

/// <summary>
/// A share as the web drive sees it: a registry entry and a grantee row in one.
/// </summary>
public sealed record DriveGrant(
    string Id, long OwnerId, string OwnerName, string FolderPath,
    long GranteeId, bool CanEdit, DateTime CreatedUtc);
