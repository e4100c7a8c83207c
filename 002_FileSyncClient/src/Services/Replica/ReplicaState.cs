using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// What this PC remembers between passes of the duplicate pair, kept as JSON at one path: whether
/// copying is paused, when a pass last finished, and which photos (by hash) and Drive files (by
/// path) came across. "Pulled" is what a plain pull copied, so a deletion here becomes a tombstone
/// and is not pulled back; "from peer" is what following copied, so a deletion there can be
/// mirrored into the Bin. The face baselines are the last people-data revisions both PCs agreed on.
/// </summary>
public sealed class ReplicaState
{
    private readonly string _path;
    private readonly object _lock = new();
    private readonly Data _data;

    public ReplicaState(string path)
    {
        _path = path;
        _data = Load(path);
    }

    public bool Paused { get { lock (_lock) return _data.Paused; } }

    public DateTime? LastFinishedUtc { get { lock (_lock) return _data.LastFinishedUtc; } }

    public void SetPaused(bool paused)
    {
        lock (_lock) _data.Paused = paused;
        Save();
    }

    public void MarkFinished()
    {
        lock (_lock) _data.LastFinishedUtc = DateTime.UtcNow;
        Save();
    }

    public void AddPulled(string hash) { lock (_lock) _data.Pulled.Add(hash); }
    public List<string> PulledHashes() { lock (_lock) return _data.Pulled.ToList(); }
    public void AddTombstone(string hash) { lock (_lock) _data.Tombstones.Add(hash); }
    public bool IsTombstone(string hash) { lock (_lock) return _data.Tombstones.Contains(hash); }
    public void AddFromPeer(string hash) { lock (_lock) _data.FromPeer.Add(hash); }
    public List<string> FromPeerHashes() { lock (_lock) return _data.FromPeer.ToList(); }
    public void RemoveFromPeer(string hash) { lock (_lock) _data.FromPeer.Remove(hash); }

    public void AddDrivePulled(string path) { lock (_lock) _data.DrivePulled.Add(path); }
    public List<string> DrivePulledPaths() { lock (_lock) return _data.DrivePulled.ToList(); }
    public void AddDriveTombstone(string path) { lock (_lock) _data.DriveTombstones.Add(path); }
    public bool IsDriveTombstone(string path) { lock (_lock) return _data.DriveTombstones.Contains(path); }
    public void AddDriveFromPeer(string path) { lock (_lock) _data.DriveFromPeer.Add(path); }
    public List<string> DriveFromPeerPaths() { lock (_lock) return _data.DriveFromPeer.ToList(); }
    public void RemoveDriveFromPeer(string path) { lock (_lock) _data.DriveFromPeer.Remove(path); }

    /// <summary>The (peer, mine) revisions last agreed for a user's people data; null when none yet.</summary>
    public (long, long)? FaceBase(long user)
    {
        lock (_lock)
            return _data.FaceBase.TryGetValue(user, out var b) && b.Length == 2 ? (b[0], b[1]) : null;
    }

    public void SetFaceBase(long user, long peerRev, long mineRev)
    {
        lock (_lock) _data.FaceBase[user] = [peerRev, mineRev];
    }

    public void Save()
    {
        string json;
        lock (_lock) json = JsonSerializer.Serialize(_data);
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, _path, overwrite: true);
    }

    private static Data Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
                // Sets read back from JSON lose their comparer; Drive paths compare without case.
                if (data != null) return data with
                {
                    DrivePulled = new(data.DrivePulled, StringComparer.OrdinalIgnoreCase),
                    DriveTombstones = new(data.DriveTombstones, StringComparer.OrdinalIgnoreCase),
                    DriveFromPeer = new(data.DriveFromPeer, StringComparer.OrdinalIgnoreCase),
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("duplicate", "The duplicate PC's state could not be read; it starts afresh: " + ex.Message);
        }
        return new Data();
    }

    private sealed record Data
    {
        [JsonPropertyName("paused")] public bool Paused { get; set; }
        [JsonPropertyName("last_finished")] public DateTime? LastFinishedUtc { get; set; }
        [JsonPropertyName("pulled")] public HashSet<string> Pulled { get; set; } = new();
        [JsonPropertyName("tombstones")] public HashSet<string> Tombstones { get; set; } = new();
        [JsonPropertyName("from_peer")] public HashSet<string> FromPeer { get; set; } = new();
        [JsonPropertyName("drive_pulled")] public HashSet<string> DrivePulled { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("drive_tombstones")] public HashSet<string> DriveTombstones { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("drive_from_peer")] public HashSet<string> DriveFromPeer { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("face_base")] public Dictionary<long, long[]> FaceBase { get; set; } = new();
    }
}
