using System.Text.Json;

namespace FileSyncClient.Services.Nearby;

/// <summary>A device on the block list or the always-accept list.</summary>
public sealed record NearbyListEntry(string Id, string Name);

/// <summary>
/// Who may send without asking (whitelist), who never gets through (blacklist), and who is
/// silenced for a while after being declined again and again. Kept as lists.json.
/// </summary>
public sealed class NearbyLists
{
    /// <summary>After this many declines in a row a sender is silenced ...</summary>
    private const int DeclinesToSilence = 3;
    /// <summary>... for this long after the last one.</summary>
    private static readonly TimeSpan SilenceFor = TimeSpan.FromHours(1);

    private sealed class Saved
    {
        public List<NearbyListEntry> Blacklist { get; set; } = [];
        public List<NearbyListEntry> Whitelist { get; set; } = [];
    }

    private readonly string _file;
    private readonly object _gate = new();
    private readonly Saved _lists;
    // Declines are counted only while the app runs.
    private readonly Dictionary<string, (int Count, DateTime Last)> _declines = new(StringComparer.Ordinal);

    /// <summary>Raised after the block list or the always-accept list changes.</summary>
    public event Action? Changed;

    public NearbyLists(string dir)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "lists.json");
        try
        {
            _lists = File.Exists(_file) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file)) ?? new() : new();
        }
        catch (JsonException e)
        {
            AppLog.Warn("nearby", "The Nearby lists could not be read: " + e.Message);
            _lists = new();
        }
    }

    public IReadOnlyList<NearbyListEntry> Blacklist { get { lock (_gate) return _lists.Blacklist.ToList(); } }

    public bool IsBlocked(string id) { lock (_gate) return _lists.Blacklist.Any(e => e.Id == id); }

    public bool IsWhitelisted(string id) { lock (_gate) return _lists.Whitelist.Any(e => e.Id == id); }

    public bool IsSilenced(string id)
    {
        lock (_gate)
            return _declines.TryGetValue(id, out var d) && d.Count >= DeclinesToSilence && DateTime.UtcNow - d.Last < SilenceFor;
    }

    public void AddToBlacklist(string id, string name) => Add(_lists.Blacklist, id, name);

    public void AddToWhitelist(string id, string name) => Add(_lists.Whitelist, id, name);

    public void RecordDecline(string id)
    {
        lock (_gate)
            _declines[id] = (_declines.TryGetValue(id, out var d) ? d.Count + 1 : 1, DateTime.UtcNow);
    }

    public void ClearDeclines(string id)
    {
        lock (_gate) _declines.Remove(id);
    }

    private void Add(List<NearbyListEntry> list, string id, string name)
    {
        lock (_gate)
        {
            list.RemoveAll(e => e.Id == id);
            list.Add(new NearbyListEntry(id, name));
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_lists));
            File.Move(tmp, _file, overwrite: true);
        }
        Changed?.Invoke();
    }
}
