using System;
using System.Net;

namespace FileSyncClient.Services.Nearby;

/// <summary>A device visible in the Nearby mode — it has announced itself over the LAN and has
/// also brought a key so that transfers can be encrypted.</summary>
public sealed record NearbyPeer(
    string Id,
    byte[] Key,               // its public key
    string Name,              // a human-readable name
    string Platform,          // its platform
    IPAddress Address,        // its address on the LAN
    int Port,                 // port accepting transfers
    DateTime LastSeen)
{
    /// <summary>Fingerprint for manual comparison.</summary>
    public string Fingerprint => NearbyIdentity.Fingerprint(Id);
}
