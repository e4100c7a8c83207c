namespace FileSyncClient.Services;

/// <summary>
/// Resolve the AES key for a transfer by the owner folder it belongs to, or by user.
/// </summary>
public interface IEncryptionKeys
{
    /// <summary>The AES key for the user who owns this owner folder, or null if none is available.</summary>
    byte[]? KeyForOwner(string ownerFolder);

    /// <summary>True when new sends for this owner folder should be encrypted.</summary>
    bool EncryptNewFor(string ownerFolder);

    /// <summary>The user_id an owner folder belongs to. Null if the folder isn't linked to any user.</summary>
    long? UserIdForOwner(string ownerFolder);

    /// <summary>The per-user key by user_id directly.</summary>
    byte[]? KeyForUser(long? userId);
}
