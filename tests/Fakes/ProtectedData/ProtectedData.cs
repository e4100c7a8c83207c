// Test-only fake of Windows DPAPI (System.Security.Cryptography.ProtectedData), for the tests on Linux,
// where the real one throws PlatformNotSupportedException. It protects nothing: the bytes come back as
// they went in. Only the members the program calls.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])encryptedData.Clone();
}
