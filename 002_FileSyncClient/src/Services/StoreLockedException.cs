namespace FileSyncClient.Services;

/// <summary>Thrown by a store's Open when its file is encrypted and none of the keys on hand opens it.</summary>
public sealed class StoreLockedException : Exception
{
    public StoreLockedException() : base("The store is encrypted and no key on this PC opens it.") { }
}
