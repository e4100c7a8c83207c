using System.Security.Cryptography;
using System.Text.Json;
using FileSyncClient.Services.Replica;

namespace FileSyncClient.Services;

/// <summary>A paired phone as this PC knows it: whose it is and the folder its photos go to.</summary>
public sealed class PhoneInfo
{
    public long UserId { get; init; }
    /// <summary>The phone's own folder under the photos folder (its photos' owner).</summary>
    public string Folder { get; init; } = "";
    /// <summary>The account's folder, where its Drive lives; also the account's name in chat.</summary>
    public string Owner { get; init; } = "";
    public string Person { get; init; } = "";
    public string Device { get; init; } = "";
}

/// <summary>
/// The phones (and the other PC of a duplicate pair) allowed to call the local server, with
/// their public keys, as the website last listed them. Each phone gets a folder of its own,
/// remembered in the data folder so it keeps it across restarts and re-pairings.
/// </summary>
public static class TrustedPhones
{
    private static readonly object _lock = new();
    private static Dictionary<long, (PairedDevice Device, ECDsa Key)> _phones = new();
    private static Dictionary<long, (ReplicaPeerInfo Peer, ECDsa Key)> _peers = new();
    private static string _file = "";
    private static Saved _saved = new();

    private sealed class Saved
    {
        /// <summary>Phone id to its folder.</summary>
        public Dictionary<long, string> Folders { get; set; } = new();
        /// <summary>Folder to the account it belongs to.</summary>
        public Dictionary<string, long> Owners { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<long, string> Devices { get; set; } = new();
    }

    public static void Init(string dataDir, string photosFolder)
    {
        Directory.CreateDirectory(dataDir);
        lock (_lock)
        {
            _file = Path.Combine(dataDir, "phone-folders.json");
            _saved = new Saved();
            try
            {
                if (File.Exists(_file) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file)) is { } s)
                {
                    _saved = s;
                    _saved.Owners = new Dictionary<string, long>(s.Owners, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                AppLog.Warn("pairing", "Could not read the phones' folders: " + ex.Message);
                // A file that cannot be read right now is not written over.
                if (ex is IOException) _file = "";
            }
        }
    }

    public static int Count { get { lock (_lock) return _phones.Count; } }

    /// <summary>Takes the website's list as the whole truth: phones not on it are no longer trusted.</summary>
    public static void Update(List<PairedDevice> devices)
    {
        var next = new Dictionary<long, (PairedDevice, ECDsa)>();
        foreach (var d in devices)
            if (Import(d.PublicKey) is { } key) next[d.Id] = (d, key);
        lock (_lock)
        {
            _phones = next;
            foreach (var (d, _) in next.Values)
            {
                if (!_saved.Folders.ContainsKey(d.Id)) _saved.Folders[d.Id] = NewFolder(d);
                _saved.Owners[_saved.Folders[d.Id]] = d.UserId ?? 0;
                _saved.Devices[d.Id] = d.Name;
            }
            Save();
        }
    }

    public static void UpdatePeers(List<ReplicaPeerInfo> peers)
    {
        var next = new Dictionary<long, (ReplicaPeerInfo, ECDsa)>();
        foreach (var p in peers)
            if (Import(p.PublicKey) is { } key) next[p.Id] = (p, key);
        lock (_lock) _peers = next;
    }

    public static PhoneInfo? Info(long id)
    {
        lock (_lock)
        {
            if (!_phones.TryGetValue(id, out var p)) return null;
            var d = p.Device;
            string person = string.IsNullOrWhiteSpace(d.UserName) ? "Phone " + d.UserId : d.UserName;
            return new PhoneInfo
            {
                UserId = d.UserId ?? 0, Folder = _saved.Folders[id], Owner = Clean(person),
                Person = person, Device = d.Name,
            };
        }
    }

    /// <summary>The key requests from this device are signed with: a phone's, or the other PC's of a
    /// duplicate pair, whose /v1/replica routes go through the same check.</summary>
    public static ECDsa? Get(long id)
    {
        lock (_lock)
            return _phones.TryGetValue(id, out var p) ? p.Key : _peers.TryGetValue(id, out var q) ? q.Key : null;
    }

    public static ECDsa? PeerKey(long id)
    {
        lock (_lock) return _peers.TryGetValue(id, out var p) ? p.Key : null;
    }

    public static bool IsPeer(long id) { lock (_lock) return _peers.ContainsKey(id); }

    public static bool IsMainPeer(long id)
    {
        lock (_lock) return _peers.TryGetValue(id, out var p) && p.Peer.Role == "main";
    }

    public static long? UserOfFolder(string folder)
    {
        if (folder is null) return null;
        lock (_lock) return _saved.Owners.TryGetValue(folder, out var u) ? u : null;
    }

    public static List<string> FoldersOfUser(long userId)
    {
        lock (_lock) return _saved.Owners.Where(o => o.Value == userId).Select(o => o.Key).ToList();
    }

    /// <summary>The name of the phone that fills this folder, for the user's own folders only.</summary>
    public static string? DeviceOfFolder(string folder, long userId)
    {
        if (folder is null) return null;
        lock (_lock)
        {
            if (!_saved.Owners.TryGetValue(folder, out var u) || u != userId) return null;
            var id = _saved.Folders.FirstOrDefault(f => string.Equals(f.Value, folder, StringComparison.OrdinalIgnoreCase)).Key;
            return _saved.Devices.TryGetValue(id, out var name) ? name : null;
        }
    }

    /// <summary>The accounts with a phone paired to this PC.</summary>
    public static List<ChatPerson> People()
    {
        lock (_lock)
            return _phones.Values.Select(p => p.Device).GroupBy(d => d.UserId)
                .Select(g => new ChatPerson(g.Key ?? 0, g.First().UserName)).ToList();
    }

    /// <summary>An unpaired phone stops being trusted at once; its folder stays its account's.</summary>
    public static void Remove(long phoneId)
    {
        lock (_lock) _phones.Remove(phoneId);
    }

    public static Dictionary<long, string> PhoneFolders() { lock (_lock) return new(_saved.Folders); }

    public static Dictionary<string, long> FolderOwners() { lock (_lock) return new(_saved.Owners); }

    /// <summary>A duplicate PC files each phone's photos in the same folders as the main PC.</summary>
    public static void AdoptFolders(Dictionary<long, string>? phoneFolders)
    {
        if (phoneFolders is null) return;
        lock (_lock)
        {
            foreach (var (id, folder) in phoneFolders) _saved.Folders[id] = folder;
            Save();
        }
    }

    public static void AdoptOwners(Dictionary<string, long>? folderOwners)
    {
        if (folderOwners is null) return;
        lock (_lock)
        {
            foreach (var (folder, user) in folderOwners) _saved.Owners[folder] = user;
            Save();
        }
    }

    private static ECDsa? Import(string publicKey)
    {
        try
        {
            var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ""), out _);
            return key;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    // The phone's name, made unique among the folders already given out.
    private static string NewFolder(PairedDevice d)
    {
        string name = Clean(string.IsNullOrWhiteSpace(d.Name) ? "Phone " + d.Id : d.Name);
        string folder = name;
        for (int n = 2; _saved.Owners.TryGetValue(folder, out var u) && u != d.UserId
             || _saved.Folders.Values.Contains(folder, StringComparer.OrdinalIgnoreCase); n++)
            folder = $"{name} ({n})";
        return folder;
    }

    private static readonly HashSet<char> NotInFolderNames =
        Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();

    private static string Clean(string name)
    {
        var s = new string(name.Select(c => NotInFolderNames.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length == 0 ? "Phone" : s;
    }

    private static void Save()
    {
        if (_file.Length == 0) return;
        try { File.WriteAllText(_file, JsonSerializer.Serialize(_saved)); }
        catch (IOException ex) { AppLog.Warn("pairing", "Could not save the phones' folders: " + ex.Message); }
    }
}
