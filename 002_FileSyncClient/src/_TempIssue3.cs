// Temporary, replaced at merge: issue 3's helper writes (or brings into the build) DriveStore,
// FaceStore, EncryptedFile and StoreLockedException. Only the members ReplicaSync calls, with
// DriveStore.cs/FaceStore.cs's own signatures.
namespace FileSyncClient.Services
{
    public sealed class DriveStore(Func<string> rootFolder)
    {
        public bool Available => throw new NotImplementedException();
        public string Resolve(string rel) => throw new NotImplementedException();
        public void CreateFolder(string rel) => throw new NotImplementedException();
        public long FreeBytes() => throw new NotImplementedException();
        public Task<DriveReceiveResult> ReceiveAsync(string rel, string hash, long offset, long total, Stream body, CancellationToken ct) => throw new NotImplementedException();
        public void Delete(string rel) => throw new NotImplementedException();
    }

    public static class EncryptedFile
    {
        public static long ReadableLength(string path, long raw) => throw new NotImplementedException();
    }

    public sealed class StoreLockedException : Exception { }
}

namespace FileSyncClient.Services.Faces
{
    public sealed class FaceStore
    {
        public Dictionary<long, long> Revs() => throw new NotImplementedException();
        public void Import(long user, FaceSnapshot snap, long? advanceScanTo) => throw new NotImplementedException();
    }
}
