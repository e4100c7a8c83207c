// Temporary, replaced at merge: issue 5's helper brings ApiClient in and writes ApiException and
// DeviceRemovedException. Only the members EncryptionManager calls.
using System.Text.Json;

namespace FileSyncClient.Services;

public sealed class ApiClient
{
    public Task<JsonElement> KeysAsync(object body) => throw new NotImplementedException();
}

public sealed class ApiException : Exception { }

public sealed class DeviceRemovedException : Exception { }
