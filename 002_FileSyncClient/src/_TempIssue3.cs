// Temporary, replaced at merge: issue 3 writes these (DbKeyChoice, StoreLockedException,
// EncryptedDb, EncryptedFile, FileCrypto, ChatPerson). Plain stand-ins so PhotoStore compiles
// and its tests run: no cipher, files stay plain.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services;

public sealed class DbKeyChoice(List<byte[]> keys, bool encrypt)
{
    public List<byte[]> AccountKeys { get; } = keys;
    public bool Encrypt { get; } = encrypt;
}

public sealed class StoreLockedException : Exception
{
    public StoreLockedException() : base("The store is encrypted and no key opens it.") { }
}

public static class EncryptedDb
{
    public static bool IsPlainFile(string file)
    {
        if (!File.Exists(file)) return true;
        var head = new byte[16];
        using var f = File.OpenRead(file);
        return f.Read(head, 0, 16) < 16 || Encoding.ASCII.GetString(head) == "SQLite format 3\0";
    }
    public static string? FindWorkingKey(string file, DbKeyChoice choice, string scope) => null;
    public static string KeyHex(byte[] accountKey, string scope) =>
        Convert.ToHexString(SHA256.HashData([.. accountKey, .. Encoding.UTF8.GetBytes(scope)]));
    public static string? ConvertFile(string file, string? fromHex, string? toHex) => null;
    public static SqliteConnection OpenFile(string file, string? keyHex)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        c.Open();
        return c;
    }
}

public static class EncryptedFile
{
    public static void EncryptInPlace(string path, byte[] key, long owner) { }
    public static Stream Open(string path, Func<long?, byte[]?> keyFor) => File.OpenRead(path);
    public static long ReadableLength(string path, long raw) => raw;
    public static bool ConvertInPlace(string path, bool target, Func<long?, byte[]?> keyFor, byte[] key, long owner) => true;
    public static void CleanTemp() { }
}

public static class FileCrypto
{
    public static (int Version, long? Owner)? ReadInfo(string path) => null;
}

public record ChatPerson(long UserId, string Name);
