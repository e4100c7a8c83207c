using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services;

/// <summary>
/// The profiles on this computer. One for the person who owns it, and a separate backup profile
/// for anyone else who wants to keep their photos on it. Only one of those backups can be
/// kept at a time.
/// </summary>
public sealed class Profile
{
    [JsonPropertyName("user_id")] public long UserId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("owner")] public bool IsOwner { get; set; }

    /// <summary>Whether backup alerts are sent for this person.</summary>
    [JsonPropertyName("alerts")] public bool Alerts { get; set; } = true;
    [JsonPropertyName("alert_days")] public int AlertDays { get; set; } = 3;

    /// <summary>True when this computer is holding onto this person's backup.</summary>
    [JsonPropertyName("keep")] public bool Keep { get; set; }
    [JsonPropertyName("added")] public string Added { get; set; } = DateTime.UtcNow.ToString("o");

    [JsonIgnore]
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "?" : Name.Trim()[..1].ToUpperInvariant();
}

/// <summary>Reads and saves the profiles list on this computer.</summary>
public static class ProfileStore
{
    static readonly object Gate = new();
    static string _file = "";
    static List<Profile> _profiles = new();

    public static void Init(string dataDir)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(dataDir);
            _file = Path.Combine(dataDir, "profiles.json");
            // A missing or unreadable file leaves the list empty, with no owner until EnsureOwner
            // adds one.
            try { if (File.Exists(_file)) _profiles = JsonSerializer.Deserialize<List<Profile>>(File.ReadAllText(_file)) ?? new(); }
            catch (Exception e) { AppLog.Warn("profiles", "The profiles file could not be read, starting again from the owner: " + e.Message); _profiles = new(); }
        }
    }

    /// <summary>All profiles, the owner first and then by name.</summary>
    public static List<Profile> All()
    {
        lock (Gate)
            return _profiles.OrderByDescending(p => p.IsOwner).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static Profile? Find(long userId)
    {
        lock (Gate) return _profiles.FirstOrDefault(p => p.UserId == userId);
    }

    public static Profile? Owner()
    {
        lock (Gate) return _profiles.FirstOrDefault(p => p.IsOwner);
    }

    /// <summary>Makes sure there is a profile for the owner, based on what is currently logged in.</summary>
    public static Profile EnsureOwner(AppSettings settings)
    {
        lock (Gate)
        {
            var name = string.IsNullOrWhiteSpace(settings.UserName) ? "Owner" : settings.UserName;
            var owner = _profiles.FirstOrDefault(p => p.IsOwner);
            // A UserId of zero or less keeps the current owner, so a signed-out start does not
            // replace the owner profile.
            if (owner != null && (settings.UserId <= 0 || owner.UserId == settings.UserId))
            {
                // An empty UserName leaves the stored name unchanged.
                if (owner.Name != name && settings.UserName != "") { owner.Name = name; Save(); }
                return owner;
            }
            // A different person signed in on this computer, so the owner profile moves to them.
            if (owner != null) _profiles.Remove(owner);
            // Drops any other profile that already has the new id, so the new owner is its only
            // entry.
            _profiles.RemoveAll(p => p.UserId == settings.UserId);
            owner = new Profile { UserId = settings.UserId, Name = name, IsOwner = true, Alerts = settings.BackupAlerts, AlertDays = settings.BackupAlertDays };
            _profiles.Add(owner);
            Save();
            return owner;
        }
    }

    public static void Add(Profile profile)
    {
        lock (Gate)
        {
            // Replaces an existing non-owner entry with the same id, but never removes the owner.
            _profiles.RemoveAll(p => p.UserId == profile.UserId && !p.IsOwner);
            _profiles.Add(profile);
            Save();
        }
    }

    public static void SetKept(long userId, bool keep)
    {
        lock (Gate)
        {
            // At most one profile has Keep set: every other profile is cleared, and passing false
            // clears all of them.
            foreach (var p in _profiles) p.Keep = keep && p.UserId == userId;
            Save();
        }
    }

    public static void Remove(long userId)
    {
        lock (Gate)
        {
            _profiles.RemoveAll(p => p.UserId == userId && !p.IsOwner);
            Save();
        }
    }

    public static void Save()
    {
        // Callers that already hold Gate can call this, because lock is reentrant on the same
        // thread.
        lock (Gate)
        {
            try
            {
                // Writing to a temporary file and then moving it over the real one means a failed
                // write leaves the previous list on disk.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_profiles));
                File.Move(tmp, _file, true);
            }
            catch (Exception e) { AppLog.Warn("profiles", "Could not save the profiles: " + e.Message); }
        }
    }
}
