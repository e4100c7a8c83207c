using System.Collections.Concurrent;
using FileSyncClient.Services;

namespace FileSyncClient.Services;

/// <summary>
/// The list of paired phones that the computer last had, kept on disk so that it
/// can be shown before the first heartbeat has fetched the current one, which
/// then replaces it. The list is protected by DPAPI for the current Windows user.
/// </summary>
public static class PairedPhonesCache
{
    /// <summary>
    /// After this many days the cached phones are no longer shown.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// The path stays empty until Init runs. Until then Save and Clear do nothing and Load returns
    /// null.
    /// </summary>
    private static string _file = "";

    public static void Init(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "paired-phones.dat");
    }

    /// <summary>
    /// Saves the last list from the server; only Android phones are kept.
    /// </summary>
    public static void Save(IEnumerable<PairedDevice> phones)
    {
        if (_file.Length == 0)
            return;

        try
        {
            // The save time goes inside the protected payload, where Load reads it back to apply
            // MaxAge.
            var saved = new Saved(
                DateTime.UtcNow,
                phones.Where(p => p.Type == "android").ToList());

            var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(saved);
            // No entropy is used. CurrentUser scope means another Windows user cannot read the
            // file.
            var sealed_ = System.Security.Cryptography.ProtectedData.Protect(
                payload, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            // Writing a temporary file and then moving it means a crash during the write leaves
            // the previous list intact.
            var tmp = _file + ".tmp";
            File.WriteAllBytes(tmp, sealed_);
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Security.Cryptography.CryptographicException)
        {
            AppLog.Warn("pairing", "Could not save the list of paired phones: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the list that is shown before the first heartbeat.
    /// Nothing, if there is none yet, it cannot be read or it has become too old.
    /// </summary>
    public static List<PairedDevice>? Load()
    {
        if (_file.Length == 0 || !File.Exists(_file))
            return null;

        try
        {
            var sealed_ = File.ReadAllBytes(_file);
            var payload = System.Security.Cryptography.ProtectedData.Unprotect(
                sealed_, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            var saved = System.Text.Json.JsonSerializer.Deserialize<Saved>(payload);
            // For example, a list saved 31 days ago gives null, but the file itself is left on
            // disk.
            if (saved is null || DateTime.UtcNow - saved.SavedUtc > MaxAge)
                return null;

            return saved.Phones;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Security.Cryptography.CryptographicException
                                   or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Sign-off: the local list is deleted as well.</summary>
    public static void Clear()
    {
        try
        {
            if (_file.Length > 0 && File.Exists(_file))
                File.Delete(_file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record Saved(DateTime SavedUtc, List<PairedDevice> Phones);
}
