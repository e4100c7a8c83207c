using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FileSyncClient.Services;

/// <summary>
/// One copy of the phone settings for the whole ecosystem. Both phones share an
/// owner, so whatever one of them stores is what the other one shows next time
/// it opens its settings. Which two phones count as one owner is decided by the
/// desktop, never by the phone asking, so a paired stranger cannot reach these.
/// </summary>
public static class PhoneSettingsRoutes
{
    /// <summary>
    /// Saved is Unix milliseconds. It decides eviction order and is returned as saved_at.
    /// </summary>
    private sealed class Entry
    {
        [JsonPropertyName("saved")] public long Saved { get; set; }
        [JsonPropertyName("settings")] public JsonNode? Settings { get; set; }
    }

    private static readonly object Gate = new();
    private static string _file = "";
    private static Dictionary<string, Entry> _entries = new();
    private const int MaxBytes = 200_000;     // the whole settings object, not a count
    private const int MaxEntries = 200;       // the most entries kept at once

    public static void Init(string dataDir)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(dataDir);
            _file = Path.Combine(dataDir, "phone_settings.json");
            try
            {
                if (File.Exists(_file))
                    _entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_file)) ?? new();
            }
            catch (Exception ex)
            {
                AppLog.Info("phone-settings", "The saved phone settings could not be read, starting empty: " + ex.Message);
                // Starts from nothing, and the next put overwrites the unreadable file.
                _entries = new();
            }
        }
    }

    private static string? Key(HttpContext ctx, string? hw)
    {
        // Requires ctx.Items["device"] to hold a long before these routes run, or the cast throws.
        // The owner part comes from the desktop's own record.
        var unique = TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;
        // Null for an unknown phone, or for an empty hw or one longer than 128 characters.
        if (unique is null || string.IsNullOrEmpty(hw) || hw.Length > 128) return null;
        return $"{unique}:{hw}";
    }

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapPost("/v1/phone-settings/get", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            var key = Key(ctx, body?["hw"]?.GetValue<string>());
            if (key is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            lock (Gate)
            {
                return _entries.TryGetValue(key, out var e)
                    ? Results.Json(new { settings = e.Settings, saved_at = e.Saved })
                    : Results.Json(new { settings = (object?)null });
            }
        });

        app.MapPost("/v1/phone-settings/put", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            var key = Key(ctx, body?["hw"]?.GetValue<string>());
            if (key is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            if (body?["settings"] is not JsonObject settings)
                return Results.Json(new { error = "settings are required." }, statusCode: 400);
            // Counts characters of the compact JSON text.
            if (settings.ToJsonString().Length > MaxBytes)
                return Results.Json(new { error = "The settings are too large." }, statusCode: 413);

            var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            lock (Gate)
            {
                // Evicts only when adding a new key, so replacing an existing entry never drops
                // another.
                if (!_entries.ContainsKey(key) && _entries.Count >= MaxEntries)      // full: drop the oldest saved entry
                    _entries.Remove(_entries.OrderBy(x => x.Value.Saved).First().Key);
                // Stores a copy, so the entry does not share nodes with the request body.
                _entries[key] = new Entry { Saved = stamp, Settings = settings.DeepClone() };
                // Rewrites the whole map inside the lock, so two saves cannot interleave. If the
                // write fails, the value stays in memory and the reply still reports success.
                try { File.WriteAllText(_file, JsonSerializer.Serialize(_entries)); }
                catch (Exception ex) { AppLog.Info("phone-settings", "Could not save the phone settings: " + ex.Message); }
            }
            return Results.Json(new { ok = true, saved_at = stamp });
        });
    }

    private static async Task<JsonObject?> ReadBody(HttpContext ctx)
    {
        // A malformed body yields null, which Key turns into the "Unknown phone." reply.
        try { return await ctx.Request.ReadFromJsonAsync<JsonObject>(); }
        catch (JsonException) { return null; }
    }
}
