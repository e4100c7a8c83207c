using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FileSyncClient.Services;

/// <summary>
/// The JSON names are fixed by the attributes, so C# properties can be renamed without breaking
/// files already written. Changing a JSON name makes older files lose that field.
/// </summary>
public sealed class SetupRecord
{
    [System.Text.Json.Serialization.JsonPropertyName("v")] public int Version { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("saved")] public string Saved { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("pc_name")] public string PcName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("pc_role")] public string PcRole { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("user_id")] public long UserId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("library_id")] public string LibraryId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("root")] public string Root { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("settings")] public JsonObject Settings { get; set; } = new();
}

/// One place on disk that holds FileSync's memory of this library.
public sealed record FoundSetup(string Folder, SetupRecord Record)
{
    public string Folder { get; init; } = Folder;
    public SetupRecord Record { get; init; } = Record;
}

/// The setup memory: a small account-encrypted file inside the photos folder that carries the
/// library identity (LibraryId, user, pairing) and every setting that is not a machine fact. With the
/// library folder plugged into any other client, Setup comes back and offers to restore it.
/// One file per library, not per account: the same account can have several libraries on view, and a
/// setup file per account would leave two libraries overwriting one over and over.
public static class SetupVault
{
    private const string EncryptedName = "setup.fse";
    private const string PlainName = "setup.json";

    /// <summary>
    /// CommonApplicationData is shared by every Windows user on this PC, so this folder is too.
    /// </summary>
    public static string SharedDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FileSync");

    public static string SharedDirFor(long userId) => Path.Combine(SharedDir, $"user-{userId}");

    public static string FileIn(string dir, bool encrypted) => Path.Combine(dir, encrypted ? EncryptedName : PlainName);

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// AES-GCM key derived from the account key by HKDF, so it can never be mistaken for the account
    /// key itself and stolen from it, and a future rotation can be layered on without redoing the KDF.
    public static byte[] DeriveKey(byte[] accountKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, accountKey, 32, info: Encoding.UTF8.GetBytes("FileSync setup record v1"));

    /// Things FileSync keeps per account or per install that must never travel inside the library.
    private static readonly HashSet<string> Identity = new(StringComparer.OrdinalIgnoreCase)
    {
        "DeviceId", "UserName", "UserId", "PublicKey", "TokenProtected", "PrivateKeyProtected",
        "SetupStep", "CopyOfId", "CopyOfName", "SetupDone"
    };

    public static SetupRecord Build(AppSettings s, long userId, string? root = null)
    {
        // Identity keys are removed so the record never carries device or account facts into the
        // library.
        var settings = JsonSerializer.SerializeToNode(s, Indented)!.AsObject();
        foreach (var key in Identity) settings.Remove(key);
        return new SetupRecord
        {
            Saved = DateTime.UtcNow.ToString("o"),
            PcName = s.DeviceName,
            PcRole = s.PcRole,
            UserId = userId,
            LibraryId = s.LibraryId,
            Root = TrimEnd(root ?? s.PhotosFolder),
            Settings = settings
        };
    }

    /// Encrypted when a key exists; the file of the other kind is removed, so only one setup stays
    /// beside the library.
    public static bool Write(string dir, SetupRecord record, (byte[] Key, long Owner)? key)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Only the temp file is written and encrypted. The real name appears only through the
            // move, so a failed write leaves the previous setup intact.
            var target = key is null ? PlainName : EncryptedName;
            var tmp = Path.Combine(dir, target + ".tmp");
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(record, Indented));
            if (key is { } k) EncryptedFile.EncryptInPlace(tmp, DeriveKey(k.Key), k.Owner);
            File.Move(tmp, Path.Combine(dir, target), overwrite: true);

            // Read prefers the encrypted file. A stale one left beside a fresh plain file would
            // win, so the other kind is deleted.
            var other = Path.Combine(dir, (key is null ? EncryptedName : PlainName));
            if (File.Exists(other)) File.Delete(other);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
    }

    /// Reads the setup kept in a folder; when it cannot be used, the record is null and the problem says why.
    public static (SetupRecord? Record, string? Problem) Read(string dir, Func<long?, byte[]?> accountKey)
    {
        try
        {
            var encrypted = Path.Combine(dir, EncryptedName);
            if (File.Exists(encrypted))
            {
                try
                {
                    // The owner stored in the file picks the account key. A null key from
                    // accountKey makes Open fail, which comes back as a problem rather than an
                    // exception.
                    using var stream = EncryptedFile.Open(encrypted, owner =>
                    {
                        var k = accountKey(owner);
                        return k is null ? null : DeriveKey(k);
                    });
                    var record = JsonSerializer.Deserialize<SetupRecord>(stream);
                    return record is null ? (null, "The saved setup is empty.") : (record, null);
                }
                catch (CryptographicException) { return (null, "The saved setup is encrypted with a key this PC does not have yet."); }
                catch (InvalidDataException) { return (null, "The saved setup is damaged."); }
            }

            var plain = Path.Combine(dir, PlainName);
            if (File.Exists(plain))
            {
                var record = JsonSerializer.Deserialize<SetupRecord>(File.ReadAllBytes(plain));
                return record is null ? (null, "The saved setup is empty.") : (record, null);
            }
            // Neither file present means no setup here and no problem.
            return (null, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return (null, "The saved setup could not be read: " + ex.Message);
        }
    }

    /// Everything under one folder down to `depth` levels, plus the folder above it. Bounded because
    /// the photos folder can be a full drive.
    public static List<FoundSetup> Scan(string start, int depth, IReadOnlyCollection<long> accounts, Func<long?, byte[]?> accountKey, Action<string, string>? onProblem = null, CancellationToken cancel = default, int maxFolders = 20000)
    {
        var found = new List<FoundSetup>();
        // Case-insensitive, as Windows paths are. It stops the parent or a revisited folder from
        // being read twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Look(string folder)
        {
            if (!seen.Add(folder)) return;
            var dir = LibraryVault.DirOf(folder);
            if (!Directory.Exists(dir)) return;
            var (record, problem) = Read(dir, accountKey);
            // Records of accounts not in the list are dropped without a problem being reported.
            if (record is not null && accounts.Contains(record.UserId)) found.Add(new FoundSetup(folder, record));
            // An unreadable setup is only reported when this account's own library is standing here:
            // other people's unreadable copies in the same folders are not worth showing.
            else if (problem is not null && HasOwnRecord(dir, accounts)) onProblem?.Invoke(folder, problem);
        }

        var visited = 0;
        try
        {
            // Depth counts levels below the root. With a depth of 0, only the root and its parent
            // are looked at.
            var root = TrimEnd(Path.GetFullPath(start));
            Look(root);
            var parent = Path.GetDirectoryName(root);
            if (!string.IsNullOrEmpty(parent)) Look(TrimEnd(parent));

            var queue = new List<string> { root };
            for (var level = 0; level < depth && queue.Count > 0; level++)
            {
                var next = new List<string>();
                foreach (var folder in queue)
                {
                    // Cancellation is thrown, not caught below, so the caller sees
                    // OperationCanceledException instead of a partial list.
                    cancel.ThrowIfCancellationRequested();
                    IEnumerable<string> children;
                    try { children = Directory.EnumerateDirectories(folder); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                    foreach (var child in children)
                    {
                        var name = Path.GetFileName(child);
                        if (SkipNames.Contains(name, StringComparer.OrdinalIgnoreCase) || name.StartsWith('.')) continue;
                        // The cap stops the walk early but still returns whatever was already
                        // found.
                        if (++visited > maxFolders) return Sorted(found);
                        Look(child);
                        next.Add(child);
                    }
                }
                queue = next;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return Sorted(found);
    }

    /// Every place this account's setup may be kept: its shared folder on this PC, the top levels of
    /// every drive, and this PC's settings backups from a finished setup. Each is found at its own root,
    /// so restoring it moves no paths.
    public static List<FoundSetup> Scan(IReadOnlyCollection<long> accounts, Func<long?, byte[]?> accountKey, long userId, Action<string, string>? onProblem = null)
    {
        var found = new List<FoundSetup>();
        var (shared, problem) = Read(SharedDirFor(userId), accountKey);
        if (shared is not null && accounts.Contains(shared.UserId)) found.Add(new FoundSetup(shared.Root, shared));
        else if (problem is not null) onProblem?.Invoke(SharedDirFor(userId), problem);
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
            found.AddRange(Scan(drive.RootDirectory.FullName, 3, accounts, accountKey, onProblem));
        foreach (var file in SettingsBackups.List(AppSettings.SettingsFilePath))
            if (FromSettingsBackup(file.FullName, userId) is { } backup) found.Add(backup);
        return Sorted(found);
    }

    /// Whether a saved setup's settings are the same as these (JSON text of settings from Build).
    public static bool SameSetup(JsonObject settings, string json) => JsonNode.DeepEquals(settings, JsonNode.Parse(json));

    private static readonly string[] SkipNames = { "$RECYCLE.BIN", "System Volume Information", "Windows",
        "Program Files", "Program Files (x86)", "ProgramData", "AppData", "node_modules", "$WinREAgent", "Recovery" };

    private static List<FoundSetup> Sorted(List<FoundSetup> found) =>
        found.OrderByDescending(f => f.Record.Saved, StringComparer.Ordinal).ToList();

    /// Whether this folder holds THIS account's own library, readable or not. The only folders whose
    /// unreadable setup is worth showing someone are their own ones: everything else up there is other
    /// people's copies and ordinary files the scan walks through.
    private static bool HasOwnRecord(string setupDir, IReadOnlyCollection<long> accounts)
    {
        try
        {
            var folder = Path.GetDirectoryName(setupDir);
            var marker = LibraryVault.ReadMarker(folder!);
            // Owners is compared against OwnerHash of each account and this library's id, not
            // against raw user ids.
            return marker is not null && accounts.Any(u => marker.Owners.Contains(LibraryVault.OwnerHash(u, marker.LibraryId)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static FoundSetup? FromSettingsBackup(string file, long userId)
    {
        try
        {
            // Node, not the typed model: AppSettings is a moving target and these files were written
            // by other builds whose properties may not exist anymore.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject settings) return null;
            // A missing UserId counts as 0. A value of the wrong type throws and the method
            // returns null.
            if ((settings["UserId"]?.GetValue<long>() ?? 0) != userId) return null;
            if (settings["SetupDone"]?.GetValue<bool>() != true) return null;
            var root = settings["PhotosFolder"]?.GetValue<string>() ?? "";

            foreach (var key in Identity) settings.Remove(key);
            var record = new SetupRecord
            {
                Saved = File.GetLastWriteTimeUtc(file).ToString("o"),
                PcName = settings["DeviceName"]?.GetValue<string>() ?? "",
                PcRole = settings["PcRole"]?.GetValue<string>() ?? "",
                UserId = userId,
                LibraryId = settings["LibraryId"]?.GetValue<string>() ?? "",
                Root = TrimEnd(root),
                Settings = settings
            };
            // The folder is the record's own root, so Apply on this result finds nothing to
            // rebase.
            return new FoundSetup(record.Root, record);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or FormatException) { return null; }
    }

    /// Copies the record's settings into target, with paths under the record's Root moved to where it
    /// was found. Returns target's folders that still are missing after the merge, so setup can ask
    /// instead of walking silently into a library that points nowhere.
    public static List<string> Apply(SetupRecord record, AppSettings target, string foundIn)
    {
        // Paths were written under the root the record was saved from; when the record is found
        // somewhere else, they follow it there.
        var settings = (JsonObject)record.Settings.DeepClone();
        var root = TrimEnd(record.Root);
        var found = TrimEnd(foundIn);
        // An empty root is never rebased. From "" would move every path starting with a backslash.
        if (root.Length > 0 && !root.Equals(found, StringComparison.OrdinalIgnoreCase)) Rebase(settings, root, found);

        foreach (var (key, node) in settings)
        {
            if (Identity.Contains(key)) continue;
            // The lookup is case-sensitive, so a key must match the property name exactly. Unknown
            // keys are ignored.
            var prop = typeof(AppSettings).GetProperty(key);
            if (prop is null || !prop.CanWrite) continue;
            try { prop.SetValue(target, node.Deserialize(prop.PropertyType)); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) { }
        }
        // This is applied after the loop so the record's own id wins. An empty id keeps target's.
        if (record.LibraryId.Length > 0) target.LibraryId = record.LibraryId;
        return MissingFolders(target);
    }

    /// Every configured place that does not exist on disk. The caller can then offer to point at the
    /// real library instead of silently uploading into a folder that points nowhere.
    public static List<string> MissingFolders(AppSettings s)
    {
        var folders = new List<string> { s.DriveFolder, s.ChatFolder };
        folders.AddRange(s.AllPhotoFolders);
        folders.AddRange(s.BackupFolders);
        folders.AddRange(s.SpaceFolders());
        // Blank entries are ignored. Duplicates collapse case-insensitively, keeping the first
        // spelling.
        return folders.Where(f => !string.IsNullOrWhiteSpace(f) && !Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// Moves every path that started at `from` to `to`, with its folder names inside it.
    private static void Rebase(JsonNode node, string from, string to)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied first because assigning obj[key] while enumerating the object would
            // fail.
            foreach (var key in obj.Select(p => p.Key).ToList())
                if (obj[key] is JsonValue v && v.TryGetValue<string>(out var text))
                    obj[key] = Moved(text, from, to);
                else Rebase(obj[key]!, from, to);
        }
        else if (node is JsonArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
                if (arr[i] is JsonValue v && v.TryGetValue<string>(out var text))
                    arr[i] = Moved(text, from, to);
                else Rebase(arr[i]!, from, to);
        }
    }

    public static string Moved(string path, string from, string to)
    {
        // The separator check keeps D:\Photos from matching D:\Photos2. For example, with from
        // D:\Photos and to E:\Lib, D:\Photos\Trips\a.jpg becomes E:\Lib\Trips\a.jpg. Only
        // backslash paths move.
        if (path.Equals(from, StringComparison.OrdinalIgnoreCase)) return to;
        if (path.StartsWith(from + "\\", StringComparison.OrdinalIgnoreCase)) return to + path[from.Length..];
        return path;
    }

    /// <summary>
    /// Null becomes "". A drive root such as D:\ becomes D:, which Moved then treats as a prefix.
    /// </summary>
    private static string TrimEnd(string path) => (path ?? "").TrimEnd('\\', '/');
}
