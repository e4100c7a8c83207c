namespace FileSyncClient.Services;

/// <summary>The account keys a store's database may be opened with, this PC's own account first,
/// and whether the settings ask for the databases to be encrypted (see EncryptionManager.DbKeys).</summary>
public sealed record DbKeyChoice(List<byte[]> AccountKeys, bool Encrypt);
