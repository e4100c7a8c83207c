// Temporary, replaced at merge: issue 5's helper brings ApiClient into the build and writes
// ApiException, DeviceRemovedException and ReplicaPeerInfo. Only what ReplicaService uses;
// ReplicaPeerInfo as issue 5 wrote it.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services
{
    public class ApiClient
    {
        public Task<JsonElement> ReplicaAsync(object body) => throw new NotImplementedException();
        public Task<JsonElement> ShareAsync(object body) => throw new NotImplementedException();
    }

    public class ApiException : Exception
    {
        public ApiException(string message, string? code = null, string? idToken = null) : base(message) { }
    }

    public class DeviceRemovedException : Exception { }
}

namespace FileSyncClient.Services.Replica
{
    public class ReplicaPeerInfo
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("role")] public string Role { get; set; } = "";
        [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
        [JsonPropertyName("lan_hosts")] public List<string>? LanHosts { get; set; }
    }
}
