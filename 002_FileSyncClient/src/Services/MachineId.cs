using Microsoft.Win32;

namespace FileSyncClient.Services;

/// <summary>
/// The value of this computer's SOFTWARE\Microsoft\Cryptography\MachineGuid, which Windows picks at install.
/// </summary>
public static class MachineId
{
    /// <summary>
    /// The id for this computer's own row in the directories, so "is this my own PC" is never a
    /// question of matching folder paths: the id is unchanged through every rename or move, which a
    /// path never is. null only where the guid genuinely is not readable.
    /// </summary>
    public static string? Value
    {
        get
        {
            // Only a found guid is cached. While it is null, every read tries the registry again.
            if (_value != null) return _value;
            try
            {
                // The 64-bit view gives the same key to a 32-bit process.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing value, a non-string value, or one under 8 characters leaves null.
                if (key?.GetValue("MachineGuid") is string guid && guid.Length >= 8)
                {
                    _value = "pc|" + guid;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // Not readable: callers treat null as "unknown machine".
            }
            return _value;
        }
    }
    private static string? _value;
}
