// Temporary, replaced at merge: issue 5's helper writes these (the JSON shapes ApiClient reads).
// Only what ApiClient.cs needs to compile here; no member of them is used by the remote desktop.
namespace FileSyncClient.Services;

public sealed class PairedDevice { }

public sealed class ReplicaPeerInfo { }

public class ApiException(string message, string? code = null, string? idToken = null) : Exception(message)
{
    public string? Code { get; } = code;
    public string? IdToken { get; } = idToken;
}

public sealed class DeviceRemovedException() : ApiException("This device was removed.");
