// Temporary, replaced at merge: issue 4's helper writes PhotoStore and TrustedPhones and brings
// LocalServer into the build. Only the members ReplicaSync and ReplicaService call, with the
// signatures of issue 4's PhotoStore/TrustedPhones and LocalServer.cs.
namespace FileSyncClient.Services;

public sealed class PhotoStore
{
    public long FreeBytes() => throw new NotImplementedException();
    public bool Has(string hash) => throw new NotImplementedException();
    public long PartialLength(string hash) => throw new NotImplementedException();
    public Task<ReceiveResult> ReceiveAsync(string hash, string name, string taken, long offset, long total,
        Stream body, CancellationToken ct, string? album = null, bool inSpace = false, string? ownerFolder = null,
        bool encrypt = false, bool locked = false) => throw new NotImplementedException();
    public (long Count, long LastSeq) ReplicaSummary() => throw new NotImplementedException();
    public bool MoveToBin(string hash, string? owner = null) => throw new NotImplementedException();
}

public static class TrustedPhones
{
    public static void AdoptFolders(Dictionary<long, string>? phoneFolders) => throw new NotImplementedException();
    public static void AdoptOwners(Dictionary<string, long>? folderOwners) => throw new NotImplementedException();
}

public sealed partial class LocalServer
{
    public static readonly int Port = 47800;
}
