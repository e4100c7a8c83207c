using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileSyncClient.Services.Faces;

namespace FileSyncClient.Services.Replica;

public sealed record ReplicaDriveFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modified")] long ModifiedUnix,
    [property: JsonPropertyName("from_peer")] bool FromPeer);

/// <summary>
/// One page of a listing. Next is a cursor the listing calls take back as after, and Done is a
/// separate end flag sent with it.
/// </summary>
public sealed record ReplicaPage<T>(
    [property: JsonPropertyName("items")] List<T> Items,
    [property: JsonPropertyName("next")] string? Next,
    [property: JsonPropertyName("done")] bool Done);

/// <summary>One remote library, described at the library level — no photo
/// or file listing.</summary>
public sealed record ReplicaInfo(
    [property: JsonPropertyName("library_id")] string LibraryId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("photos")] long Photos = 0,
    [property: JsonPropertyName("last_seq")] long LastSeq = 0,
    [property: JsonPropertyName("drive_files")] long DriveFiles = 0,
    [property: JsonPropertyName("drive_newest")] long DriveNewest = 0,
    [property: JsonPropertyName("face_revs")] Dictionary<long, long>? FaceRevs = null,
    [property: JsonPropertyName("share_rev")] string? ShareRev = null,
    [property: JsonPropertyName("phone_folders")] Dictionary<long, string>? PhoneFolders = null,
    [property: JsonPropertyName("folder_owners")] Dictionary<string, long>? FolderOwners = null)
{
    /// <summary>Cheap version of everything this card's description is
    /// built from — one compare instead of rebuilding the string every
    /// sync. Includes the face revisions and the share revision, so those
    /// changing counts as the remote library changing.</summary>
    public string Fingerprint =>
        $"{Photos}/{LastSeq}/{DriveFiles}/{DriveNewest}/{(FaceRevs is null ? "" : string.Join(",", FaceRevs.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value}")))}/{ShareRev}";
}

/// <summary>
/// Faces and shares have default bodies that return null. A source without them needs to implement
/// only the five listing and stream members. Callers must read null as "this source has none", not
/// as an empty result.
/// </summary>
public interface IReplicaPeer
{
    Task<ReplicaInfo> InfoAsync(CancellationToken ct);
    Task<ReplicaPage<ReplicaPhoto>> PhotosAsync(string? after, int limit, CancellationToken ct);
    /// <summary>
    /// Null is a possible result, so callers check it before reading. The offset lets a photo be
    /// fetched starting partway in.
    /// </summary>
    Task<Stream?> OpenPhotoAsync(string hash, long offset, CancellationToken ct);
    Task<ReplicaPage<ReplicaDriveFile>> DriveAsync(string? after, int limit, CancellationToken ct);
    /// <summary>
    /// Unlike photos, drive files take no offset, so they always open from the start.
    /// </summary>
    Task<Stream?> OpenDriveFileAsync(string path, CancellationToken ct);

    /// <summary>Recognized faces for a user; null when the source has none.</summary>
    Task<FaceSnapshot?> FacesAsync(long user, CancellationToken ct) => Task.FromResult<FaceSnapshot?>(null);

    /// <summary>Shares accepted on the remote side; null when the source
    /// has none.</summary>
    Task<List<ShareRecord>?> SharesAsync(CancellationToken ct) => Task.FromResult<List<ShareRecord>?>(null);
}

public sealed record ReplicaProgress(string State, int Synced, int Total, string Note);
