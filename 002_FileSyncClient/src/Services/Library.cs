/*
 * Plain data shapes for the photo library. Records cover photo rows, gallery rows with a sequence
 * number and album, receive results and storage totals. A mutable manifest row is mapped by
 * System.Text.Json to short property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services;

public record PhotoRow(string Hash, string Name, string Taken, long Size, string Type, string? Owner = null);
public record ReceiveResult(ReceiveStatus Status, long Received);
public record StorageSummary(long TotalBytes, long FreeBytes, long AppBytes, long Count);
public sealed record GalleryRow(long Seq, string Hash, string Name, string Taken, long Size, string Type, string Album, string? Owner = null);

/// <summary>One photo record sent in a manifest. The JSON uses short names to keep the
/// manifest small.</summary>
public sealed class LibraryRow
{
    /// <summary>
    /// Strings default to empty, so a manifest entry missing a key deserializes without nulls.
    /// </summary>
    [JsonPropertyName("h")] public string Hash { get; set; } = "";
    [JsonPropertyName("p")] public string Path { get; set; } = "";
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("t")] public string Taken { get; set; } = "";
    /// <summary>
    /// An entry without "y" is read as a photo.
    /// </summary>
    [JsonPropertyName("y")] public string Type { get; set; } = "photo";

    [JsonPropertyName("sp")] public string? Space { get; set; }
    [JsonPropertyName("ow")] public string? Owner { get; set; }
    [JsonPropertyName("en")] public int Enc { get; set; }
}
