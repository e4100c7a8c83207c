using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services;

/// One thing here, as the server knows it: where it is, what it is, how big, when it last changed,
/// and whether it is big enough to need a client before it can be shown at all.
public sealed record FolderEntry(string Rel, string Name, string Type, long Size, DateTime ModifiedUtc, bool Big);

/// The photo folder described once, for everyone, so a tablet does not walk the library folder
/// file by file on every open.
public sealed class FolderListing
{
    /// <summary>
    /// These are init-only, so a listing is not reassigned after construction, although the list's
    /// contents can still change.
    /// </summary>
    public List<FolderEntry> Entries { get; init; } = new();
    public string Version { get; init; } = "";
    public bool Truncated { get; init; }
}
