using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services.Ocr;

/// <summary>OCR sidecar database (ocr.db, next to pairs.db). It holds the recognised text of
/// photos, keyed by content hash, plus a cursor on the server's photo catalogue so that a resync
/// only picks up newly added photos.
///
/// Two reasons for a separate file: OCR is a rebuildable cache, so losing ocr.db costs nothing,
/// and the index is not subject to the retention rules that keep the journal's files.
///
/// The file is encrypted with the account keys when the preference asks for it. Conversion
/// between plain and encrypted happens at exit (<see cref="SealAtExit"/>). If no working key is
/// available, the store stays locked (<see cref="IsReady"/>); every access then retries
/// <see cref="TryReady"/> and throws <see cref="StoreLockedException"/> if it still fails.</summary>
public sealed class OcrStore
{
    private readonly string _file;
    private readonly Func<DbKeyChoice>? _dbKeys;
    private string? _keyHex;
    private bool _fileEncrypted;
    private readonly object _gate = new();   // single connection + single preparation thread

    /// <summary>Whether store access is currently unlocked.</summary>
    public bool IsReady { get; private set; }

    public OcrStore(string dbFile, Func<DbKeyChoice>? dbKeys = null)
    {
        // dbFile must include a directory part, because the directory is created before the file
        // is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        _file = dbFile;
        _dbKeys = dbKeys;
        // Does not throw when locked. Each later access retries.
        TryReady();   // at startup: prepare (or remain locked). Re-callable — see TryReady
    }

    /// <summary>Tries to unlock <see cref="IsReady"/>: selects the key, finds a working key for an
    /// encrypted file, creates a new file encrypted when the preference asks for it, and
    /// initializes the schema. Returns false while no working key is available.</summary>
    public bool TryReady()
    {
        lock (_gate)
        {
            if (IsReady) return true;   // re-callable, idempotent: under lock, no race with other accesses

            var choice = _dbKeys?.Invoke();
            // A zero-length file counts as absent, so it can still be created encrypted when the
            // preference asks for it.
            bool hasFile = File.Exists(_file) && new FileInfo(_file).Length > 0;

            if (hasFile && !EncryptedDb.IsPlainFile(_file))  // encrypted file: find a working candidate key
            {
                // With no key choice at all, an encrypted file stays locked.
                _keyHex = choice == null ? null : EncryptedDb.FindWorkingKey(_file, choice, "ocr");
                if (_keyHex == null) return false;           // locked: no working key
                _fileEncrypted = true;
            }
            else
            {
                // A new file is encrypted only if the preference asks for it and at least one
                // account key exists; otherwise it starts plain.
                if (!hasFile && choice is { Encrypt: true, AccountKeys: { Count: > 0 } })
                { _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "ocr"); _fileEncrypted = true; }
                else if (choice?.AccountKeys is { Count: > 0 })
                    _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "ocr");  // plain file: key kept for conversion at exit
            }

            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>Exit migration on this device: plain, unencrypted file while the preference is
    /// encrypted; encrypted file when it is plain. Null when no change is needed.</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_gate)
        {
            // With no account keys, neither direction can be converted, so nothing changes.
            if (!IsReady || choice.AccountKeys.Count == 0) return null;
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null, EncryptedDb.KeyHex(choice.AccountKeys[0], "ocr"));
            if (_fileEncrypted && !choice.Encrypt && _keyHex != null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    /// <summary>Opens a connection with the current key. If the store cannot be unlocked, throws
    /// <see cref="StoreLockedException"/>.</summary>
    private SqliteConnection Open()
    {
        // Callers already hold _gate; C# locks are reentrant, so TryReady taking _gate again here
        // does not deadlock.
        if (!IsReady && !TryReady()) throw new StoreLockedException();
        return EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
    }

    private void InitSchema()
    {
        // Uses OpenFile directly rather than Open: IsReady is still false here, so Open would call
        // TryReady again and recurse.
        using var db = EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
        Run(db, """
            CREATE TABLE IF NOT EXISTS state(k TEXT PRIMARY KEY, v INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS ocr(
                hash  TEXT PRIMARY KEY,
                w     INTEGER NOT NULL,
                h     INTEGER NOT NULL,
                lang  TEXT NOT NULL,
                text  TEXT NOT NULL,
                lines TEXT NOT NULL);
            """);
    }

    private static int Run(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull so it reaches SQLite as NULL.
        foreach (var (name, v) in args) cmd.Parameters.AddWithValue(name, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>How far into the photo journal OCR has already read (the last sequence number).</summary>
    public long Cursor()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT v FROM state WHERE k = 'cursor'";
            // A missing cursor row makes ExecuteScalar return null, which means start from 0.
            // SQLite integers come back as long.
            return cmd.ExecuteScalar() is long v ? v : 0L;
        }
    }

    public void SetCursor(long seq)
    {
        lock (_gate)
        { using var db = Open(); _ = Run(db,
            "INSERT INTO state(k, v) VALUES('cursor', $v) ON CONFLICT(k) DO UPDATE SET v = $v", ("$v", seq)); }
    }

    public void Put(OcrPhoto p)
    {
        lock (_gate)
        { using var db = Open(); _ = Run(db,
            "INSERT OR REPLACE INTO ocr(hash, w, h, lang, text, lines) VALUES($h, $w, $ht, $l, $t, $li)",
            ("$h", p.Hash), ("$w", p.Width), ("$ht", p.Height), ("$l", p.Lang),
            ("$t", p.Text), ("$li", p.Lines)); }
    }

    public OcrPhoto? Get(string hash)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT w, h, lang, text, lines FROM ocr WHERE hash = $h";
            cmd.Parameters.AddWithValue("$h", hash);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new OcrPhoto(hash, r.GetInt32(0), r.GetInt32(1),
                r.GetString(2), r.GetString(3), r.GetString(4)) : null;
        }
    }

    /// <summary>All-terms search (up to 8 terms) on the OCR text with LIKE — deliberately simple:
    /// the `ocr` table is small (≤ the gallery), and a FTS index would have to be kept in sync by
    /// hand with OCR replacement. Substring matching also matches words that the OCR model has
    /// split at different places than the user spells. `%`, `_` and `\` are escaped so that the
    /// search terms cannot turn into wildcards.</summary>
    public List<string> Search(string query, int limit)
    {
        // A null separator array splits on any whitespace. Terms beyond the eighth are silently
        // dropped.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(8).ToArray();
        var hashes = new List<string>();
        // An empty or all-whitespace query returns no hashes without touching the store, so it
        // never throws StoreLockedException.
        if (terms.Length == 0) return hashes;

        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            var conds = new List<string>();
            for (int i = 0; i < terms.Length; i++)
            {
                // The C# "\\" becomes a single backslash in SQL. Example: the term 50% is bound as
                // %50\%% and matches only a literal "50%".
                conds.Add($"text LIKE $w{i} ESCAPE '\\'");
                cmd.Parameters.AddWithValue($"$w{i}",
                    "%" + terms[i].Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            }
            // Photos whose OCR found no text never match. Higher rowid comes first, so the most
            // recently inserted rows lead.
            cmd.CommandText = "SELECT hash FROM ocr WHERE text <> '' AND " +
                              string.Join(" AND ", conds) + " ORDER BY rowid DESC LIMIT $l";
            // A limit of 0 or less still returns up to one row. Anything above 1000 is capped.
            cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 1000));
            using var r = cmd.ExecuteReader();
            while (r.Read()) hashes.Add(r.GetString(0));
        }
        return hashes;
    }

    /// <summary>Number of indexed photos and those with recognised text.</summary>
    public (long Indexed, long WithText) Counts()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // SUM over an empty table yields NULL, so COALESCE turns that into 0.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(CASE WHEN text <> '' THEN 1 ELSE 0 END), 0) FROM ocr";
            using var r = cmd.ExecuteReader();
            // An aggregate query always returns exactly one row, so the result of Read is not
            // checked.
            r.Read();
            return (r.GetInt64(0), r.GetInt64(1));
        }
    }

    /// <summary>Content hashes that have been indexed.</summary>
    public List<string> Hashes()
    {
        lock (_gate)
        {
            var list = new List<string>();
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT hash FROM ocr";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>Delete the index of these photos (clean up photos that have since been deleted —
    /// otherwise the table would grow as large as everything that has ever been read).
    /// Returns the number of deleted rows.</summary>
    public int Remove(IEnumerable<string> hashes)
    {
        lock (_gate)
        {
            int n = 0;
            using var db = Open();
            // All deletes share one transaction. If one throws, the transaction is disposed
            // uncommitted and no rows are removed.
            using var tx = db.BeginTransaction();
            // A duplicate or unknown hash affects 0 rows, so n counts only rows actually deleted.
            foreach (var h in hashes) n += Run(db, "DELETE FROM ocr WHERE hash = $h", ("$h", h));
            tx.Commit();
            return n;
        }
    }
}
