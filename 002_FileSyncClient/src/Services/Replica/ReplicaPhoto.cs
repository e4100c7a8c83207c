using System.Text.Json.Serialization;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// Wire record for one photo on the main PC. Kept apart from the
/// phone's records so the two contracts cannot drift together.
/// </summary>
/// <remarks>
/// A replica takes <b>everything</b>, including photos locked with a password: the lock is a
/// password for opening, not a confidentiality boundary. Keeping them out of the phone upload is
/// what <see cref="ReplicaPhoto.FromPeer"/> and `from_peer` are for.
/// </remarks>
/// <param name="Seq">This photo's revision on the main PC.</param>
/// <param name="Hash">64-character lower-case SHA-256 of the untouched original copy.</param>
/// <param name="Name">The photo's file name.</param>
/// <param name="Taken">When the photo was taken.</param>
/// <param name="Size">The photo's size in bytes.</param>
/// <param name="Type">MIME type as the main PC sees it (for example "image/heic"); empty when unknown.</param>
/// <param name="Owner">Who owns the photo.</param>
/// <param name="Space">The Space the photo is in, or null/empty when it is not in one.</param>
/// <param name="Locked">Whether the main PC has a lock for the photo. The bytes copy anyway; the flag says a password is needed inside the app.</param>
/// <param name="FolderEnc">Whether the folder name is already encrypted (passed through verbatim).</param>
/// <param name="FromPeer">Whether the main PC itself got this photo from another PC. Such rows are not copied back, which is what stops several machines passing it between them.</param>
public sealed record ReplicaPhoto(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("taken")] string Taken,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("owner")] string? Owner,
    [property: JsonPropertyName("space")] string? Space,
    [property: JsonPropertyName("locked")] bool Locked,
    [property: JsonPropertyName("folder_enc")] bool FolderEnc,
    [property: JsonPropertyName("from_peer")] bool FromPeer);
