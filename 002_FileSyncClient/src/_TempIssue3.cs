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

// EncryptionManager.cs, ChatService.cs and chatstore.cs need issue 3's mends before they compile;
// until then LocalServer compiles against these: nothing is encrypted, no key is ever here.
public sealed class ChatStore
{
    public ChatStore(string dbFile, Func<DbKeyChoice>? dbKeys = null) { }
}

public sealed class ChatService(ChatStore store, Func<string> chatFolder)
{
    public ChatStore Store { get; } = store;
    public string ChatFolder => chatFolder();
}

public sealed class EncryptionManager : IEncryptionKeys
{
    public EncryptionManager(string dataDir, Func<long> pcAccount = null) { }
    public static TimeSpan PhoneUnlockTtl { get; set; } = TimeSpan.FromMinutes(20);
    public byte[]? KeyForOwner(string ownerFolder) => null;
    public bool EncryptNewFor(string ownerFolder) => false;
    public long? UserIdForOwner(string ownerFolder) => TrustedPhones.UserOfFolder(ownerFolder);
    public byte[]? KeyForUser(long? userId) => null;
    public bool IsLocked(long userId) => false;
    public bool DriveLocked() => false;
    public bool IsEnabledFor(long userId) => false;
    public bool HasKeyFor(long userId) => false;
    public bool UsesPhoneUnlock(long userId) => false;
    public string UnlockFromPhone(long userId, byte[] key) => "Encryption is not available.";
    public bool IsOffline(long userId) => false;
    public string SetOffline(long userId, bool on) => "Encryption is not available.";
    public string OfflineProtection(long userId) => null;
    public ConversionStatus StatusOf(long userId) => null;
    public int PendingFor(long userId, PhotoStore store) => 0;
}
