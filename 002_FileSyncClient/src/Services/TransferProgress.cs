using System.Collections.Concurrent;

namespace FileSyncClient.Services;

/// <summary>
/// One transfer as the Transfers window and the progress pop-up show it. State is "" while it
/// runs, else "paused", "cancelled" or "stopped"; StateBy says who set it ("pc" or "phone").
/// Command is what the PC asked the phone and the phone has not answered yet ("" for none).
/// </summary>
public sealed record TransferInfo(string Key, TransferKind Kind, string Name, string Phone, long UserId,
    long Done, long Total, double BytesPerSecond, string Stage, string State, string StateBy, string Command,
    int Connections, int? Wanted);

/// <summary>
/// The transfers moving between this PC and the phones right now, by key ("to:&lt;id&gt;" for a
/// file the phone downloads, "from:&lt;hash&gt;" for an upload, a fresh one while a file is prepared).
/// Read from the UI, written from the server's threads.
/// </summary>
public static class TransferProgress
{
    private sealed class Entry
    {
        public required string Key;
        public TransferKind Kind;
        public string Name = "", Phone = "", Stage = "", State = "", StateBy = "", Command = "";
        public long UserId, Device, Done, Total;
        public int Connections;
        public int? Wanted;
        public double Rate;
        public long RateFrom;
        public DateTime RateAt = DateTime.UtcNow, Touched = DateTime.UtcNow;
    }

    private static readonly ConcurrentDictionary<string, Entry> _all = new();

    /// <summary>A transfer nobody has touched for this long, and with no connection open, is dropped.</summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);

    /// <summary>Wakes the phone that is waiting for work, so it sees a command at once.</summary>
    public static Action<long>? Nudge { get; set; }

    /// <summary>Starts a transfer; the key is made here when none is given.</summary>
    public static string Begin(TransferKind kind, string name, string phone, long userId, long total, long done, string? key, long device)
    {
        key ??= Guid.NewGuid().ToString("N");
        _all[key] = New(kind, key, name, phone, userId, total, done, device);
        return key;
    }

    /// <summary>One more connection of the transfer under this key, made when it is the first.</summary>
    public static string Join(TransferKind kind, string key, string name, string phone, long userId, long total, long done, long device)
    {
        var e = _all.GetOrAdd(key, _ => New(kind, key, name, phone, userId, total, done, device));
        lock (e)
        {
            e.Connections++;
            e.Touched = DateTime.UtcNow;
            // A phone that carries on by itself ends any pause it reported.
            if (e.State is "stopped" or "paused" && e.Command.Length == 0) e.State = "";
        }
        return key;
    }

    /// <summary>The transfer under this key, made when it is not there.</summary>
    public static void Ensure(TransferKind kind, string key, string name, string phone, long userId, long total, long done, long device) =>
        _all.GetOrAdd(key, _ => New(kind, key, name, phone, userId, total, done, device));

    private static Entry New(TransferKind kind, string key, string name, string phone, long userId, long total, long done, long device) =>
        new() { Key = key, Kind = kind, Name = name, Phone = phone, UserId = userId, Total = total, Done = done, RateFrom = done, Device = device };

    /// <summary>How far it is: the bytes done in all.</summary>
    public static void Report(string key, long done)
    {
        if (!_all.TryGetValue(key, out var e)) return;
        lock (e) { e.Done = done; Measure(e); }
    }

    /// <summary>Bytes moved by one connection.</summary>
    internal static void Moved(string key, long bytes)
    {
        if (!_all.TryGetValue(key, out var e)) return;
        lock (e) { e.Done += bytes; Measure(e); }
    }

    /// <summary>A connection closed. Once none is left, a whole transfer ends and an unfinished one waits for the phone.</summary>
    internal static void Left(string key)
    {
        if (!_all.TryGetValue(key, out var e)) return;
        lock (e)
        {
            e.Connections = Math.Max(0, e.Connections - 1);
            e.Touched = DateTime.UtcNow;
            if (e.Connections > 0) return;
            if (e.Total > 0 && e.Done >= e.Total) { _all.TryRemove(key, out _); return; }
            if (e.State.Length == 0) { e.State = "stopped"; e.StateBy = "phone"; }
        }
    }

    // The rate over the last second or more, so one small read does not make it jump.
    private static void Measure(Entry e)
    {
        var now = DateTime.UtcNow;
        e.Touched = now;
        var seconds = (now - e.RateAt).TotalSeconds;
        if (seconds < 1) return;
        e.Rate = Math.Max(0, e.Done - e.RateFrom) / seconds;
        e.RateFrom = e.Done;
        e.RateAt = now;
    }

    /// <summary>A named step where the byte count does not describe the work ("Encrypting").</summary>
    public static void SetStage(string key, string stage)
    {
        if (_all.TryGetValue(key, out var e)) lock (e) { e.Stage = stage; e.Touched = DateTime.UtcNow; }
    }

    public static void End(string key) => _all.TryRemove(key, out _);

    /// <summary>The phone paused, cancelled or resumed it. The answer to a command of the PC counts as the PC's.</summary>
    public static void PhoneReported(string key, string state)
    {
        var e = _all.GetOrAdd(key, k => New(k.StartsWith("from:") ? TransferKind.FromPhone : TransferKind.ToPhone, k, "", "", 0, 0, 0, 0));
        lock (e)
        {
            bool asked = (e.Command, state) is ("pause", "paused") or ("cancel", "cancelled") or ("resume", "resumed");
            e.Command = "";
            e.State = state == "resumed" ? "" : state;
            e.StateBy = asked ? "pc" : "phone";
            e.Touched = DateTime.UtcNow;
        }
    }

    /// <summary>What is moving now, oldest first. Transfers left idle are dropped here.</summary>
    public static List<TransferInfo> Active()
    {
        var now = DateTime.UtcNow;
        var list = new List<TransferInfo>();
        foreach (var e in _all.Values)
            lock (e)
            {
                if (e.Connections == 0 && e.Stage.Length == 0 && e.Kind != TransferKind.Preparing && now - e.Touched > Idle)
                { _all.TryRemove(e.Key, out _); continue; }
                list.Add(new TransferInfo(e.Key, e.Kind, e.Name, e.Phone, e.UserId, e.Done, e.Total,
                    now - e.Touched > TimeSpan.FromSeconds(5) ? 0 : e.Rate, e.Stage, e.State, e.StateBy, e.Command,
                    e.Connections, e.Wanted));
            }
        return list;
    }

    /// <summary>The commands waiting for one phone: (key, command).</summary>
    public static List<(string, string)> CommandsFor(long device)
    {
        var list = new List<(string, string)>();
        foreach (var e in _all.Values)
            lock (e) if (e.Device == device && e.Command.Length > 0) list.Add((e.Key, e.Command));
        return list;
    }

    /// <summary>The command waiting on this transfer, or null.</summary>
    public static string? CommandOf(string key) =>
        _all.TryGetValue(key, out var e) && e.Command.Length > 0 ? e.Command : null;

    /// <summary>Pause, resume or cancel, asked on the PC; the phone is woken to see it.</summary>
    public static void RequestCommand(string key, string verb)
    {
        if (!_all.TryGetValue(key, out var e)) return;
        long device;
        lock (e) { e.Command = verb; e.Touched = DateTime.UtcNow; device = e.Device; }
        Nudge?.Invoke(device);
    }

    /// <summary>How many connections the PC wants the phone to use for this transfer.</summary>
    public static void SetConnections(string key, int connections)
    {
        if (!_all.TryGetValue(key, out var e)) return;
        long device;
        lock (e) { e.Wanted = connections; e.Touched = DateTime.UtcNow; device = e.Device; }
        Nudge?.Invoke(device);
    }

    /// <summary>The connections wanted and, as the hint, those open now; null while none was asked for.</summary>
    public static (int, int)? Wanted(string key) =>
        _all.TryGetValue(key, out var e) && e.Wanted is { } wanted ? (wanted, e.Connections) : null;
}
