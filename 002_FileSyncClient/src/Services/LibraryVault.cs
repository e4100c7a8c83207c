using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services;

/// <summary>
/// A marker that declares a folder a FileSync library, and who may adopt it.
///
/// The folder's own name says nothing (a library called "Photos" on a drive full
/// of them would take in the wrong ones), so the marker holds a random library id.
/// An account only adopts a library whose marker lists it as an owner; the copy
/// of the marker on a drive another person's account has written is left alone.
/// That is what stops two FileSync users taking each other's photos in.
/// </summary>
public sealed class LibraryMarker
{
    /// <summary>Always "FileSync".</summary>
    [JsonPropertyName("app")]
    public string App { get; set; } = "FileSync";

    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    /// <summary>The library's identity across accounts, a 32-character hex GUID.</summary>
    [JsonPropertyName("library_id")]
    public string LibraryId { get; set; } = "";

    /// <summary>Which accounts wrote into this library, as salted hashes (never raw ids).</summary>
    [JsonPropertyName("owners")]
    public List<string> Owners { get; set; } = new();
}

/// <summary>One folder whose space name needs reproducing on another PC.</summary>
public sealed class SnapshotSpace
{
    /// <summary>The space's name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>The folder, relative to the library root.</summary>
    [JsonPropertyName("rel")]
    public string Rel { get; set; } = ".";
}

/// <summary>
/// What FileSync has to reproduce on another PC: the photos and their folders,
/// the locked ones, the spaces, and the albums and settings.
/// </summary>
public sealed class LibrarySnapshot
{
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("library_id")]
    public string LibraryId { get; set; } = "";

    [JsonPropertyName("saved")]
    public string Saved { get; set; } = "";

    /// <summary>Space names and where each lives (relative to the library root).</summary>
    [JsonPropertyName("spaces")]
    public List<SnapshotSpace> Spaces { get; set; } = new();

    /// <summary>Every recognised photo in the library.</summary>
    [JsonPropertyName("photos")]
    public List<LibraryRow> Photos { get; set; } = new();

    /// <summary>The ones encrypted in place.</summary>
    [JsonPropertyName("folder_enc")]
    public List<string> FolderEnc { get; set; } = new();

    [JsonPropertyName("locked")]
    public List<string> Locked { get; set; } = new();

    /// <summary>Small extra files to carry along: collections.json, phone_settings.json.</summary>
    [JsonPropertyName("extra")]
    public Dictionary<string, string> Extra { get; set; } = new();
}

/// <summary>
/// Reads and writes a library's marker and index snapshot.
///
/// The snapshot holds file paths, space names and the photos locked inside,
/// which is too much to leave readable beside the rest of a library, so when
/// encryption is enabled it is written encrypted with a key derived from the
/// account's, and reading it needs the right account's key. The marker carries
/// nothing that is not already visible in the folder.
/// </summary>
public static class LibraryVault
{
    /// <summary>The folder inside a library that holds the marker and the snapshot.</summary>
    public const string DirName = ".filesync";

    private const string MarkerName = "library.json";
    private const string EncryptedName = "snapshot.fse";
    private const string PlainName = "snapshot.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string DirOf(string folder) => Path.Combine(folder, DirName);

    /// <summary>
    /// One account's name for one library. Salted from the library id, so the
    /// list in the marker cannot be matched against user ids on any other.
    /// </summary>
    public static string OwnerHash(long userId, string libraryId)
    {
        // The library id is part of the hashed text, so one account gets unrelated hashes in two
        // libraries.
        var data = Encoding.UTF8.GetBytes($"filesync-lib|{userId}|{libraryId}");
        // 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// A dedicated key for the snapshot, derived from the account key.
    /// </summary>
    public static byte[] DeriveKey(byte[] accountKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, accountKey, 32,
            null, Encoding.UTF8.GetBytes("FileSync library metadata v1"));

    /// <summary>Reads the marker, or null when there is none or it is not valid.</summary>
    public static LibraryMarker? ReadMarker(string folder)
    {
        try
        {
            var file = Path.Combine(DirOf(folder), MarkerName);
            if (!File.Exists(file)) return null;
            var marker = JsonSerializer.Deserialize<LibraryMarker>(File.ReadAllText(file));
            // Anything but app "FileSync" with an id of at least 8 characters counts as no marker.
            return marker is { App: "FileSync", LibraryId.Length: >= 8 } ? marker : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes or refreshes the marker. No-op when nothing would change.</summary>
    public static bool WriteMarker(string folder, string libraryId, IEnumerable<long> userIds)
    {
        try
        {
            if (!Directory.Exists(folder)) return false;
            var marker = new LibraryMarker
            {
                LibraryId = libraryId,
                Owners = userIds.Distinct().Select(u => OwnerHash(u, libraryId)).OrderBy(x => x).ToList(),
            };

            var existing = ReadMarker(folder);
            // The new owner list replaces the old one: an account listed before but not passed now
            // drops out.
            if (existing is not null && existing.LibraryId == libraryId
                && existing.Owners.SequenceEqual(marker.Owners)) return true;

            var dir = DirOf(folder);
            Directory.CreateDirectory(dir);
            // Hiding the folder is best effort; failing to hide it does not stop the marker being
            // written.
            try { File.SetAttributes(dir, File.GetAttributes(dir) | FileAttributes.Hidden); }
            catch (Exception) { }

            // Written to a temporary file and moved over the old one, so a reader never sees a
            // half-written marker.
            var tmp = Path.Combine(dir, MarkerName + ".tmp");
            File.WriteAllText(tmp, JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, Path.Combine(dir, MarkerName), overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Writes the snapshot, encrypted when a key is supplied. Atomic.</summary>
    public static bool WriteSnapshot(string folder, LibrarySnapshot snapshot, (byte[] key, long owner)? key)
    {
        try
        {
            var dir = DirOf(folder);
            // The library folder must already exist, since it is created only when the marker is
            // written.
            if (!Directory.Exists(dir)) return false;

            var name = key is null ? PlainName : EncryptedName;
            var tmp = Path.Combine(dir, name + ".tmp");
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(snapshot, Json));
            // Encryption happens on the temporary file, so with a key the final name never holds
            // plain text.
            if (key is var (k, o)) EncryptedFile.EncryptInPlace(tmp, DeriveKey(k), o);

            File.Move(tmp, Path.Combine(dir, name), overwrite: true);

            // Only one of the two exists at a time, so reading never has to guess
            // which is current or get caught between them.
            var stale = Path.Combine(dir, key is null ? EncryptedName : PlainName);
            // Removed only after the move succeeds, so a failure leaves the previous snapshot in
            // place.
            if (File.Exists(stale)) File.Delete(stale);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the snapshot. When it is encrypted the key of the account that wrote
    /// it is needed; the caller supplies a lookup from the owner stored in the file.
    /// </summary>
    public static (LibrarySnapshot? snapshot, string? problem) ReadSnapshot(string folder,
        Func<long?, byte[]?> accountKey)
    {
        var dir = DirOf(folder);
        try
        {
            var enc = Path.Combine(dir, EncryptedName);
            // The encrypted file is checked first, so it wins when both exist.
            if (File.Exists(enc))
            {
                try
                {
                    using var stream = EncryptedFile.Open(enc, owner =>
                    {
                        var key = accountKey(owner);
                        // A null key is passed on when no account key is known for the owner
                        // stored in the file.
                        return key is null ? null : DeriveKey(key);
                    });
                    var snap = JsonSerializer.Deserialize<LibrarySnapshot>(stream);
                    return snap is null ? (null, "The saved index is empty.") : (snap, null);
                }
                catch (CryptographicException)
                {
                    // A wrong or missing key surfaces as a CryptographicException, reported as a
                    // key this PC does not have.
                    return (null, "The saved index is encrypted with a key this PC does not have.");
                }
                catch (System.IO.InvalidDataException)
                {
                    return (null, "The saved index is damaged.");
                }
            }

            var plain = Path.Combine(dir, PlainName);
            if (File.Exists(plain))
            {
                // The plain snapshot is read without any key.
                var snap = JsonSerializer.Deserialize<LibrarySnapshot>(File.ReadAllBytes(plain));
                return snap is null ? (null, "The saved index is empty.") : (snap, null);
            }

            return (null, "There is no saved index in this folder.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return (null, "The saved index could not be read: " + ex.Message);
        }
    }
}
