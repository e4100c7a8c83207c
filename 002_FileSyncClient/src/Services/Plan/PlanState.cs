using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FileSyncClient.Services.Plan;

/// <summary>
/// What the owner pays for, as it is known right now, and whether this PC may spend
/// time on it. Free always; Paid only inside the period.
/// </summary>
public sealed class PlanState
{
    /// <summary>
    /// Feature keys as they appear in the service's feature lists and in the saved file.
    /// </summary>
    public const string Drive = "drive";
    public const string Chat = "chat";
    public const string Faces = "face_recognition";

    private readonly object _lock = new();
    private readonly string? _file;
    private readonly Func<DateTime> _clock;

    private PlanEntry? _owner;

    /// <summary>
    /// Every phone's plan, keyed by its device id.
    /// </summary>
    private readonly Dictionary<long, PlanEntry> _phones = new();

    public event Action? Changed;

    /// <summary>
    /// A last-seen time plus an offset: the offset keeps applying while the PC's clock runs on, so
    /// one answer serves until it goes stale.
    /// </summary>
    private DateTime? _websiteSeen;
    private DateTime? _phoneSeen;
    /// <summary>
    /// The latest trusted time ever handed out; the trusted time never goes below it.
    /// </summary>
    private DateTime? _highWater;
    /// <summary>
    /// The high-water value last written to disk; it is written again only once the time has moved
    /// an hour past it.
    /// </summary>
    private DateTime? _savedHighWater;
    /// <summary>What the service says the time is, less the PC's clock at the moment it said so.</summary>
    private TimeSpan _websiteOffset;

    /// <summary>What a phone says the time is, less the PC's clock at the moment it said so.</summary>
    private TimeSpan _phoneOffset;

    public PlanState(string? file, Func<DateTime>? clock = null)
    {
        _file = file;
        _clock = clock ?? (() => DateTime.UtcNow);
        // A missing or unreadable file starts with no plan at all, and no plan allows every
        // feature.
        try
        {
            if (file != null && File.Exists(file))
            {
                var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file));
                if (s != null)
                {
                    if (s.Owner != null)
                        _owner = ReadEntry(s.Owner);
                    foreach (var p in s.Phones)
                        _phones[p.Id] = new PlanEntry(p.Features, ParseTime(p.EndsAt),
                            p.Fallback, p.UserId, null, null);
                    _websiteSeen = ParseTime(s.WebsiteSeenUtc);
                    _websiteOffset = TimeSpan.FromSeconds(s.WebsiteOffsetSeconds);
                    _phoneSeen = ParseTime(s.PhoneSeenUtc);
                    _phoneOffset = TimeSpan.FromSeconds(s.PhoneOffsetSeconds);
                    _highWater = ParseTime(s.HighWaterUtc);
                    _savedHighWater = _highWater;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
    }

    /// <summary>
    /// Text with no offset is taken as UTC, and text with an offset is converted to UTC; null or
    /// unparsable text gives null.
    /// </summary>
    private static DateTime? ParseTime(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;

    /// <summary>
    /// Anything but an object gives an empty list; values that are not whole numbers fitting an int
    /// are dropped.
    /// </summary>
    private static Dictionary<string, int> Numbers(JsonElement e)
    {
        var d = new Dictionary<string, int>();
        if (e.ValueKind != JsonValueKind.Object) return d;
        foreach (var p in e.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var v))
                d[p.Name] = v;
        return d;
    }

    /// <summary>
    /// The owner's entry as it was saved to disk.
    /// </summary>
    private static PlanEntry ReadEntry(Dictionary<string, JsonElement> o) =>
        new(o.TryGetValue("features", out var f) ? Numbers(f) : new Dictionary<string, int>(),
            o.TryGetValue("ends_at", out var e) && e.ValueKind == JsonValueKind.String
                ? ParseTime(e.GetString()) : null,
            o.TryGetValue("fallback", out var fb) ? Numbers(fb) : new Dictionary<string, int>(),
            0, o.TryGetValue("tier_name", out var tn) && tn.ValueKind == JsonValueKind.String
                ? tn.GetString() : null,
            o.TryGetValue("fallback_name", out var fbn) && fbn.ValueKind == JsonValueKind.String
                ? fbn.GetString() : null);

    /// <summary>
    /// A server sends the latest version's tier as an object with a name; an
    /// older one, and what this program keeps on disk, sent the name itself.
    /// </summary>
    private static string? TierName(JsonElement o) =>
        o.TryGetProperty("tier", out var t)
            ? t.ValueKind == JsonValueKind.Object && t.TryGetProperty("name", out var n)
                ? n.GetString() : t.ValueKind == JsonValueKind.String ? t.GetString() : null
            : null;

    private static PlanEntry ReadEntry(JsonElement o, long userId = 0) =>
        new(o.TryGetProperty("features", out var f) ? Numbers(f) : new Dictionary<string, int>(),
            o.TryGetProperty("ends_at", out var e) && e.ValueKind == JsonValueKind.String
                ? ParseTime(e.GetString()) : null,
            o.TryGetProperty("fallback", out var fb) ? Numbers(fb) : new Dictionary<string, int>(),
            userId, TierName(o),
            o.TryGetProperty("fallback_name", out var fbn) && fbn.ValueKind == JsonValueKind.String
                ? fbn.GetString() : null);

    /// <summary>A fresh answer from the service.</summary>
    public void Update(JsonElement reply)
    {
        lock (_lock)
        {
            var now = _clock();
            // Without `entitlements` the owner's entry stays as it was.
            if (reply.TryGetProperty("entitlements", out var an) &&
                an.ValueKind == JsonValueKind.Object)
                _owner = ReadEntry(an);

            // Version 2 sends them in `phones`, version 1 in `paired`.
            var list = reply.TryGetProperty("phones", out var p) &&
                       p.ValueKind == JsonValueKind.Array ? p
                     : reply.TryGetProperty("paired", out var q) &&
                       q.ValueKind == JsonValueKind.Array ? q : (JsonElement?)null;
            // When a list is present it replaces every phone; when neither list is present the
            // phones stay as they were.
            if (list is { } arr)
            {
                _phones.Clear();
                // An entry without an integer id or a `features` object is skipped; a missing
                // `user_id` counts as 0.
                foreach (var x in arr.EnumerateArray())
                    if (x.TryGetProperty("id", out var d) && d.TryGetInt64(out var id) &&
                        x.TryGetProperty("features", out var xf) && xf.ValueKind == JsonValueKind.Object)
                        _phones[id] = ReadEntry(x, x.TryGetProperty("user_id", out var u) &&
                            u.TryGetInt64(out var uid) ? uid : 0);
            }
            if (reply.TryGetProperty("server_time", out var tt) &&
                tt.ValueKind == JsonValueKind.String &&
                ParseTime(tt.GetString()) is { } server)
            {
                _websiteSeen = now;
                // For example, a server time of 12:05 read at 12:00 on the PC gives +5 minutes,
                // added to the PC's clock from then on.
                _websiteOffset = server - now;
            }
            else if (_owner != null)
                // An older service does not say the time; an answer from it still
                // counts as seeing it, with the PC's own clock assumed correct.
                _websiteSeen = now;

            Save();
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    /// <summary>
    /// A time a phone of this account stated in an ordinary request.
    /// </summary>
    public void ObservePhoneTime(long unixSeconds)
    {
        lock (_lock)
        {
            var now = _clock();
            var phone = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
            _phoneSeen = now;
            // Seeing a phone's time does not save and does not raise Changed.
            _phoneOffset = phone - now;
        }

    }

    /// <summary>What the trusted time is right now, rising with the laptop's clock between them.</summary>
    public DateTime TrustedNow()
    {
        lock (_lock)
        {
            var now = _clock();
            DateTime trusted;
            // The service's time wins while its last answer is under 48 hours old; after that the
            // phone's, and with neither the PC's own.
            if (_websiteSeen is { } web && now - web < WebsiteFresh)
                trusted = now + _websiteOffset;
            else if (_phoneSeen is { } phone)
                trusted = now + _phoneOffset;
            else
                trusted = now;
            if (_highWater is { } high && trusted < high)
                trusted = high;   // never back before what was once seen
            else
            {
                _highWater = trusted;
                // For example, with 10:00 saved, 10:59 is not written but 11:01 is; after a
                // restart the floor can be up to an hour behind what was handed out.
                if (_savedHighWater is not { } s || trusted - s > TimeSpan.FromHours(1))
                {
                    _savedHighWater = trusted;
                    Save();
                }
            }
            return trusted;
        }
    }

    /// <summary>Where the trusted time comes from just now, for the Features dialogue.</summary>
    public string ClockSource()
    {
        lock (_lock)
        {
            var now = _clock();
            return _websiteSeen is { } web && now - web < WebsiteFresh ? "website"
                 : _phoneSeen is not null ? "phone" : "pc";
        }
    }

    /// <summary>How long the website's clock may be relied on, without asking it.</summary>
    public static readonly TimeSpan WebsiteFresh = TimeSpan.FromHours(48);
    /// <summary>How long after the service's last answer it is due to be asked again.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(20);
    /// <summary>Whether the service is due to be asked again.</summary>
    public bool CheckDue()
    {
        // With no answer ever seen it is always due. At 20 hours, a check falls due well before
        // the 48 hours after which the service's time stops being used.
        lock (_lock) { return _websiteSeen is not { } web || _clock() - web >= CheckEvery; }
    }

    public bool HasPlan { get { lock (_lock) return _owner != null || _phones.Count > 0; } }

    /// <summary>
    /// The list a plan is checked against: its own while the
    /// period runs, its fallback once it is over.
    /// </summary>
    private Dictionary<string, int> Effective(PlanEntry? entry, DateTime now)
    {
        // Once the end has passed, the fallback list applies, but only if it has entries; with an
        // empty fallback the paid list keeps applying. With no end, the paid list always applies.
        return entry is { EndsAtUtc: { } end } && now >= end && entry.Fallback.Count > 0
            ? entry.Fallback : entry!.Features;
    }

    /// <summary>
    /// A feature the list does not mention counts as on; only an explicit 0 turns it off.
    /// </summary>
    private static bool On(Dictionary<string, int> features, string feature) =>
        (features.TryGetValue(feature, out var v) ? v : 1) != 0;

    /// <summary>
    /// Whether a feature may be used right now: by the given phone's plan, or by the
    /// owner's when the phone is not given or unknown. No plan at all is allowed.
    /// </summary>
    public bool Allows(string feature, long? deviceId = null)
    {
        // The trusted time is taken before the lock, and taking it may move the high-water mark
        // and save.
        var now = TrustedNow();
        lock (_lock)
        {
            // An unknown device id falls back to the owner's plan rather than being refused.
            PlanEntry? entry = deviceId is { } d && _phones.TryGetValue(d, out var p) ? p : _owner;
            return entry == null || On(Effective(entry, now), feature);
        }
    }

    /// <summary>
    /// Whether a feature may be used on <b>any</b> phone of this account, for the sends that
    /// come from the laptop rather than from a phone; with no phone of the account known,
    /// the owner's plan decides.
    /// </summary>
    public bool AllowsUser(long userId, string feature)
    {
        var now = TrustedNow();
        lock (_lock)
        {
            // One phone of the account allowing the feature is enough.
            var phones = _phones.Values.Where(p => p.UserId == userId).ToList();
            if (phones.Count == 0)
                return _owner == null || On(Effective(_owner, now), feature);
            return phones.Any(p => On(Effective(p, now), feature));
        }
    }

    /// <summary>
    /// What a phone is charged with: its own plan, or the owner's when the phone is unknown.
    /// </summary>
    public (Dictionary<string, int> Features, DateTime? EndsAtUtc)? ForPhone(long deviceId)
    {
        var now = TrustedNow();
        PlanEntry? entry;
        lock (_lock)
            entry = _phones.TryGetValue(deviceId, out var p)
                ? p : _owner;
        // A copy, so the caller cannot change the stored list. The end date is the plan's own,
        // even when the fallback list is returned.
        return entry is null ? null : (new Dictionary<string, int>(Effective(entry, now)), entry.EndsAtUtc);
    }

    public (string Tier, DateTime? EndsAt, bool Fallback)? OwnerPlan()
    {
        var now = TrustedNow();
        lock (_lock)
        {
            if (_owner is null)
                return null;
            var expired = _owner.EndsAtUtc is { } e && now >= e;
            // After the end, the fallback tier's name is used; a missing name shows as "Free".
            return ((expired ? _owner.FallbackTier : _owner.Tier) ?? "Free", _owner.EndsAtUtc, expired);
        }
    }

    private void Save()
    {
        if (_file == null) return;
        try
        {
            var s = new Saved
            {
                Owner = _owner is null ? null : new Dictionary<string, System.Text.Json.JsonElement>
                {
                    ["features"] = System.Text.Json.JsonSerializer.SerializeToElement(_owner.Features),
                    ["fallback"] = System.Text.Json.JsonSerializer.SerializeToElement(_owner.Fallback),
                    ["ends_at"] = System.Text.Json.JsonSerializer.SerializeToElement(
                                           _owner.EndsAtUtc?.ToString("o")),
                    ["tier_name"] = System.Text.Json.JsonSerializer.SerializeToElement(_owner.Tier),
                    ["fallback_name"] = System.Text.Json.JsonSerializer.SerializeToElement(_owner.FallbackTier),
                },
                Phones = _phones.Select(p => new PhoneSaved
                {
                    Id = p.Key, UserId = p.Value.UserId, Features = p.Value.Features,
                    EndsAt = p.Value.EndsAtUtc?.ToString("o"), Fallback = p.Value.Fallback,
                }).ToList(),
                WebsiteSeenUtc = _websiteSeen?.ToString("o"),
                WebsiteOffsetSeconds = _websiteOffset.TotalSeconds,
                PhoneSeenUtc = _phoneSeen?.ToString("o"),
                PhoneOffsetSeconds = _phoneOffset.TotalSeconds,
                HighWaterUtc = _highWater?.ToString("o"),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a side file and then moving it over the real one means a failed write
            // never leaves a half-written plan file.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s));
            File.Move(tmp, _file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the state in memory is kept.
            AppLog.Warn("plan", "Could not save the plan: " + ex.Message);
        }
    }

    private sealed class Saved
    {
        public Dictionary<string, System.Text.Json.JsonElement>? Owner { get; set; }
        public List<PhoneSaved> Phones { get; set; } = new();
        public string? WebsiteSeenUtc { get; set; }
        public double WebsiteOffsetSeconds { get; set; }
        public string? PhoneSeenUtc { get; set; }
        public double PhoneOffsetSeconds { get; set; }
        public string? HighWaterUtc { get; set; }
    }

    private sealed class PhoneSaved
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public Dictionary<string, int> Features { get; set; } = new();
        public string? EndsAt { get; set; }
        public Dictionary<string, int> Fallback { get; set; } = new();
    }
}
