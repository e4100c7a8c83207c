// Temporary, replaced at merge: issue 6 writes these (or brings the route files in). The route
// files below need issue 6's mends or types before they compile, so LocalServer maps nothing for
// them until then; LoadMeter, FolderSize and ActivityFeed are the smallest forms LocalServer calls.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services
{
    public sealed class DriveStore(Func<string> rootFolder)
    {
        public long UsedBytes() => FolderSize.Of(rootFolder());
        public IEnumerable<string> AllFiles() => throw new NotImplementedException();
        // FromPhoneRoutes (which holds FromPhoneItem, used by FromPhoneStore):
        public TempDriveScope Scope => throw new NotImplementedException();
        public string Resolve(string path) => throw new NotImplementedException();
        public bool Available => throw new NotImplementedException();
        public void CreateFolder(string rel) => throw new NotImplementedException();
        public long FreeBytes() => throw new NotImplementedException();
        public Task<DriveReceiveResult> ReceiveAsync(string rel, string hash, long offset, long total, Stream body, CancellationToken ct) => throw new NotImplementedException();
        public void Delete(string rel) => throw new NotImplementedException();
    }

    public sealed class TempDriveScope
    {
        public string Physical(long userId, string name, string virt) => throw new NotImplementedException();
    }

    public static class FolderSize
    {
        public static long Of(string folder) => Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
    }

    public sealed class LoadMeter
    {
        public static LoadMeter? Current { get; private set; }
        public static bool IsTransfer(string method, string path) => method == "PUT" || path.EndsWith("/file");
        private readonly ConcurrentDictionary<long, int> _active = new();
        public void BeginTransfer(long device) => _active.AddOrUpdate(device, 1, (_, n) => n + 1);
        public void EndTransfer(long device) => _active.AddOrUpdate(device, 0, (_, n) => n - 1);
    }

    public static class ActivityFeed
    {
        public static void Opened(long device, string who, string key, string name, long size) { }
        public static void Report(string key, string who, string what, string detail = "", TimeSpan? stale = null, string stopHint = "") { }
        public static void Finish(string key, string outcome, string note = "") { }
    }

    public static class ChatRoutes
    {
        public static void Map(WebApplication app, ChatService chat, EncryptionManager encryption) { }
    }

    public static class ShareRoutes
    {
        public static void Map(WebApplication app, PhotoStore store, ShareStore shares, Func<object, Task<JsonElement>> shareApi, DriveStore drive = null) { }
    }

    partial class LocalServer
    {
        sealed record UnlockRequest([property: JsonPropertyName("key")] string Key);
        static void MapDriveRoutes(WebApplication app, DriveStore drive, EncryptionManager encryption, PhotoStore store) { }
    }
}

namespace FileSyncClient.Services.Apps
{
    public static class AppRoutes
    {
        public static void MapService(WebApplication app, DriveStore drive, EncryptionManager encryption) { }
        public static void MapPhone(WebApplication app, AppGrantStore grants, DriveStore drive, AppSettings settings, AppRequests requests) { }
    }
}

namespace FileSyncClient.Services.ToPhone
{
    public static class ToPhoneRoutes
    {
        public static void Map(WebApplication app, ToPhoneStore store, EncryptionManager encryption) { }
    }
}

namespace FileSyncClient.Services.Replica
{
    public sealed class ReplicaProvider { }

    public static class ReplicaRoutes
    {
        public static void Map(WebApplication app, ReplicaProvider provider) { }
    }
}
