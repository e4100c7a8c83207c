// Temporary, replaced at merge: issue 5 writes PairedDevice and ReplicaPeerInfo (the JSON shapes
// ApiClient reads from the heartbeat).
using System.Text.Json.Serialization;

namespace FileSyncClient.Services;

public sealed class PairedDevice
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("user_id")] public long UserId { get; set; }
    [JsonPropertyName("user_name")] public string UserName { get; set; } = "";
    /// <summary>SubjectPublicKeyInfo DER in base64.</summary>
    [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
}

public sealed class ReplicaPeerInfo
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
    [JsonPropertyName("lan_hosts")] public List<string>? LanHosts { get; set; }
}
