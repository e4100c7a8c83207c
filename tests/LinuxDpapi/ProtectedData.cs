// Stands in for Windows DPAPI in the tests on Linux: the data is "protected" for the current user
// by being kept as it is. Only the members the program calls.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        (byte[])encryptedData.Clone();
}
