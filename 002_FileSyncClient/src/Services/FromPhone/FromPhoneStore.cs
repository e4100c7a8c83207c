/*
 * Keeps items received from a phone in a standalone SQLite file, which may be encrypted with a key
 * derived for the "fromphone" role. The constructor tries to prepare the store. While an encrypted
 * file has no working key, every operation retries readiness through Open and throws
 * StoreLockedException if the store is still locked. Each public operation holds _gate and opens
 * its own connection for that call. Add inserts idempotently and raises Added only for new rows,
 * and SealAtExit converts the file between plain and encrypted form to match the key choice at
 * exit.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services.FromPhone;

/// <summary>
/// Telefonról beérkezett tételek a gép SAJÁT adatbázisában — teljesen önálló
/// (saját fájl, saját séma).
///
/// A titkosítás kulcsa a beállítások kulcsolójából jön, a „fromphone" szerepkörrel
/// származtatva.
/// </summary>
public sealed class FromPhoneStore
{
    /// <summary>Ennyi napnál régebbi tételeket töröl a <see cref="Purge"/>.</summary>
    public const int KeepDays = 30;

    /// <summary>
    /// The order must match the positional reads in Read, from index 0 (id) to 9 (user_id).
    /// </summary>
    private const string Columns = "id, kind, text, title, path, name, size, from_name, received, user_id";

    private readonly string _file;
    private readonly object _gate = new();
    private readonly Func<DbKeyChoice?>? _dbKeys;
    private string? _keyHex;
    /// <summary>
    /// Open passes _keyHex to the connection only when this is true, so a key derived for a plain
    /// file is not used there.
    /// </summary>
    private bool _fileEncrypted;

    /// <summary>Elkészült-e a tároló — amíg nem (nincs kulcs), minden művelet
    /// <see cref="StoreLockedException"/>-t dob, ha a <see cref="TryReady"/> sem sikerül.</summary>
    public bool IsReady { get; private set; }

    /// <summary>Új tétel érkezett (ismétlődésnél nem).</summary>
    public event Action<FromPhoneItem>? Added;

    /// <param name="dbFile">A tároló útja.</param>
    /// <param name="dbKeys">A titkosítás kulcsolóprovidere.</param>
    public FromPhoneStore(string dbFile, Func<DbKeyChoice?>? dbKeys = null)
    {
        // The parent directory is created before any file access, and the constructor ends with
        // TryReady, which can leave the store locked without throwing.
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        _file = dbFile;
        _dbKeys = dbKeys;
        TryReady();
    }

    /// <summary>Megpróbálja elkészíteni a tárolót (fájl értelmezése / kulcsolása +
    /// séma-létrehozás).</summary>
    public bool TryReady()
    {
        lock (_gate)
        {
            if (IsReady) return true;
            var dbKey = _dbKeys?.Invoke();
            // A zero-length file counts as missing, so it can be created again, encrypted from the
            // start.
            var exists = File.Exists(_file) && new FileInfo(_file).Length > 0;
            if (exists && !EncryptedDb.IsPlainFile(_file))
            {
                // A fájl már titkosított — csak a kulccsal lehet belőle olvasni/írni;
                // sikeres kulcs NÉLKÜL nem hozunk létre rajta sémát.
                _keyHex = dbKey == null ? null : EncryptedDb.FindWorkingKey(_file, dbKey, "fromphone");
                // Returning false leaves IsReady unset, so a later TryReady or Open retries with
                // whatever keys the provider returns at that point.
                if (_keyHex == null) return false;                      // még zárva
                _fileEncrypted = true;
            }
            else if (!exists && dbKey is { Encrypt: true, AccountKeys.Count: > 0 })
            {
                // Még nincs fájl; a kulcs viszont megvan — rögtön titkosított fájl
                // jöjjön létre.
                _keyHex = EncryptedDb.KeyHex(dbKey.AccountKeys[0], "fromphone");
                _fileEncrypted = true;
            }
            else if (dbKey?.AccountKeys is { Count: > 0 })
                _keyHex = EncryptedDb.KeyHex(dbKey.AccountKeys[0], "fromphone");
            // The schema uses IF NOT EXISTS, so running it on an existing file keeps its rows; it
            // runs only after the key decision is made.
            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>Kilépéskori konverzió a kulcsadatoknak megfelelően.</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_gate)
        {
            // A null result means no conversion ran, and it is null whenever the store is locked
            // or the choice has no account keys.
            if (!IsReady || choice.AccountKeys.Count == 0) return null;
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null, EncryptedDb.KeyHex(choice.AccountKeys[0], "fromphone"));
            if (_fileEncrypted && !choice.Encrypt && _keyHex != null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    private SqliteConnection Open()
    {
        // Callers already hold _gate, and TryReady locks it again, which C# lock allows on the
        // same thread.
        if (!IsReady && !TryReady()) throw new StoreLockedException();
        return EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
    }

    private void InitSchema()
    {
        using var db = EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
        Run(db, """
            CREATE TABLE IF NOT EXISTS items(
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                device_id INTEGER NOT NULL,
                client_id TEXT NOT NULL,
                user_id   INTEGER NOT NULL,
                from_name TEXT NOT NULL,
                kind      TEXT NOT NULL,
                text      TEXT,
                title     TEXT,
                path      TEXT,
                name      TEXT,
                size      INTEGER NOT NULL DEFAULT 0,
                received  TEXT NOT NULL,
                UNIQUE(device_id, client_id));
            CREATE INDEX IF NOT EXISTS idx_items_received ON items(received);
            """);
    }

    private static int Run(SqliteConnection db, string sql,
                           params (string Name, object? Value)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Null values become DBNull, so optional columns store SQL NULL. The affected-row count
        // returned here drives Add's added flag and Purge's result.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// received is stored in round-trip "o" format as UTC, and is parsed back as UTC.
    /// </summary>
    private static FromPhoneItem Read(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4),
        r.IsDBNull(5) ? null : r.GetString(5), r.GetInt64(6), r.GetString(7),
        DateTime.Parse(r.GetString(8), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
        r.GetInt64(9));

    /// <summary>Hozzáadja a tételt — idempotens a (device_id, client_id) kulcson.
    /// Új sor esetén kiváltja az <see cref="Added"/> eseményt; ismétlődés esetén nem.</summary>
    public FromPhoneItem Add(long deviceId, string clientId, long userId, string from,
                             string kind, string? text, string? title, string? path,
                             string? name, long size)
    {
        FromPhoneItem stored;
        bool added;
        lock (_gate)
        {
            using var db = Open();
            // INSERT OR IGNORE affects 0 rows when (device_id, client_id) already exists, so added
            // is false and the earlier row, with its original received time, is returned.
            added = Run(db, """
                INSERT OR IGNORE INTO items(device_id, client_id, user_id, from_name, kind,
                                            text, title, path, name, size, received)
                VALUES($d,$c,$u,$f,$k,$t,$ti,$p,$n,$s,$r)
                """,
                ("$d", deviceId), ("$c", clientId), ("$u", userId), ("$f", from),
                ("$k", kind), ("$t", text), ("$ti", title), ("$p", path), ("$n", name),
                ("$s", size), ("$r", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))) > 0;
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " " +
                              "FROM items WHERE device_id = $d AND client_id = $c";
            cmd.Parameters.AddWithValue("$d", deviceId);
            cmd.Parameters.AddWithValue("$c", clientId);
            using var r = cmd.ExecuteReader();
            // After the insert-or-ignore the row exists, so Read's result is not checked.
            r.Read();
            stored = Read(r);
        }
        // The event is raised after the lock is released, so handlers run without holding _gate.
        if (added) Added?.Invoke(stored);
        return stored;
    }

    public List<FromPhoneItem> List(int limit = 200, long? onlyUser = null)
    {
        lock (_gate)
        {
            var list = new List<FromPhoneItem>();
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " " +
                              "FROM items WHERE ($u IS NULL OR user_id = $u) " +
                              "ORDER BY id DESC LIMIT $l";
            // A null onlyUser makes "$u IS NULL" true, which returns items of every user.
            cmd.Parameters.AddWithValue("$u", (object?)onlyUser ?? DBNull.Value);
            // For example, 0 becomes 1 and 5000 becomes 1000. Rows come newest first by id.
            cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 1000));
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    public void Remove(long id)
    {
        lock (_gate)
        {
            using var db = Open();
            // Deleting an id that is not present changes nothing.
            Run(db, "DELETE FROM items WHERE id = $i", ("$i", id));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            using var db = Open();
            Run(db, "DELETE FROM items");
        }
    }

    /// <summary>Régi (30 napnál öregebb) tételek törlése.</summary>
    public int Purge()
    {
        lock (_gate)
        {
            using var db = Open();
            // The comparison is between strings. It orders correctly because every received value
            // is written in the same UTC "o" format. The number of deleted rows is returned.
            return Run(db, "DELETE FROM items WHERE received < $c",
                ("$c", DateTime.UtcNow.AddDays(-KeepDays).ToString("o", CultureInfo.InvariantCulture)));
        }
    }
}
