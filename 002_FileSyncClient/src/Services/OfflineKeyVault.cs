using System.IO;
using System.Security.Cryptography;
using System.Text;
using FileSyncClient.Services;

namespace FileSyncClient.Services;

/// <summary>
/// The key that protects the off-line archive is kept in this file. It must stay
/// readable after a restart without anybody entering a password. It is therefore
/// not wrapped with a password but with a key that belongs to the computer:
/// 
///  * With a security chip (Microsoft Platform Crypto Provider, the TPM) a key is
///    created *in the chip* and wraps yours through RSA-OAEP. The result is then
///    also protected by Windows (DPAPI).
///  * Without a chip the key is protected by Windows (DPAPI) only.
/// </summary>
public static class OfflineKeyVault
{
    /// <summary>
    /// Whether the security chip may be used at all.
    /// </summary>
    public static bool UseChip { get; set; } = true;

    /// <summary>
    /// A file is these four ASCII bytes, then one tag byte at index 4, then the DPAPI output. A
    /// file that is shorter or starts with other bytes counts as holding no key.
    /// </summary>
    private const string Magic = "FSO1";
    private const byte WithChip = 1;
    private const byte WindowsOnly = 2;

    private static readonly CngProvider ChipProvider = new("Microsoft Platform Crypto Provider");

    /// <summary>
    /// Each account has its own chip key, so sealing or removing one account's key leaves other
    /// accounts' chip keys alone.
    /// </summary>
    private static string ChipKeyName(long userId) => "FileSync.OfflineKey." + userId;

    /// <summary>
    /// The path in which the key belongs. Every computer has its own key.
    /// </summary>
    public static string FileFor(string dataDir, long userId) =>
        Path.Combine(dataDir, $"offline-key-{userId}.bin");

    /// <summary>
    /// How the key of this account is protected – “chip”, “windows” or nothing at
    /// all, so that the page can tell how safe the archive is.
    /// </summary>
    public static string? ProtectionOf(string dataDir, long userId)
    {
        try
        {
            var file = FileFor(dataDir, userId);
            if (!File.Exists(file))
                return null;

            var blob = File.ReadAllBytes(file);
            // At least one byte must follow the 5-byte header. A file of exactly 5 bytes counts as
            // no key.
            if (blob.Length <= 5 || Magic != Encoding.ASCII.GetString(blob, 0, 4))
                return null;

            // Any tag other than WithChip is reported as "windows".
            return blob[4] == WithChip ? "chip" : "windows";
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether this computer really has a usable security chip. Tried out: some
    /// machines have no TPM, or it is turned off – then Windows must protect the
    /// key instead.
    /// </summary>
    public static bool ChipAvailable()
    {
        if (!UseChip)
            return false;

        try
        {
            const string probe = "FileSync.ChipProbe";
            // A probe key left over from an earlier run is reused. Either way it is deleted again,
            // so true means the chip can both create and delete keys.
            var key = CngKey.Exists(probe, ChipProvider)
                ? CngKey.Open(probe, ChipProvider)
                : CreateChipKey(probe);
            try
            {
                key.Delete();
                return true;
            }
            finally
            {
                key.Dispose();
            }
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// 2048-bit RSA with OAEP-SHA1 can wrap at most 256 - 2*20 - 2 = 214 bytes, well above the
    /// 32-byte key.
    /// </summary>
    private static CngKey CreateChipKey(string name) =>
        CngKey.Create(CngAlgorithm.Rsa, name, new CngKeyCreationParameters
        {
            Provider = ChipProvider,
            KeyUsage = CngKeyUsages.Decryption,
            Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
        });

    /// <summary>
    /// Stores the key so that it is still on this computer later, without
    /// anybody entering a password – in the security chip if the computer has
    /// one, otherwise under Windows.
    /// </summary>
    public static string Seal(string dataDir, long userId, byte[] key)
    {
        Directory.CreateDirectory(dataDir);

        byte how = WindowsOnly;
        var payload = key;

        if (UseChip)
        {
            try
            {
                var name = ChipKeyName(userId);
                // Any old chip key is replaced, so only the key created below can unwrap the file
                // written below.
                if (CngKey.Exists(name, ChipProvider))
                {
                    var old = CngKey.Open(name, ChipProvider);
                    try { old.Delete(); }
                    finally { old.Dispose(); }
                }

                using var chipKey = CreateChipKey(name);
                using var rsa = new RSACng(chipKey);
                // When the chip path succeeds, only the RSA-wrapped bytes reach DPAPI and the
                // file. The plain key is not stored.
                payload = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA1);
                how = WithChip;
            }
            catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
            {
                // There is no usable security chip, so Windows protects the key on its own.
                AppLog.Info("encryption",
                    "No usable security chip, so the offline key is protected by Windows only: " + ex.Message);
            }
        }

        // The account id is the DPAPI entropy, so one account's file does not unprotect under
        // another id. CurrentUser scope ties the file to this Windows user.
        var protectedKey = ProtectedData.Protect(payload,
            Encoding.ASCII.GetBytes("FileSync offline key " + userId), DataProtectionScope.CurrentUser);

        // For example, 200 bytes of DPAPI output give a 205-byte file.
        var blob = new byte[5 + protectedKey.Length];
        Encoding.ASCII.GetBytes(Magic).CopyTo(blob, 0);
        blob[4] = how;
        protectedKey.CopyTo(blob, 5);

        var file = FileFor(dataDir, userId);
        // Writing to a temporary file and moving it over the old one means readers see either the
        // previous file or the complete new one, never a truncated file.
        var tmp = file + ".tmp";
        File.WriteAllBytes(tmp, blob);
        File.Move(tmp, file, overwrite: true);

        return how == WithChip ? "chip" : "windows";
    }

    /// <summary>
    /// The key, if this computer still has it stored – or nothing, if the file
    /// is missing or can no longer be opened here.
    /// </summary>
    public static byte[]? Unseal(string dataDir, long userId)
    {
        try
        {
            var file = FileFor(dataDir, userId);
            if (!File.Exists(file))
                return null;

            var blob = File.ReadAllBytes(file);
            if (blob.Length < 6 || Magic != Encoding.ASCII.GetString(blob, 0, 4))
                return null;

            var wrapped = ProtectedData.Unprotect(blob[5..],
                Encoding.ASCII.GetBytes("FileSync offline key " + userId), DataProtectionScope.CurrentUser);

            // Keys are 32 bytes. Any other length is treated as no key.
            if (blob[4] == WindowsOnly)
                return wrapped.Length == 32 ? wrapped : null;

            var name = ChipKeyName(userId);
            // If the chip key no longer exists, Open throws a CryptographicException, and the
            // catch below turns that into null.
            using var chipKey = CngKey.Open(name, ChipProvider);
            using var rsa = new RSACng(chipKey);
            var key = rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA1);
            return key.Length == 32 ? key : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or PlatformNotSupportedException)
        {
            return null; // the computer no longer has the key
        }
    }

    public static void Remove(string dataDir, long userId)
    {
        // The file is deleted before the chip key. A missing file or a missing chip key is not an
        // error.
        try { File.Delete(FileFor(dataDir, userId)); }
        catch (IOException) { }

        try
        {
            var name = ChipKeyName(userId);
            if (CngKey.Exists(name, ChipProvider))
            {
                var old = CngKey.Open(name, ChipProvider);
                try { old.Delete(); }
                finally { old.Dispose(); }
            }
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
        }
    }
}
