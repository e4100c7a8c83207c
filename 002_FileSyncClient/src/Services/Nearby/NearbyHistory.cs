using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services.Nearby;

/// <summary>One finished or failed Nearby transfer, as the Transfers list shows it.</summary>
public sealed class NearbyHistoryItem
{
    public long Id { get; set; }
    public bool Incoming { get; set; }
    public DateTime WhenUtc { get; set; }
    public string Device { get; set; } = "";
    public List<string> Paths { get; set; } = [];
    public long Size { get; set; }
    public bool Failed { get; set; }
    public string? Note { get; set; }          // why it failed

    /// <summary>The file's name, or "3 files".</summary>
    [JsonIgnore]
    public string Title => Paths.Count == 1 ? Path.GetFileName(Paths[0]) : Paths.Count == 0 ? "Files" : Paths.Count + " files";
}

/// <summary>The Nearby transfers log, kept as history.json in the Nearby folder.</summary>
public sealed class NearbyHistory
{
    // Only the newest entries are kept.
    private const int Keep = 200;
    private readonly string _file;
    private readonly object _gate = new();
    private readonly List<NearbyHistoryItem> _items;

    /// <summary>Raised, off the UI thread, after any change.</summary>
    public event Action? Changed;

    public NearbyHistory(string dir)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "history.json");
        try
        {
            _items = File.Exists(_file)
                ? JsonSerializer.Deserialize<List<NearbyHistoryItem>>(File.ReadAllText(_file)) ?? []
                : [];
        }
        catch (JsonException e)
        {
            // An unreadable log starts empty rather than stopping Nearby.
            AppLog.Warn("nearby", "The Nearby history could not be read: " + e.Message);
            _items = [];
        }
    }

    public void Add(bool incoming, string device, IReadOnlyList<string> paths, long size, bool failed = false, string? error = null)
    {
        lock (_gate)
        {
            _items.Add(new NearbyHistoryItem
            {
                Id = _items.Count == 0 ? 1 : _items.Max(i => i.Id) + 1,
                Incoming = incoming, WhenUtc = DateTime.UtcNow, Device = device,
                Paths = paths.ToList(), Size = size, Failed = failed, Note = error,
            });
            if (_items.Count > Keep) _items.RemoveRange(0, _items.Count - Keep);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<NearbyHistoryItem> List()
    {
        lock (_gate) return _items.OrderByDescending(i => i.WhenUtc).ToList();
    }

    public void Remove(long id)
    {
        lock (_gate)
        {
            if (_items.RemoveAll(i => i.Id == id) == 0) return;
            Save();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _items.Clear();
            Save();
        }
        Changed?.Invoke();
    }

    private void Save()
    {
        // Written beside and moved over, so a crash never leaves the file half written.
        string tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_items));
        File.Move(tmp, _file, overwrite: true);
    }
}
