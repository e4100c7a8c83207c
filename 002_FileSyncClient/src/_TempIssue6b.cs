// Temporary, replaced at merge: issue 6 writes these (TransferProgress/TransferInfo, ActivityFeed/ActivityJob,
// LoadMeter, DriveScope, ToPhoneSender, BrowserInbox.Take and the DriveStore and ShareRoutes members below).
// Only the members that MainWindow and the windows it opens call, so that MainWindow compiles before
// issue 6 lands; the extension blocks add what _TempIssue6.cs's classes lack. Nothing here runs.
using FileSyncClient.Services.ToPhone;

namespace FileSyncClient.Services
{
    public sealed class TransferInfo
    {
        public string Key = "", Name = "", Phone = "", Stage = "", State = "", StateBy = "", Command = "";
        public TransferKind Kind;
        public long Total, Done, UserId;
        public double BytesPerSecond;
        public int Connections;
        public int? Wanted;
    }

    public static class TransferProgress
    {
        public static List<TransferInfo> Active() => throw new NotImplementedException();
        public static void RequestCommand(string key, string verb) => throw new NotImplementedException();
        public static void SetConnections(string key, int n) => throw new NotImplementedException();
    }

    public sealed class ActivityJob
    {
        public string Device = "", What = "", Detail = "", Outcome = "";
        public DateTime StartedUtc;
        public DateTime? EndedUtc;
    }

    public sealed class LoadReport
    {
        public double OutBps, InBps, PeakBps;
        public int ActivePhones;
        public bool Ready;
    }

    public sealed record DriveEntry(string Name, bool IsDir, long Size, DateTime ModifiedUtc);
    public sealed record BinEntry(string Id, string Name, bool IsDir, long Size, string From, DateTime DeletedUtc) { public DateTime ExpiresUtc => throw new NotImplementedException(); }

    public sealed class DriveScope
    {
        public static implicit operator DriveScope(TempDriveScope s) => throw new NotImplementedException();
        public bool IsFixed(string virt) => throw new NotImplementedException();
        public string Physical(long userId, string name, string virt) => throw new NotImplementedException();
        public string PhysicalWrite(long userId, string name, string virt) => throw new NotImplementedException();
        public string Virtual(long userId, string name, string physical) => throw new NotImplementedException();
        public List<DriveEntry> List(long userId, string name, string virt) => throw new NotImplementedException();
        public void Rebase(string oldPhysical, string newPhysical) => throw new NotImplementedException();
        public void Forget(string physical) => throw new NotImplementedException();
        public List<BinEntry> Bin(long userId, string name) => throw new NotImplementedException();
        public void CheckBinItem(long userId, string name, string id) => throw new NotImplementedException();
        public int EmptyBin(long userId, string name) => throw new NotImplementedException();
    }

    public static class TempIssue6bExtensions
    {
        extension(DriveStore drive)
        {
            public Action<string>? TransformIncoming { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public List<DriveEntry> List(string rel) => throw new NotImplementedException();
            public void Rename(string rel, string newName) => throw new NotImplementedException();
            public string ZipToTemp(IReadOnlyList<string> rels, Func<string, Stream> open) => throw new NotImplementedException();
            public string ZipFolderToTemp(string fullFolder, string top, Func<string, Stream> open) => throw new NotImplementedException();
            public int Import(IEnumerable<string> sources, string destRel) => throw new NotImplementedException();
            public string Restore(string id) => throw new NotImplementedException();
            public void DeleteForever(string id) => throw new NotImplementedException();
        }

        extension(DriveStore)
        {
            public static string CleanName(string name) => throw new NotImplementedException();
            public static string Join(string folder, string name) => throw new NotImplementedException();
            public static string Parent(string rel) => throw new NotImplementedException();
            public static string Iso(DateTime utc) => throw new NotImplementedException();
        }

        extension(ShareRoutes)
        {
            public static bool OnPc(PhotoStore store, string hash, long userId) => throw new NotImplementedException();
        }

        extension(ActivityFeed)
        {
            public static void Init(string dataDir) => throw new NotImplementedException();
            public static List<ActivityJob> Running() => throw new NotImplementedException();
            public static List<ActivityJob> Recent() => throw new NotImplementedException();
            public static int KeepLimit => throw new NotImplementedException();
            public static Action? Changed { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public static void Report(string key, string who, string what, string detail, TimeSpan? stale, string def) => throw new NotImplementedException();
        }

        extension(LoadMeter meter)
        {
            public static void Start(string dataDir) => throw new NotImplementedException();
            public LoadReport? Report() => throw new NotImplementedException();
            public void Dispose() => throw new NotImplementedException();
        }

        extension(BrowserInbox)
        {
            public static List<BrowserItem> Take() => throw new NotImplementedException();
        }

        extension(BrowserItem item)
        {
            public string? Title => throw new NotImplementedException();
            public string Label => throw new NotImplementedException();
        }
    }
}

namespace FileSyncClient.Services.ToPhone
{
    public sealed class ToPhoneSender
    {
        public ToPhoneSender(ToPhoneStore store, EncryptionManager encryption, string senderName) => throw new NotImplementedException();
        public long SendText(PhoneChoice phone, string text, string? title = null) => throw new NotImplementedException();
        public string? Stage(string path, PhoneChoice phone, string? sendAs = null, Action<long>? copied = null, Action? securing = null) => throw new NotImplementedException();
    }
}
