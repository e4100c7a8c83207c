/*
 * Keeps a library of photos and videos sent by phones, indexed in SQLite, and records each row's
 * seq as a change number that only grows as photos are added or changed. An upload is appended to
 * a partial file in the data folder, checked against the SHA-256 it was named by, moved into the
 * owner's folder or an album space, encrypted when asked, and indexed. Every index access opens
 * its own connection under one gate lock, and each write that changes rows stamps the change time
 * read by IndexChangedUtc. Deleting goes through a bin folder and table, backup copies are tracked
 * by path, and folder moves, lost drives and encryption changes rewrite the stored paths. On an
 * encrypted index, IndexIsLocked must find the key before the constructor runs, and SealAtExit
 * converts the file at shutdown.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services;

/// <summary>
/// The photo library: phones' photos and videos filed under each phone's folder in the photo
/// folders, an index of them in SQLite under the data folder, the Bin, and copies in the backup
/// folders. Uploads are resumable: the bytes go to a partial file until the whole file is there
/// and its SHA-256 matches the name it was sent under.
/// </summary>
public sealed class PhotoStore
{
    /// <summary>
    /// The scope string passed to EncryptedDb when the index key is derived or searched for, so the
    /// same account key yields this index's own key.
    /// </summary>
    private const string Scope = "photos";
    private const string IndexName = "photos.db";
    /// <summary>
    /// Shared by every instance and keyed by the index file's full path, case-insensitively:
    /// IndexIsLocked stores the key that opened a file here, the constructor reads it back, and
    /// SealAtExit keeps it in step after converting.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> WorkingKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Compared against the lowercased extension in TypeOf; any other extension is indexed as a
    /// photo.
    /// </summary>
    private static readonly string[] VideoTypes = [".mp4", ".mov", ".m4v", ".3gp", ".mkv", ".webm", ".avi"];

    /// <summary>
    /// The first entry is the main folder, where new uploads and restored copies go; AddPhotoFolder
    /// with main set puts a folder in front.
    /// </summary>
    private readonly List<string> _photoFolders;
    private readonly List<string> _backupFolders;
    /// <summary>
    /// Called with (owner folder, album) and returns the folder of that album space, which
    /// ReceiveAsync and MoveToSpace then create if needed.
    /// </summary>
    private readonly Func<string, string, string> _getOrCreateSpace;
    /// <summary>
    /// The current space folders, read on every call to Relative so newly made spaces count as
    /// roots for backup paths.
    /// </summary>
    private readonly Func<List<string>> _spaceFolders;
    private readonly string _file;
    private readonly string _partsDir;
    private readonly string _binDir;
    /// <summary>
    /// Serialises every connection to the index and every read or write of _keyHex and _changed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One single-slot semaphore per hash, so two uploads of the same photo never append to its
    /// partial file at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _receiving = new();
    /// <summary>
    /// The hex key that opens the index, or null while the index is plain; Open passes it on every
    /// connection.
    /// </summary>
    private string? _keyHex;
    /// <summary>
    /// The last time the index changed, in UTC, seeded from the file's write time so a restart does
    /// not report a fresh change.
    /// </summary>
    private DateTime _changed;

    /// <summary>The data folder: the index, partial uploads, the Bin and small pictures live here.</summary>
    public string MetaDir { get; }
    /// <summary>The accounts' keys, for photos stored encrypted.</summary>
    public IEncryptionKeys? Keys { get; set; }
    /// <summary>Raised after a new photo is stored and indexed.</summary>
    public event Action? PhotoStored;

    public PhotoStore(IReadOnlyList<string> photoFolders, List<string> backupFolders, string dataDir,
        Func<string, string, string> getOrCreateSpace, Func<List<string>> spaceFolders)
    {
        // Blank entries are dropped so MainFolder never resolves to an empty path.
        _photoFolders = photoFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        _backupFolders = backupFolders;
        _getOrCreateSpace = getOrCreateSpace;
        _spaceFolders = spaceFolders;
        MetaDir = dataDir;
        _partsDir = Path.Combine(dataDir, "partial");
        _binDir = Path.Combine(dataDir, "bin");
        // Both folders are created up front, because ReceiveAsync and MoveToBin move files into
        // them without checking.
        Directory.CreateDirectory(_partsDir);
        Directory.CreateDirectory(_binDir);
        _file = Path.Combine(dataDir, IndexName);
        // An existing file that is not plain SQLite can only be opened with a key that
        // IndexIsLocked already found for this path; without one the store refuses to start with
        // StoreLockedException.
        if (File.Exists(_file) && !EncryptedDb.IsPlainFile(_file))
        {
            // IndexIsLocked found the key that opens it before the store was made.
            if (!WorkingKeys.TryGetValue(_file, out var key)) throw new StoreLockedException();
            _keyHex = key;
        }
        // A new index counts as changed now; an existing one keeps its file time.
        _changed = File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : DateTime.UtcNow;
        // The tables are created on first run and left as they are afterwards; photos is keyed by
        // the lowercase hash, so each photo is indexed once, and photos_seq serves the ORDER BY
        // seq and seq > n queries.
        using var c = Open();
        Run(c, """
            CREATE TABLE IF NOT EXISTS photos(
                hash   TEXT PRIMARY KEY,
                seq    INTEGER NOT NULL,
                path   TEXT NOT NULL,
                name   TEXT NOT NULL,
                taken  TEXT NOT NULL DEFAULT '',
                size   INTEGER NOT NULL,
                type   TEXT NOT NULL,
                album  TEXT,
                owner  TEXT,
                space  INTEGER NOT NULL DEFAULT 0,
                enc    INTEGER NOT NULL DEFAULT 0,
                locked INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS photos_seq ON photos(seq);
            CREATE TABLE IF NOT EXISTS bin(
                id      TEXT PRIMARY KEY,
                hash    TEXT NOT NULL,
                file    TEXT NOT NULL,
                path    TEXT NOT NULL,
                name    TEXT NOT NULL,
                taken   TEXT NOT NULL,
                size    INTEGER NOT NULL,
                type    TEXT NOT NULL,
                album   TEXT,
                owner   TEXT,
                space   INTEGER NOT NULL,
                enc     INTEGER NOT NULL,
                locked  INTEGER NOT NULL,
                deleted TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS backups(path TEXT PRIMARY KEY);
            """);
    }

    // --- the index file and its key ---

    /// <summary>True while the index is encrypted and none of the accounts' keys opens it.</summary>
    public static bool IndexIsLocked(string dataDir, DbKeyChoice keys)
    {
        // The plain case, and a missing file, are never locked; only an encrypted file needs one
        // of the accounts' keys to match.
        string file = Path.Combine(dataDir, IndexName);
        if (!File.Exists(file) || EncryptedDb.IsPlainFile(file)) return false;
        var key = EncryptedDb.FindWorkingKey(file, keys, Scope);
        if (key is null) return true;
        // Remembered so the constructor, which runs afterwards, can open the file with the same
        // key.
        WorkingKeys[file] = key;
        return false;
    }

    /// <summary>At the end of the program: the index is encrypted or made plain as the settings
    /// want. Null when done or nothing to do, else the error.</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_gate)
        {
            // With no account keys there is nothing to encrypt with and no decision to make, so
            // both conversions are skipped and null is returned.
            if (choice.AccountKeys.Count == 0) return null;
            string? error = null;
            // Only a change of state converts: plain to encrypted when the settings ask for
            // encryption, encrypted to plain when they do not; otherwise error stays null.
            if (_keyHex is null && choice.Encrypt)
            {
                // The first account's key, derived for this index's scope, becomes the new key.
                string to = EncryptedDb.KeyHex(choice.AccountKeys[0], Scope);
                error = EncryptedDb.ConvertFile(_file, null, to);
                // The new key is recorded only after the conversion reports no error, so a failed
                // conversion leaves the store opening the file as before.
                if (error is null) { _keyHex = to; WorkingKeys[_file] = to; }
            }
            else if (_keyHex is not null && !choice.Encrypt)
            {
                error = EncryptedDb.ConvertFile(_file, _keyHex, null);
                if (error is null) { _keyHex = null; WorkingKeys.TryRemove(_file, out _); }
            }
            return error;
        }
    }

    /// <summary>
    /// Every caller opens a new connection and disposes it, with the current _keyHex.
    /// </summary>
    private SqliteConnection Open() => EncryptedDb.OpenFile(_file, _keyHex);

    /// <summary>
    /// Runs one statement on a connection the caller holds and discards the row count.
    /// </summary>
    private static void Run(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = Command(c, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Named parameters are added in order; a null value is sent as DBNull so SQLite stores NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Uses the caller's connection, so several statements inside one lock (Insert, ImportFrom)
    /// share it instead of each opening their own.
    /// </summary>
    private static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        using var cmd = Command(c, sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    /// <summary>
    /// The form most readers use: it takes the gate, opens a connection, and returns the fully read
    /// list before the connection is disposed.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Open();
            return Query(c, sql, read, args);
        }
    }

    /// <summary>
    /// Returns the number of rows changed; the change time moves only when that is above zero, so
    /// an UPDATE or DELETE that matched nothing does not count as a change.
    /// </summary>
    private int Execute(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = Command(c, sql, args);
            int n = cmd.ExecuteNonQuery();
            if (n > 0) _changed = DateTime.UtcNow;
            return n;
        }
    }

    /// <summary>
    /// The next change number: on an empty table COALESCE gives 0 and the result is 1; with rows up
    /// to seq 41 it is 42.
    /// </summary>
    private static long NextSeq(SqliteConnection c)
    {
        using var cmd = Command(c, "SELECT COALESCE(MAX(seq), 0) + 1 FROM photos");
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// One row of the photos table; Seq is ignored on insert because Insert always asks NextSeq for
    /// a new one.
    /// </summary>
    private sealed record Indexed(string Hash, long Seq, string Path, string Name, string Taken, long Size,
        string Type, string? Album, string? Owner, bool Space, bool Enc, bool Locked);

    /// <summary>
    /// The column order ReadIndexed reads by position, so any query read by ReadIndexed must select
    /// these twelve columns in this order.
    /// </summary>
    private const string Columns = "hash, seq, path, name, taken, size, type, album, owner, space, enc, locked";

    /// <summary>
    /// Columns are read by index 0 to 11; album and owner may be NULL, and the three flags are
    /// stored as integers where any non-zero value is true.
    /// </summary>
    private static Indexed ReadIndexed(SqliteDataReader r) => new(r.GetString(0), r.GetInt64(1), r.GetString(2),
        r.GetString(3), r.GetString(4), r.GetInt64(5), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7),
        r.IsDBNull(8) ? null : r.GetString(8), r.GetInt64(9) != 0, r.GetInt64(10) != 0, r.GetInt64(11) != 0);

    private static GalleryRow ToGallery(Indexed i) => new(i.Seq, i.Hash, i.Name, i.Taken, i.Size, i.Type, i.Album, i.Owner);
    private static PhotoRow ToRow(Indexed i) => new(i.Hash, i.Name, i.Taken, i.Size, i.Type, i.Owner);

    /// <summary>
    /// Hashes are stored lowercase, so the lookup lowercases its input; an uppercase hash from a
    /// client still finds its row.
    /// </summary>
    private Indexed? Find(string hash) =>
        Query($"SELECT {Columns} FROM photos WHERE hash = $h", ReadIndexed, ("$h", hash.ToLowerInvariant())).FirstOrDefault();

    /// <summary>
    /// INSERT OR REPLACE with a fresh seq: inserting a hash that is already indexed replaces the
    /// row and moves it to the end of the change order.
    /// </summary>
    private void Insert(SqliteConnection c, Indexed i) => Run(c,
        $"INSERT OR REPLACE INTO photos({Columns}) VALUES($h, $seq, $path, $name, $taken, $size, $type, $album, $owner, $space, $enc, $locked)",
        ("$h", i.Hash), ("$seq", NextSeq(c)), ("$path", i.Path), ("$name", i.Name), ("$taken", i.Taken ?? ""),
        ("$size", i.Size), ("$type", i.Type), ("$album", i.Album), ("$owner", i.Owner), ("$space", i.Space ? 1 : 0),
        ("$enc", i.Enc ? 1 : 0), ("$locked", i.Locked ? 1 : 0));

    /// <summary>
    /// Adds one parameter per value, named after the number of parameters already in args, so it
    /// can be called several times on the same list; with args holding $after and $l, owners a and
    /// b become owner IN ($p2,$p3).
    /// </summary>
    private static string In(string column, IEnumerable<string> values, List<(string, object?)> args)
    {
        var names = new List<string>();
        foreach (var v in values)
        {
            string n = "$p" + args.Count;
            args.Add((n, v));
            names.Add(n);
        }
        // With no values it returns the SQL literal 0, which is false, so a query over an empty
        // owner or hash list matches no rows.
        return names.Count == 0 ? "0" : $"{column} IN ({string.Join(",", names)})";
    }

    // --- receiving ---

    public static bool IsHash(string hash) =>
        hash is { Length: 64 } && hash.All(char.IsAsciiHexDigit);

    /// <summary>Free space on the drive of the main photo folder.</summary>
    public long FreeBytes()
    {
        // Any failure to read the drive gives 0, which makes ReceiveAsync answer NoSpace for every
        // upload that still has bytes to send.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(MainFolder))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Falls back to the data folder when no photo folder is configured.
    /// </summary>
    private string MainFolder => _photoFolders.Count > 0 ? _photoFolders[0] : MetaDir;

    /// <summary>
    /// Anything that is not 64 hex digits is never looked up and counts as not stored.
    /// </summary>
    public bool Has(string hash) => IsHash(hash) && Find(hash) is not null;

    /// <summary>
    /// The partial file is named by the lowercase hash, so retries of the same upload, in any
    /// letter case, append to one file.
    /// </summary>
    private string PartPath(string hash) => Path.Combine(_partsDir, hash.ToLowerInvariant() + ".part");

    /// <summary>
    /// The byte count a client must resume from; 0 when no upload has started.
    /// </summary>
    public long PartialLength(string hash)
    {
        var f = new FileInfo(PartPath(hash));
        return f.Exists ? f.Length : 0;
    }

    /// <summary>The hashes of the list that are not stored yet.</summary>
    public List<string> Missing(List<string> hashes)
    {
        // Invalid hashes are dropped and duplicates merged before the lookup, so the result holds
        // each missing hash once, lowercased.
        var wanted = hashes.Where(IsHash).Select(h => h.ToLowerInvariant()).Distinct().ToList();
        var have = ExistingHashes(wanted, false);
        return wanted.Where(h => !have.Contains(h)).ToList();
    }

    public async Task<ReceiveResult> ReceiveAsync(string hash, string name, string taken, long offset, long total,
        Stream body, CancellationToken ct, string? album = null, bool inSpace = false, string? ownerFolder = null,
        bool encrypt = false, bool locked = false)
    {
        // Lowercased once here so the checks, the semaphore key, the part file and the index row
        // all use the same form.
        hash = hash.ToLowerInvariant();
        // Checked before waiting on the semaphore so a photo that is already stored never queues
        // behind an upload.
        if (Has(hash)) return new ReceiveResult(ReceiveStatus.AlreadyHave, total);
        var one = _receiving.GetOrAdd(hash, _ => new SemaphoreSlim(1, 1));
        await one.WaitAsync(ct);
        try
        {
            // Checked again after waiting, because the upload that held the semaphore may just
            // have finished storing the same photo.
            if (Has(hash)) return new ReceiveResult(ReceiveStatus.AlreadyHave, total);
            string part = PartPath(hash);
            long have = PartialLength(hash);
            // The client must send from exactly where the partial file ends; otherwise the answer
            // carries the current length, e.g. 1000 when 1000 bytes are there and the client sent
            // offset 0, so it can resume from 1000.
            if (offset != have) return new ReceiveResult(ReceiveStatus.OffsetMismatch, have);
            // Only the bytes still to come are compared with free space: total 5000 at offset 1000
            // needs 4000 free.
            if (total - offset > FreeBytes()) return new ReceiveResult(ReceiveStatus.NoSpace, have);
            // Asked to store it encrypted, but this account's key is not here.
            byte[]? key = ownerFolder is null ? null : Keys?.KeyForOwner(ownerFolder);
            // Encryption is also wanted when the account asks for new photos to be encrypted, even
            // if this upload did not ask; in that case a missing key stores the file plain instead
            // of refusing it.
            bool wantEncrypted = encrypt || locked || (ownerFolder is not null && Keys?.EncryptNewFor(ownerFolder) == true);
            // An explicit request to encrypt or lock cannot be met without the key, so it is
            // refused before any bytes are written.
            if ((encrypt || locked) && key is null) return new ReceiveResult(ReceiveStatus.Locked, have);

            // FileShare.None together with the per-hash semaphore means only this call writes the
            // partial file.
            using (var f = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                try
                {
                    // Stops at total even if the body sends more: with total 1500 and 1000 already
                    // written, a read of 8192 bytes writes only 500.
                    while (f.Length < total && (read = await body.ReadAsync(buffer, ct)) > 0)
                        await f.WriteAsync(buffer.AsMemory(0, (int)Math.Min(read, total - f.Length)), ct);
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or
                    Microsoft.AspNetCore.Http.BadHttpRequestException) { }
                have = f.Length;
            }
            // Not all bytes are here yet; the partial file stays for the next call.
            if (have < total) return new ReceiveResult(ReceiveStatus.Partial, have);

            string actual;
            // Hashed with CancellationToken.None so a request cancelled just after the last byte
            // still gets its file checked and stored.
            using (var f = File.OpenRead(part)) actual = Convert.ToHexString(await SHA256.HashDataAsync(f, CancellationToken.None)).ToLowerInvariant();
            if (actual != hash)
            {
                // A file whose contents do not match its name is discarded entirely, and 0 tells
                // the client to start over from the beginning.
                File.Delete(part);
                return new ReceiveResult(ReceiveStatus.HashMismatch, 0);
            }

            // Goes into the album's space only when asked and an album is named; otherwise into
            // the owner's folder under the main photo folder, or the main folder itself when there
            // is no owner.
            string folder = inSpace && !string.IsNullOrWhiteSpace(album)
                ? _getOrCreateSpace(ownerFolder ?? "", album!)
                : Path.Combine(MainFolder, ownerFolder ?? "");
            Directory.CreateDirectory(folder);
            // The name the phone sent, cleaned by SafeName, passed to DriveStore.UniquePath in the
            // target folder.
            string dest = DriveStore.UniquePath(folder, SafeName(name, hash));
            File.Move(part, dest);
            // Encrypted after the move, in place at its final path, with the owner's user id, or 0
            // when none is known.
            if (wantEncrypted && key is not null)
                EncryptedFile.EncryptInPlace(dest, key, Keys!.UserIdForOwner(ownerFolder!) ?? 0);
            // The index row is written only after the file is at its final place, so a stored row
            // always points at a moved file.
            lock (_gate)
            {
                using var c = Open();
                // The enc column takes the encrypt request itself, and album is stored as null
                // when blank.
                Insert(c, new Indexed(hash, 0, dest, Path.GetFileName(dest), taken ?? "", total, TypeOf(dest),
                    string.IsNullOrWhiteSpace(album) ? null : album, ownerFolder, inSpace, encrypt, locked));
                _changed = DateTime.UtcNow;
            }
            // Raised outside the lock and after the index row exists, so handlers can read the new
            // photo.
            PhotoStored?.Invoke();
            return new ReceiveResult(ReceiveStatus.Complete, total);
        }
        finally { one.Release(); }
    }

    /// <summary>
    /// Decided by extension alone: IMG_1.MOV is a video, IMG_1.HEIC a photo.
    /// </summary>
    private static string TypeOf(string path) =>
        VideoTypes.Contains(Path.GetExtension(path).ToLowerInvariant()) ? "video" : "photo";

    private static string SafeName(string name, string hash)
    {
        // Backslashes become slashes first so GetFileName drops a folder part written either way:
        // ..\IMG 1.jpg. becomes IMG 1.jpg. here.
        name = Path.GetFileName((name ?? "").Replace('\\', '/'));
        // The platform's invalid file-name characters plus the characters Windows forbids, so a
        // name stays valid on every platform.
        var bad = Path.GetInvalidFileNameChars().Concat([':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // After removing the bad characters, spaces are trimmed and trailing dots dropped, so IMG
        // 1.jpg. ends as IMG 1.jpg.
        name = new string(name.Where(ch => !bad.Contains(ch)).ToArray()).Trim().TrimEnd('.');
        // A name left empty falls back to the hash itself.
        return name.Length == 0 ? hash : name;
    }

    // --- backups ---

    // Where a photo sits relative to the photo folder (or space) it is in.
    private string Relative(string path)
    {
        // The longest roots are tried first, so when one root lies inside another the path is made
        // relative to the inner one.
        foreach (var root in _photoFolders.Concat(_spaceFolders()).OrderByDescending(r => r.Length))
        {
            string rel = Path.GetRelativePath(root, path);
            // A relative path that climbs out with .. or stays rooted (another drive) means the
            // photo is not under this root.
            if (!rel.StartsWith("..") && !Path.IsPathRooted(rel)) return rel;
        }
        // A photo under none of the roots is backed up by its bare file name at the top of the
        // backup folder.
        return Path.GetFileName(path);
    }

    /// <summary>Copies every indexed photo into each backup folder, and takes out of them the
    /// copies of photos that are no longer indexed.</summary>
    public void SyncBackups()
    {
        var rows = Query($"SELECT {Columns} FROM photos", ReadIndexed);
        // ToList copies the list so it can be walked while folders are added or removed elsewhere.
        foreach (var backup in _backupFolders.ToList())
        {
            // A backup folder whose drive is not there is skipped whole, so its copies are neither
            // refreshed nor removed.
            if (!Directory.Exists(Path.GetPathRoot(Path.GetFullPath(backup)))) continue;
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var copied = new List<string>();
            foreach (var row in rows)
            {
                // Each copy mirrors the photo's place relative to its root, so the same path is
                // expected on every run.
                string to = Path.Combine(backup, Relative(row.Path));
                // Added to expected even when the copy fails below, so an existing copy is not
                // deleted just because this run could not refresh it.
                expected.Add(to);
                try
                {
                    if (!File.Exists(row.Path)) continue;
                    // Copies are compared by length only; a copy of the same size as its photo is
                    // kept as it is.
                    if (!File.Exists(to) || new FileInfo(to).Length != new FileInfo(row.Path).Length)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        File.Copy(row.Path, to, overwrite: true);
                    }
                    // Includes copies that were already up to date, so every copy found here is
                    // recorded in backups.
                    copied.Add(to);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AppLog.Warn("backup", $"Could not copy {row.Name} to {backup}: {ex.Message}");
                }
            }
            // Recorded over one connection once the copies are done, so the store is not held
            // while they run.
            lock (_gate)
            {
                using var c = Open();
                int added = 0;
                foreach (var to in copied)
                {
                    // INSERT OR IGNORE leaves paths already recorded alone, so added counts only
                    // new entries.
                    using var cmd = Command(c, "INSERT OR IGNORE INTO backups(path) VALUES($p)", ("$p", to));
                    added += cmd.ExecuteNonQuery();
                }
                if (added > 0) _changed = DateTime.UtcNow;
            }
            // Removes recorded copies in this backup folder that no indexed photo maps to any
            // more; copies in other backup folders are left for their own pass.
            foreach (var old in Query("SELECT path FROM backups", r => r.GetString(0)))
            {
                if (expected.Contains(old) || !IsUnder(old, backup)) continue;
                // The record is removed only after the file is deleted; a failed delete keeps it
                // so a later run tries again.
                try { File.Delete(old); Execute("DELETE FROM backups WHERE path = $p", ("$p", old)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// True when path lies inside root; the same test Relative uses.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        string rel = Path.GetRelativePath(root, path);
        return !rel.StartsWith("..") && !Path.IsPathRooted(rel);
    }

    // --- reading ---

    public PhotoRow? Row(string hash) => Find(hash) is { } i ? ToRow(i) : null;

    /// <summary>
    /// The stored path, which may point at an encrypted file; OpenRead decrypts.
    /// </summary>
    public string? PathOf(string hash) => Find(hash)?.Path;

    public string? OwnerOf(string hash) => Find(hash)?.Owner;

    /// <summary>The photo's bytes, decrypted when stored encrypted; null when it is gone.
    /// Throws CryptographicException when its key is not here.</summary>
    public Stream? OpenRead(string hash)
    {
        var path = PathOf(hash);
        if (path is null || !File.Exists(path)) return null;
        // The owner recorded in the file is mapped to this device's key for that user; when none
        // is found EncryptedFile.Open is left to decide, as the summary above says.
        return EncryptedFile.Open(path, owner => Keys?.KeyForUser(owner));
    }

    /// <summary>
    /// Locked photos are never listed; the limit is held between 1 and 1000 and a negative offset
    /// becomes 0.
    /// </summary>
    public List<PhotoRow> List(int offset, int limit) =>
        Query($"SELECT {Columns} FROM photos WHERE locked = 0 ORDER BY seq LIMIT $l OFFSET $o", ReadIndexed,
            ("$l", Math.Clamp(limit, 1, 1000)), ("$o", Math.Max(0, offset))).Select(ToRow).ToList();

    /// <summary>These owners' photos changed after the given change number, oldest change first.
    /// The Locked folder's photos are not in it.</summary>
    public List<GalleryRow> ListForOwners(IEnumerable<string> owners, long afterSeq, int limit)
    {
        // The fixed parameters go in first so the names In adds start at $p2.
        var args = new List<(string, object?)> { ("$after", afterSeq), ("$l", Math.Clamp(limit, 1, 1000)) };
        string inOwners = In("owner", owners, args);
        // Callers page by passing the last seq they got as afterSeq; an empty owner list gives no
        // rows because of the 0 from In.
        return Query($"SELECT {Columns} FROM photos WHERE {inOwners} AND locked = 0 AND seq > $after ORDER BY seq LIMIT $l",
            ReadIndexed, [.. args]).Select(ToGallery).ToList();
    }

    /// <summary>How many of these owners' photos are at or below the scan's change number, and how many there are.</summary>
    public (long Scanned, long Total) CountPhotosForOwners(IEnumerable<string> owners, long scanSeq)
    {
        var args = new List<(string, object?)> { ("$seq", scanSeq) };
        string inOwners = In("owner", owners, args);
        // seq <= $seq is 1 or 0 per row, so its SUM counts the scanned rows: seqs 1 to 10 with
        // scanSeq 4 give (4, 10); COALESCE turns the NULL sum of no rows into 0.
        return Query($"SELECT COALESCE(SUM(seq <= $seq), 0), COUNT(*) FROM photos WHERE {inOwners} AND locked = 0",
            r => (r.GetInt64(0), r.GetInt64(1)), [.. args])[0];
    }

    /// <summary>
    /// The same count over all unlocked photos of type photo, for a scan that walks them by seq.
    /// </summary>
    public (long Done, long Total) CountPhotosForScan(long cursor) =>
        Query("SELECT COALESCE(SUM(seq <= $c), 0), COUNT(*) FROM photos WHERE type = 'photo' AND locked = 0",
            r => (r.GetInt64(0), r.GetInt64(1)), ("$c", cursor))[0];

    /// <summary>
    /// Pages through unlocked photos (videos excluded) after the cursor in seq order; the caller
    /// passes the last seq it received.
    /// </summary>
    public List<GalleryRow> ListPhotosForScan(long cursor, int limit) =>
        Query($"SELECT {Columns} FROM photos WHERE type = 'photo' AND locked = 0 AND seq > $c ORDER BY seq LIMIT $l",
            ReadIndexed, ("$c", cursor), ("$l", limit)).Select(ToGallery).ToList();

    /// <summary>Which of these hashes are stored. With underIncoming, one still arriving counts too.</summary>
    public HashSet<string> ExistingHashes(IEnumerable<string> hashes, bool underIncoming)
    {
        // Compared in lowercase, so the result holds lowercase hashes.
        var list = hashes.Select(h => h.ToLowerInvariant()).Distinct().ToList();
        var found = new HashSet<string>();
        // Each query binds at most 500 hash parameters, however long the list is.
        foreach (var chunk in list.Chunk(500))
        {
            var args = new List<(string, object?)>();
            found.UnionWith(Query($"SELECT hash FROM photos WHERE {In("hash", chunk, args)}", r => r.GetString(0), [.. args]));
        }
        // A hash with a partial file counts as present when underIncoming is set, so an upload in
        // progress is not asked for again.
        if (underIncoming) found.UnionWith(list.Where(h => IsHash(h) && File.Exists(PartPath(h))));
        return found;
    }

    public StorageSummary Summary()
    {
        // COALESCE gives 0 bytes on an empty index instead of NULL.
        var (count, bytes) = Query("SELECT COUNT(*), COALESCE(SUM(size), 0) FROM photos", r => (r.GetInt64(0), r.GetInt64(1)))[0];
        long total = 0;
        // The drive's total size, left at 0 when it cannot be read.
        try { total = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(MainFolder))!).TotalSize; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        return new StorageSummary(total, FreeBytes(), bytes, count);
    }

    /// <summary>
    /// Counts every row, locked ones included.
    /// </summary>
    public long PhotoCount() => Query("SELECT COUNT(*) FROM photos", r => r.GetInt64(0))[0];

    /// <summary>Each owner folder with its number of photos; photos with no owner under a null name.</summary>
    public List<(string? Name, int Count)> Owners() =>
        Query("SELECT owner, COUNT(*) FROM photos GROUP BY owner ORDER BY owner",
            r => (r.IsDBNull(0) ? null : r.GetString(0), r.GetInt32(1)));

    /// <summary>Whose photos are in a folder, by the person folder they sit in (null: loose files).</summary>
    public static List<(string? Owner, int Count)> PeopleIn(string path)
    {
        // A folder that does not exist has no people in it.
        if (!Directory.Exists(path)) return [];
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith('.'))
            .GroupBy(f => Path.GetRelativePath(path, f) is var rel && rel.Contains(Path.DirectorySeparatorChar)
                ? rel[..rel.IndexOf(Path.DirectorySeparatorChar)] : null)
            .Select(g => (g.Key, g.Count())).ToList();
    }

    /// <summary>The number of photos and the newest change number, for the duplicate PC.</summary>
    public (long Count, long LastSeq) ReplicaSummary() =>
        Query("SELECT COUNT(*), COALESCE(MAX(seq), 0) FROM photos", r => (r.GetInt64(0), r.GetInt64(1)))[0];

    /// <summary>Every photo after a change number, locked ones too, for the duplicate PC.</summary>
    public List<Replica.ReplicaPhoto> ReplicaPhotos(long afterSeq, int limit, Func<string, bool> fromPeer) =>
        Query($"SELECT {Columns} FROM photos WHERE seq > $after ORDER BY seq LIMIT $l", ReadIndexed,
            ("$after", afterSeq), ("$l", Math.Clamp(limit, 1, 1000)))
        .Select(i => new Replica.ReplicaPhoto(i.Seq, i.Hash, i.Name, i.Taken, i.Size, i.Type, i.Owner,
            i.Space ? i.Album : null, i.Locked, i.Enc, fromPeer(i.Hash))).ToList();

    /// <summary>
    /// Read under the gate because _changed is written there.
    /// </summary>
    public DateTime IndexChangedUtc() { lock (_gate) return _changed; }

    /// <summary>The photos stored under a library root, with paths relative to it, and which of
    /// them are in encrypted folders or the Locked folder.</summary>
    public (List<LibraryRow> Rows, List<string> Enc, List<string> Locked) ExportUnder(string root)
    {
        // All rows are read and filtered in memory by path, since the root is a folder and not a
        // column.
        var rows = Query($"SELECT {Columns} FROM photos", ReadIndexed).Where(i => IsUnder(i.Path, root)).ToList();
        return (rows.Select(i => new LibraryRow
            {
                Hash = i.Hash, Path = Path.GetRelativePath(root, i.Path), Name = i.Name, Size = i.Size,
                Taken = i.Taken, Type = i.Type, Space = i.Space ? i.Album : null, Owner = i.Owner,
                Enc = FileCrypto.ReadInfo(i.Path) is null ? 0 : 1,
            }).ToList(),
            rows.Where(i => i.Enc).Select(i => i.Hash).ToList(),
            rows.Where(i => i.Locked).Select(i => i.Hash).ToList());
    }

    /// <summary>Indexes a found library's photos that are there on disk and not indexed yet.</summary>
    public int ImportFrom(string folder, List<LibraryRow> photos, List<string> folderEnc, List<string> locked)
    {
        // Hashes in the flag lists match without regard to case.
        var enc = folderEnc.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lockedSet = locked.ToHashSet(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        lock (_gate)
        {
            using var c = Open();
            foreach (var p in photos)
            {
                if (!IsHash(p.Hash)) continue;
                // The combined path is made full before the IsUnder check, so an entry such as
                // ../x.jpg that points outside the folder is skipped.
                string path = Path.GetFullPath(Path.Combine(folder, p.Path));
                if (!IsUnder(path, folder) || !File.Exists(path)) continue;
                // A hash already indexed keeps its row; the found library never replaces it.
                if (Query(c, "SELECT 1 FROM photos WHERE hash = $h", r => 1, ("$h", p.Hash.ToLowerInvariant())).Count > 0) continue;
                // The library's Space field is the album name; a non-null one marks the photo as
                // being in a space.
                Insert(c, new Indexed(p.Hash.ToLowerInvariant(), 0, path, p.Name, p.Taken, p.Size, p.Type,
                    p.Space, p.Owner, p.Space is not null, enc.Contains(p.Hash), lockedSet.Contains(p.Hash)));
                added++;
            }
            if (added > 0) _changed = DateTime.UtcNow;
        }
        // Raised once, after the lock is released, only when something was added.
        if (added > 0) PhotoStored?.Invoke();
        return added;
    }

    public void AddPhotoFolder(string folder, bool main)
    {
        lock (_gate)
        {
            // A folder already known, in any letter case, is not added twice.
            if (_photoFolders.Contains(folder, StringComparer.OrdinalIgnoreCase)) return;
            if (main) _photoFolders.Insert(0, folder); else _photoFolders.Add(folder);
        }
    }

    /// <summary>Brings the index in line with the disk: photos whose file is gone (on a drive that
    /// is there) are forgotten, and photos with no owner go to the one phone there was before
    /// phones had folders of their own.</summary>
    public void Reconcile(string? legacyOwner)
    {
        // Rows are deleted one by one as the loop goes; the list was read before the loop started.
        int gone = 0;
        foreach (var row in Query($"SELECT {Columns} FROM photos", ReadIndexed))
        {
            string? root = Path.GetPathRoot(row.Path);
            // A missing file is forgotten only when its drive root exists, so an unplugged drive
            // does not empty the index.
            if (!File.Exists(row.Path) && root is not null && Directory.Exists(root))
                gone += Execute("DELETE FROM photos WHERE hash = $h", ("$h", row.Hash));
        }
        // Rows with a NULL or empty owner are given to legacyOwner; a null legacyOwner skips this
        // step.
        int owned = legacyOwner is null ? 0
            : Execute("UPDATE photos SET owner = $o WHERE owner IS NULL OR owner = ''", ("$o", legacyOwner));
        if (gone + owned > 0) AppLog.Info("photos", $"Reconciled the index: {gone} gone, {owned} given to {legacyOwner}");
    }

    // --- the Bin ---

    /// <summary>Moves a photo to the Bin; only the owner's own when an owner is given.</summary>
    public bool MoveToBin(string hash, string? owner = null)
    {
        // Invalid hashes are refused before the lookup.
        if (!IsHash(hash)) return false;
        var row = Find(hash);
        // With an owner given, a photo of another owner is refused; && binds before ||, so the
        // owner test applies only when owner is set.
        if (row is null || owner is not null && !string.Equals(row.Owner, owner, StringComparison.OrdinalIgnoreCase))
            return false;
        // The binned file is named by a fresh GUID in N form (32 hex digits), so two binned photos
        // with the same name never clash.
        string id = Guid.NewGuid().ToString("N");
        string file = Path.Combine(_binDir, id);
        lock (_gate)
        {
            // A photo whose file is already gone is still binned, as a record only.
            if (File.Exists(row.Path)) File.Move(row.Path, file);
            using var c = Open();
            // The whole index row is copied into the bin, with the time of deletion in round-trip
            // ISO 8601 form, which BinOf and ListBin parse back.
            Run(c, """
                INSERT INTO bin(id, hash, file, path, name, taken, size, type, album, owner, space, enc, locked, deleted)
                VALUES($id, $h, $file, $path, $name, $taken, $size, $type, $album, $owner, $space, $enc, $locked, $deleted)
                """, ("$id", id), ("$h", row.Hash), ("$file", file), ("$path", row.Path), ("$name", row.Name),
                ("$taken", row.Taken), ("$size", row.Size), ("$type", row.Type), ("$album", row.Album), ("$owner", row.Owner),
                ("$space", row.Space ? 1 : 0), ("$enc", row.Enc ? 1 : 0), ("$locked", row.Locked ? 1 : 0),
                ("$deleted", DateTime.UtcNow.ToString("o")));
            // Removing the photos row means the photo drops out of listings and of backups at the
            // next SyncBackups.
            Run(c, "DELETE FROM photos WHERE hash = $h", ("$h", row.Hash));
            _changed = DateTime.UtcNow;
        }
        return true;
    }

    private sealed record Binned(string Id, string Hash, string File, string Path, string Owner, DateTime Deleted);

    /// <summary>
    /// A null id makes $id IS NULL true, so the same query returns the owner's whole bin or just
    /// the one entry.
    /// </summary>
    private List<Binned> BinOf(string owner, string? id = null) =>
        Query("SELECT id, hash, file, path, owner, deleted FROM bin WHERE owner = $o AND ($id IS NULL OR id = $id)",
            r => new Binned(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind)),
            ("$o", owner), ("$id", id));

    /// <summary>
    /// Newest deletions first; the round-trip strings sort in time order.
    /// </summary>
    public List<PhotoBinEntry> ListBin(string owner) =>
        Query("SELECT id, name, type, size, taken, deleted FROM bin WHERE owner = $o ORDER BY deleted DESC",
            r => new PhotoBinEntry(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4),
                DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind)),
            ("$o", owner));

    /// <summary>A binned photo's bytes and its original name, for its owner only.</summary>
    public (Stream, string)? OpenBinned(string id, string owner)
    {
        // The owner is part of the lookup, so an id from another owner's bin gives null.
        var b = BinOf(owner, id).FirstOrDefault();
        if (b is null || !File.Exists(b.File)) return null;
        // Returns the original full path as the name; callers take what part of it they need.
        return (EncryptedFile.Open(b.File, o => Keys?.KeyForUser(o)), b.Path);
    }

    /// <summary>Puts a binned photo back where it was. IOException when there is no room for it.</summary>
    public bool RestoreFromBin(string id, string owner)
    {
        // The bin's columns in the order ReadIndexed reads, with no seq of their own, and the file last.
        var rows = Query($"SELECT hash, 0, path, name, taken, size, type, album, owner, space, enc, locked, file FROM bin WHERE id = $id AND owner = $o",
            r => (File: r.GetString(12), Row: ReadIndexed(r)), ("$id", id), ("$o", owner));
        // An unknown id, or one belonging to another owner, restores nothing.
        if (rows.Count == 0) return false;
        var (file, row) = rows[0];
        lock (_gate)
        {
            using var c = Open();
            // When the binned file is gone only the bin record is removed, and true is still
            // returned.
            if (File.Exists(file))
            {
                // The original folder is recreated if it was removed meanwhile.
                Directory.CreateDirectory(Path.GetDirectoryName(row.Path)!);
                // The original file name in the original folder, passed to DriveStore.UniquePath.
                string dest = DriveStore.UniquePath(Path.GetDirectoryName(row.Path)!, Path.GetFileName(row.Path));
                File.Move(file, dest);
                row = row with { Path = dest };
                // Inserted with the new path and a new seq, so clients that page by seq see the
                // photo again.
                Insert(c, row);
            }
            Run(c, "DELETE FROM bin WHERE id = $id", ("$id", id));
            _changed = DateTime.UtcNow;
        }
        return true;
    }

    public bool DeleteFromBin(string id, string owner)
    {
        // The owner check is part of the lookup, so one owner cannot delete another's binned file.
        var b = BinOf(owner, id).FirstOrDefault();
        if (b is null) return false;
        // The file is deleted before its record, so a failed delete throws and leaves the record
        // in place.
        File.Delete(b.File);
        Execute("DELETE FROM bin WHERE id = $id", ("$id", id));
        return true;
    }

    public int EmptyBin(string owner)
    {
        int n = 0;
        // BinOf reads the whole list first, so deleting entries does not disturb the loop.
        foreach (var b in BinOf(owner))
            if (DeleteFromBin(b.Id, owner)) n++;
        return n;
    }

    // --- changes ---

    /// <summary>Deletes every photo of an owner for good, from the photo folders, the Bin and the backups.</summary>
    public int DeleteAllOf(string owner)
    {
        // Read before anything is deleted, so every file of the owner is known.
        var rows = Query($"SELECT {Columns} FROM photos WHERE owner = $o", ReadIndexed, ("$o", owner));
        foreach (var row in rows)
        {
            // A file that cannot be deleted is logged and its row is still removed below.
            try { File.Delete(row.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("photos", $"Could not delete {row.Path}: {ex.Message}");
            }
        }
        // The count returned is the number of index rows removed.
        int n = Execute("DELETE FROM photos WHERE owner = $o", ("$o", owner));
        EmptyBin(owner);
        // With the rows gone, their backup copies are no longer expected and SyncBackups deletes
        // them.
        SyncBackups();
        return n;
    }

    /// <summary>Moves photos of this owner into the album's own folder, or back into the owner's folder.</summary>
    public (int Moved, int Skipped, int Failed) MoveToSpace(List<string> hashes, string owner, string album, bool space)
    {
        int moved = 0, skipped = 0, failed = 0;
        // The target: the album's space, or the owner's folder under the main photo folder when
        // moving back out.
        string folder = space ? _getOrCreateSpace(owner, album) : Path.Combine(MainFolder, owner);
        foreach (var hash in hashes)
        {
            var row = IsHash(hash) ? Find(hash) : null;
            // Skipped when the hash is unknown, belongs to another owner, or the photo already
            // sits in the target folder.
            if (row is null || !string.Equals(row.Owner, owner, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetDirectoryName(row.Path), folder, StringComparison.OrdinalIgnoreCase))
            { skipped++; continue; }
            try
            {
                Directory.CreateDirectory(folder);
                string dest = DriveStore.UniquePath(folder, Path.GetFileName(row.Path));
                File.Move(row.Path, dest);
                // The seq is raised past the current maximum so the move shows up as a change for
                // clients paging by seq.
                Execute("UPDATE photos SET path = $p, album = $a, space = $s, seq = (SELECT MAX(seq) + 1 FROM photos) WHERE hash = $h",
                    ("$p", dest), ("$a", album), ("$s", space ? 1 : 0), ("$h", row.Hash));
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
        }
        return (moved, skipped, failed);
    }

    /// <summary>
    /// The column name is put into the SQL text; it is only called with the constant names enc and
    /// locked.
    /// </summary>
    private int SetFlag(string column, List<string> hashes, bool on, List<string> folders)
    {
        // In adds the hash and owner parameters after $on, so their names start at $p1.
        var args = new List<(string, object?)> { ("$on", on ? 1 : 0) };
        string inHashes = In("hash", hashes.Where(IsHash).Select(h => h.ToLowerInvariant()), args);
        string inOwners = In("owner", folders, args);
        // Only rows whose flag actually changes are updated and counted, and each gets a new seq
        // so the change is picked up; an empty hash or folder list matches nothing.
        return Execute($"UPDATE photos SET {column} = $on, seq = (SELECT MAX(seq) + 1 FROM photos) WHERE {inHashes} AND {inOwners} AND {column} <> $on",
            [.. args]);
    }

    /// <summary>Marks the account's photos as belonging to an encrypted folder, or not.</summary>
    public int SetFolderEncrypted(List<string> hashes, bool enabled, List<string> folders) => SetFlag("enc", hashes, enabled, folders);

    public List<PhotoRow> ListLocked(List<string> folders)
    {
        var args = new List<(string, object?)>();
        // Only the given owners' locked photos, in seq order; an empty folder list gives none.
        return Query($"SELECT {Columns} FROM photos WHERE locked = 1 AND {In("owner", folders, args)} ORDER BY seq",
            ReadIndexed, [.. args]).Select(ToRow).ToList();
    }

    /// <summary>Moves the account's photos into the Locked folder (encrypted) or out of it.</summary>
    public int SetLocked(List<string> hashes, bool locked, List<string> folders)
    {
        // The flag changes first, so Find below sees the rows as locked.
        int n = SetFlag("locked", hashes, locked, folders);
        // Locking also encrypts files that are still plain and whose owner's key is here;
        // unlocking leaves the files as they are.
        if (locked)
            foreach (var hash in hashes.Where(IsHash))
                if (Find(hash) is { Locked: true } row && File.Exists(row.Path) && FileCrypto.ReadInfo(row.Path) is null
                    && row.Owner is not null && Keys?.KeyForOwner(row.Owner) is { } key)
                    EncryptedFile.EncryptInPlace(row.Path, key, Keys.UserIdForOwner(row.Owner) ?? 0);
        return n;
    }

    // The account's photos whose file is not yet the way the account wants it.
    private List<Indexed> ToConvert(List<string> folders, bool target)
    {
        var args = new List<(string, object?)>();
        // A file is chosen when its encrypted state, read from the file, differs from the target;
        // files that do not exist are never chosen.
        return Query($"SELECT {Columns} FROM photos WHERE {In("owner", folders, args)}", ReadIndexed, [.. args])
            .Where(i => File.Exists(i.Path) && (FileCrypto.ReadInfo(i.Path) is not null) != target && !(i.Locked && !target))
            .ToList();
    }

    public int CountToConvert(List<string> folders, bool target) => ToConvert(folders, target).Count;

    /// <summary>Encrypts (or decrypts) the account's photos in place. Returns (done, failed).</summary>
    public (int Done, int Failed) ConvertFiles(List<string> folders, byte[] key, long userId, bool target, Action<int, int> progress)
    {
        int done = 0, failed = 0;
        foreach (var row in ToConvert(folders, target))
        {
            // The key lookup gives the account key when the file names no owner, otherwise the key
            // for the user named in the file.
            if (!EncryptedFile.ConvertInPlace(row.Path, target, o => o is null ? key : Keys?.KeyForUser(o), key, userId)) failed++;
            // Done counts every attempt, failed ones included, so progress reaches the full count.
            progress(++done, failed);
        }
        return (done, failed);
    }

    /// <summary>Encrypted photos get a name that tells nothing (their hash).</summary>
    public void RenameEncryptedToNeutral()
    {
        foreach (var row in Query($"SELECT {Columns} FROM photos", ReadIndexed))
        {
            // Skipped when already named by its hash, gone, or stored plain.
            if (Path.GetFileNameWithoutExtension(row.Path) == row.Hash || !File.Exists(row.Path)
                || FileCrypto.ReadInfo(row.Path) is null) continue;
            // The new name is the hash plus .fse, passed to DriveStore.UniquePath by Rename.
            Rename(row, row.Hash + ".fse");
        }
    }

    /// <summary>Photos that are plain again get their real names back.</summary>
    public void RestoreRealNames()
    {
        foreach (var row in Query($"SELECT {Columns} FROM photos", ReadIndexed))
        {
            // The reverse: only files named by their hash that are plain again.
            if (Path.GetFileNameWithoutExtension(row.Path) != row.Hash || !File.Exists(row.Path)
                || FileCrypto.ReadInfo(row.Path) is not null) continue;
            // The name recorded at upload time is used, again passed to DriveStore.UniquePath.
            Rename(row, row.Name);
        }
    }

    private void Rename(Indexed row, string name)
    {
        try
        {
            string dest = DriveStore.UniquePath(Path.GetDirectoryName(row.Path)!, name);
            File.Move(row.Path, dest);
            // The index is updated only after the move succeeds, so a failed move leaves the old
            // path in place.
            Execute("UPDATE photos SET path = $p WHERE hash = $h", ("$p", dest), ("$h", row.Hash));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("photos", $"Could not rename {row.Path}: {ex.Message}");
        }
    }

    // --- folder operations ---

    /// <summary>Moves the photos (of the chosen owners, or all) from one folder into another and
    /// points the index at their new place. A file that cannot be moved now is deferred.</summary>
    public (int Moved, int Deferred) MovePhotoContents(string from, string to, Func<string?, bool>? owners, Action<string> report)
    {
        int moved = 0, deferred = 0;
        // The chosen owners' photos under the source folder, read before any move.
        var rows = Query($"SELECT {Columns} FROM photos", ReadIndexed)
            .Where(i => IsUnder(i.Path, from) && (owners is null || owners(i.Owner))).ToList();
        foreach (var row in rows)
        {
            // The photo keeps its place relative to the folder: from/phoneA/a.jpg goes to
            // to/phoneA/a.jpg.
            string dest = Path.Combine(to, Path.GetRelativePath(from, row.Path));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                dest = DriveStore.UniquePath(Path.GetDirectoryName(dest)!, Path.GetFileName(dest));
                File.Move(row.Path, dest);
                Execute("UPDATE photos SET path = $p WHERE hash = $h", ("$p", dest), ("$h", row.Hash));
                moved++;
                // Reports progress after each successful move, out of the rows chosen at the
                // start.
                report($"{moved} of {rows.Count}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { deferred++; }
        }
        // Only a move of everything also takes the files the index does not know; a move of chosen
        // owners leaves them.
        if (owners is null) MoveLoose(from, to, ref moved, ref deferred);
        return (moved, deferred);
    }

    // Files in the folder that the index does not know go along too.
    private static void MoveLoose(string from, string to, ref int moved, ref int deferred)
    {
        if (!Directory.Exists(from)) return;
        // The list is read in full before any file moves, so moving does not disturb the
        // enumeration.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList())
        {
            try
            {
                string dest = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Any file still in the source folder is moved here too, and each counts as moved.
                File.Move(file, DriveStore.UniquePath(Path.GetDirectoryName(dest)!, Path.GetFileName(dest)));
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { deferred++; }
        }
    }

    /// <summary>Moves a backup folder's copies into another backup folder.</summary>
    public (int Moved, int Deferred) MoveBackupContents(string from, string to, Func<string?, bool>? owners, Action<string> report)
    {
        int moved = 0, deferred = 0;
        // The copies are moved as plain files, keeping their relative paths.
        MoveLoose(from, to, ref moved, ref deferred);
        foreach (var old in Query("SELECT path FROM backups", r => r.GetString(0)).Where(p => IsUnder(p, from)))
            Execute("UPDATE backups SET path = $n WHERE path = $p", ("$n", Path.Combine(to, Path.GetRelativePath(from, old))), ("$p", old));
        report($"{moved} moved");
        return (moved, deferred);
    }

    /// <summary>A folder's drive is gone. A backup folder's copies are simply forgotten; a photo
    /// folder's photos are copied back from a backup where there is one, and forgotten otherwise.</summary>
    public (int Restored, int Lost) HandleLostFolder(string path, bool isBackup)
    {
        if (isBackup)
        {
            // The copies are not touched; only their records are forgotten, because their drive is
            // gone.
            foreach (var old in Query("SELECT path FROM backups", r => r.GetString(0)).Where(p => IsUnder(p, path)))
                Execute("DELETE FROM backups WHERE path = $p", ("$p", old));
            return (0, 0);
        }
        int restored = 0, lost = 0;
        foreach (var row in Query($"SELECT {Columns} FROM photos", ReadIndexed).Where(i => IsUnder(i.Path, path)))
        {
            string rel = Path.GetRelativePath(path, row.Path);
            // The first backup folder holding a copy at the same relative path is used.
            string? copy = _backupFolders.Select(b => Path.Combine(b, rel)).FirstOrDefault(File.Exists);
            try
            {
                // FileNotFoundException is an IOException, so a photo with no copy goes to the
                // same branch as a failed copy and is forgotten.
                if (copy is null) throw new FileNotFoundException();
                // The copy goes back under the main photo folder, at the same relative path.
                string dest = Path.Combine(MainFolder, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                dest = DriveStore.UniquePath(Path.GetDirectoryName(dest)!, Path.GetFileName(dest));
                // Copied, not moved, so the backup keeps its copy.
                File.Copy(copy, dest);
                Execute("UPDATE photos SET path = $p WHERE hash = $h", ("$p", dest), ("$h", row.Hash));
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A photo that could not be brought back is dropped from the index and counted as
                // lost.
                Execute("DELETE FROM photos WHERE hash = $h", ("$h", row.Hash));
                lost++;
            }
        }
        return (restored, lost);
    }

    /// <summary>
    /// Moves everything, unindexed files included, and gives a one-line result for display.
    /// </summary>
    public string MergeInto(string path, string dest, Action<string> progress)
    {
        var (moved, deferred) = MovePhotoContents(path, dest, null, progress);
        return $"Moved {moved} files into {dest}." + (deferred > 0 ? $" {deferred} could not be moved yet." : "");
    }

    /// <summary>
    /// The same, but only for the owners the predicate accepts, so unindexed files stay where they
    /// are.
    /// </summary>
    public string MoveFromPath(string path, string dest, Func<string?, bool> owners, Action<string> progress)
    {
        var (moved, deferred) = MovePhotoContents(path, dest, owners, progress);
        return $"Moved {moved} files to {dest}." + (deferred > 0 ? $" {deferred} could not be moved yet." : "");
    }
}
