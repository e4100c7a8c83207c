using FileSyncClient.Services.Faces;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// What this PC shows the other PC of a duplicate pair (ReplicaRoutes), in the shapes
/// HttpReplicaPeer reads: over the photos, the Drive, the share links and the named faces.
/// FromPeer marks what this PC itself got from the other PC (ReplicaState), so it is not copied back.
/// </summary>
public sealed class ReplicaProvider(AppSettings settings, PhotoStore photos, DriveStore drive, ShareStore? shares,
    FaceStore? faces, ReplicaState state, EncryptionManager encryption)
{
    public ReplicaInfo Info()
    {
        var (count, lastSeq) = photos.ReplicaSummary();
        var (files, newest) = drive.Summary();
        return new ReplicaInfo(settings.LibraryId, settings.DeviceName, count, lastSeq, files, newest,
            faces?.Revs(), shares?.ReplicaRevision(), TrustedPhones.PhoneFolders(), TrustedPhones.FolderOwners());
    }

    /// <summary>A page of photos by change number; after is the last page's Next.</summary>
    public ReplicaPage<ReplicaPhoto> Photos(string? after, int limit)
    {
        long.TryParse(after, out var afterSeq);
        var fromPeer = state.FromPeerHashes().ToHashSet();
        var items = photos.ReplicaPhotos(afterSeq, limit, fromPeer.Contains);
        return new ReplicaPage<ReplicaPhoto>(items, items.Count > 0 ? items[^1].Seq.ToString() : after, items.Count < Math.Clamp(limit, 1, 1000));
    }

    /// <summary>A page of Drive files by path; after is the last page's Next.</summary>
    public ReplicaPage<ReplicaDriveFile> DriveFiles(string? after, int limit)
    {
        var fromPeer = state.DriveFromPeerPaths().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = drive.FilesAfter(after, limit).Select(f => new ReplicaDriveFile(f.Path, f.Length,
            new DateTimeOffset(f.Modified, TimeSpan.Zero).ToUnixTimeSeconds(), fromPeer.Contains(f.Path))).ToList();
        return new ReplicaPage<ReplicaDriveFile>(items, items.Count > 0 ? items[^1].Path : after, items.Count < Math.Clamp(limit, 1, 5000));
    }

    public List<ShareRecord> Shares() => shares?.ExportForReplica() ?? new();

    /// <summary>Null when this PC has nothing for the user.</summary>
    public FaceSnapshot? FaceData(long user) => faces?.Export(user);

    /// <summary>Seekable, so the route can serve ranges; null when no photo has this hash.</summary>
    public Stream? OpenPhoto(string hash) => PhotoStore.IsHash(hash) ? photos.OpenRead(hash) : null;

    public Stream? OpenDriveFile(string path)
    {
        string full;
        try { full = drive.Resolve(path); }
        catch (DriveException) { return null; }
        return File.Exists(full) ? EncryptedFile.Open(full, encryption.Resolver) : null;
    }
}
