using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services;

/// <summary>
/// The stores' SQLite files, plain or encrypted at rest. Encrypted files use SQLite3 Multiple
/// Ciphers (SQLite3MC.PCLRaw.bundle) in its SQLCipher 4 compatible mode, with a raw 256-bit key
/// derived per scope ("chat", "faces", "ocr", "fromphone", "tophone") from an account key.
/// </summary>
public static class EncryptedDb
{
    static EncryptedDb() => SQLitePCL.Batteries_V2.Init();

    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>True when the file starts with SQLite's plain header.</summary>
    public static bool IsPlainFile(string file)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[SqliteHeader.Length];
            return fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
                && head.AsSpan().SequenceEqual(SqliteHeader);
        }
        catch (IOException) { return false; }
    }

    /// <summary>The key (64 hex digits) for one store, derived from an account key.</summary>
    public static string KeyHex(byte[] accountKey, string scope) =>
        Convert.ToHexString(HKDF.DeriveKey(HashAlgorithmName.SHA256, accountKey, 32,
            info: Encoding.UTF8.GetBytes("FileSync db " + scope)));

    /// <summary>The first account key whose scope key opens the file, as hex, or null.</summary>
    public static string? FindWorkingKey(string file, DbKeyChoice choice, string scope)
    {
        foreach (var accountKey in choice.AccountKeys)
        {
            var hex = KeyHex(accountKey, scope);
            try
            {
                using var db = OpenFile(file, hex);
                return hex;
            }
            catch (SqliteException) { }
        }
        return null;
    }

    /// <summary>Opens the file, with the key when it is encrypted (null = plain). A wrong key
    /// throws SqliteException (file is not a database).</summary>
    public static SqliteConnection OpenFile(string file, string? keyHex)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Pooling = false,
        }.ToString());
        try
        {
            db.Open();
            if (keyHex != null)
                Exec(db, $"PRAGMA cipher = 'sqlcipher'; PRAGMA legacy = 4; PRAGMA key = \"x'{Hex(keyHex)}'\";");
            // The key (or its lack) is only checked when a page is read.
            Exec(db, "SELECT count(*) FROM sqlite_master;");
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>Encrypts (from null), decrypts (to null) or re-keys the file in place.
    /// Returns null when done, else the error.</summary>
    public static string? ConvertFile(string file, string? fromHex, string? toHex)
    {
        try
        {
            using (var db = OpenFile(file, fromHex))
            {
                if (toHex == null)
                    Exec(db, "PRAGMA rekey = '';");
                else
                    Exec(db, $"PRAGMA cipher = 'sqlcipher'; PRAGMA legacy = 4; PRAGMA rekey = \"x'{Hex(toHex)}'\";");
            }
            // The file has to open the new way, or the conversion did not happen.
            using (OpenFile(file, toHex)) { }
            if (toHex != null && IsPlainFile(file)) return "The file is still plain.";
            return null;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    private static string Hex(string keyHex) =>
        Convert.ToHexString(Convert.FromHexString(keyHex));

    private static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
