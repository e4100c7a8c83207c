// Temporary, replaced at merge: issue 6's helper brings DriveStore.cs in. Only the members
// EncryptionManager and FromPhoneRoutes call.
namespace FileSyncClient.Services;

public sealed class DriveStore
{
    public IEnumerable<string> AllFiles() => throw new NotImplementedException();
    // FromPhoneRoutes (which holds FromPhoneItem, used by FromPhoneStore):
    public TempDriveScope Scope => throw new NotImplementedException();
    public string Resolve(string path) => throw new NotImplementedException();
}

public sealed class TempDriveScope
{
    public string Physical(long userId, string name, string virt) => throw new NotImplementedException();
}
