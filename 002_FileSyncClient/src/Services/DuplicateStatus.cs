using System.Globalization;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// Reads a PC's record from the website's replica reply: its last-seen time, its copy counts
/// (synced_count of main_count) and the status it sent with its heartbeat (total_bytes,
/// free_bytes, state, note, app_version).
/// </summary>
public static class DuplicateStatus
{
    /// <summary>Seen within this long counts as online; the heartbeat runs every minute.</summary>
    static readonly TimeSpan OnlineWithin = TimeSpan.FromMinutes(3);

    /// <summary>The status object the PC last sent, or null when it has none.</summary>
    public static JsonElement? StatusOf(JsonElement record)
    {
        if (!record.TryGetProperty("status", out var s)) return null;
        if (s.ValueKind == JsonValueKind.Object) return s;
        // Stored as text by the website, the status is JSON inside a string.
        if (s.ValueKind == JsonValueKind.String)
        {
            try
            {
                using var doc = JsonDocument.Parse(s.GetString()!);
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.Clone();
            }
            catch (JsonException) { }
        }
        return null;
    }

    /// <summary>A whole number field, given as a number or as digits in a string; null when missing.</summary>
    public static long? Num(JsonElement? record, string field)
    {
        if (record is not { } r || r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(field, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
            ? n : null;
    }

    /// <summary>How much of the main PC's library the copy holds, 0–100; null when unknown.</summary>
    public static double? CopyPercent(JsonElement record)
    {
        if (Num(record, "synced_count") is not { } synced || Num(record, "main_count") is not { } total) return null;
        // An empty library is fully copied.
        return total <= 0 ? 100 : Math.Min(100.0, synced * 100.0 / total);
    }

    /// <summary>The app version the PC reported; null when it never did.</summary>
    public static Version? AppVersion(JsonElement? status) =>
        status is { } s && s.TryGetProperty("app_version", out var v) && v.ValueKind == JsonValueKind.String
        && Version.TryParse(v.GetString(), out var version) ? version : null;

    /// <summary>How full the PC's disk is, 0–100; null when unknown.</summary>
    public static double? DiskFull(JsonElement? status) =>
        Num(status, "total_bytes") is { } total && total > 0 && Num(status, "free_bytes") is { } free
            ? 100.0 * (total - free) / total : null;

    /// <summary>"120 GB free of 500 GB", or "" when unknown.</summary>
    public static string DiskShort(JsonElement? status) =>
        Num(status, "total_bytes") is { } total && total > 0 && Num(status, "free_bytes") is { } free
            ? $"{Format.Bytes(free)} free of {Format.Bytes(total)}" : "";

    /// <summary>One line on the copy: its problem, how far it got, or that it has not started.</summary>
    public static string CopyCaption(JsonElement record, JsonElement? status)
    {
        string Text(string field) => status is { } s && s.TryGetProperty(field, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        if (Text("state") == "problem")
            return Text("note") is { Length: > 0 } note ? note : "The copy has a problem.";
        if (Num(record, "synced_count") is { } synced && Num(record, "main_count") is { } total)
            return $"{synced:N0} of {total:N0} files copied";
        return "Not copied yet";
    }

    /// <summary>"5 min ago" for a UTC time from the website; "never" when there is none.</summary>
    public static string Ago(string? utc) => Parse(utc) is { } at ? PhoneActivity.Ago(at) : "never";

    /// <summary>True when the time is within the last few heartbeats.</summary>
    public static bool RecentlySeen(string? utc) => Parse(utc) is { } at && DateTime.UtcNow - at < OnlineWithin;

    static DateTime? Parse(string? utc) =>
        DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? at : null;
}
