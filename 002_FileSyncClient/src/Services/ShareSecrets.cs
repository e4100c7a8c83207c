/*
 * Encrypts strings with Windows DPAPI for the current user, storing the ciphertext as Base64;
 * Unseal reverses Seal, and both return null on failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FileSyncClient.Services;

// Nur DPAPI (CurrentUser).
public static class ShareSecrets
{
    public static string? Seal(string secret)
    {
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // A failed protect returns null rather than throwing, so callers must check before
            // storing.
            return null;
        }
    }

    public static string? Unseal(string sealedText)
    {
        try
        {
            // Only a blob sealed under the same Windows user account unprotects here.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(sealedText), null, DataProtectionScope.CurrentUser));
        }
        // Kein DPAPI-Blob (CryptographicException) oder kein gültiges Base64 (FormatException):
        // beides ist "nicht unseal-bar".
        catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
        {
            return null;
        }
    }
}
