using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace FileSyncClient.Services.ToPhone;

/// <summary>One thing waiting for (or already shown to) a phone.</summary>
public sealed record ToPhoneItem(
    long Id, long DeviceId, string PhoneName, string Kind, string? Text, string? Title,
    string? Name, long Size, string? StagedPath, string From, DateTime CreatedUtc,
    string State, string? Result)
{
    /// <summary>What the list shows for the item, whatever its kind.</summary>
    public string Label => Kind switch
    {
        "file" => Name ?? "File",
        "link" => Title is { Length: > 0 } ? Title : (Text ?? ""),
        _ => (Text ?? "").Replace('\n', ' ').Trim() is { Length: > 60 } t ? t[..60] + "…" : (Text ?? "").Replace('\n', ' ').Trim(),
    };

    /// <summary>Where it stands, in words.</summary>
    public string StateText => State switch
    {
        "waiting" => "Waiting for the phone",
        "delivered" => "The phone has it",
        _ => Result switch
        {
            "saved" => "Saved on the phone",
            "opened" => "Opened on the phone",
            "dismissed" => "Dismissed on the phone",
            _ => "Done",
        },
    };
}

/// <summary>
/// The library's queue: everything a sender has pushed that a phone has not yet
/// been shown, plus a short history of what was done with it. Backed by its own
/// database, which is sealed when the library's protection choice asks for it.
/// </summary>
public sealed class ToPhoneStore
{
    /// <summary>How long an item's staged bytes, and its history entry, are kept.</summary>
    public const int KeepDays = 30;

    private const string Columns = "id, device_id, phone_name, kind, text, title, name, size, staged, from_name, created, state, result";

    private readonly string _file;
    private readonly string _stagingRoot;
    private readonly Func<DbKeyChoice>? _dbKeys;
    /// <summary>The key the file is sealed under, when it was opened sealed, so leaving can tell.</summary>
    private string? _keyHex;
    private bool _fileEncrypted;

    /// <summary>True once the store can be used — the encryption key was available.</summary>
    public bool IsReady { get; private set; }

    public string StagingRoot => _stagingRoot;
    private readonly object _gate = new();

    /// <summary>A phone that has reached the app and is having a long wait.</summary>
    private sealed class Waiter
    {
        /// <summary>How many long waits are in progress for this phone.</summary>
        public int Count;
        public TaskCompletionSource Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Dictionary<long, Waiter> _waiters = new();
    private readonly object _waitLock = new();

    public ToPhoneStore(string dbFile, string stagingRoot, Func<DbKeyChoice>? dbKeys = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        _file = dbFile;
        _stagingRoot = stagingRoot;
        _dbKeys = dbKeys;
        TryReady();
    }

    /// <summary>
    /// Open the store once the library's protection choice can be answered.
    /// Opening waits on that answer, so it is tried from the UI thread once the
    /// window is up; until then nothing lands here and a phone is told to retry.
    /// </summary>
    public bool TryReady()
    {
        lock (_gate)
        {
            if (IsReady) return true;
            var choice = _dbKeys?.Invoke();
            // An empty file counts as no file, so it can be created sealed from scratch.
            var hadFile = File.Exists(_file) && new FileInfo(_file).Length > 0;

            if (hadFile && !EncryptedDb.IsPlainFile(_file))
            {
                // An existing sealed file stays unusable until a key from the choice opens it. In
                // that case IsReady stays false, and Open throws StoreLockedException.
                _keyHex = choice is null ? null : EncryptedDb.FindWorkingKey(_file, choice, "tophone");
                if (_keyHex is null) return false;  // encrypted, with no key here: wait
                _fileEncrypted = true;
            }
            else if (!hadFile && choice is { Encrypt: true, AccountKeys.Count: > 0 })
            {
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "tophone");
                _fileEncrypted = true;
            }
            else if (choice is { AccountKeys.Count: > 0 })
            {
                _keyHex = EncryptedDb.KeyHex(choice.AccountKeys[0], "tophone");
            }

            InitSchema();
            IsReady = true;
            return true;
        }
    }

    /// <summary>Leave a leftover plain file sealed, at exit, once the choice is answered.</summary>
    public string? SealAtExit(DbKeyChoice choice)
    {
        lock (_gate)
        {
            // Returns null when there is nothing to convert, or no key to convert with. Otherwise
            // it returns ConvertFile's result.
            if (!IsReady || choice.AccountKeys.Count == 0) return null;
            if (!_fileEncrypted && choice.Encrypt)
                return EncryptedDb.ConvertFile(_file, null, EncryptedDb.KeyHex(choice.AccountKeys[0], "tophone"));
            if (_fileEncrypted && !choice.Encrypt && _keyHex is not null)
                return EncryptedDb.ConvertFile(_file, _keyHex, null);
            return null;
        }
    }

    private SqliteConnection Open()
    {
        // Retries opening on each use. Calling TryReady here while _gate is already held is fine,
        // because Monitor locks are reentrant.
        if (!IsReady && !TryReady()) throw new StoreLockedException();
        return EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
    }

    private void InitSchema()
    {
        using var db = EncryptedDb.OpenFile(_file, _fileEncrypted ? _keyHex : null);
        Run(db, """
            CREATE TABLE IF NOT EXISTS items(
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                device_id  INTEGER NOT NULL,
                phone_name TEXT NOT NULL,
                from_name  TEXT NOT NULL,
                kind       TEXT NOT NULL,
                text       TEXT,
                title      TEXT,
                name       TEXT,
                size       INTEGER NOT NULL DEFAULT 0,
                staged     TEXT,
                created    TEXT NOT NULL,
                state      TEXT NOT NULL DEFAULT 'waiting',
                result     TEXT);
            CREATE INDEX IF NOT EXISTS idx_items_device ON items(device_id, state);
            """);
    }

    private static int Run(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Null arguments are stored as SQL NULL.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Indexes follow the SELECT order used everywhere in this class, not the table's column order:
    /// from_name is read at index 9 and created at index 10.
    /// </summary>
    private static ToPhoneItem Read(SqliteDataReader r) => new(
        r.GetInt64(0),
        r.GetInt64(1),
        r.GetString(2),
        r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4),
        r.IsDBNull(5) ? null : r.GetString(5),
        r.IsDBNull(6) ? null : r.GetString(6),
        r.GetInt64(7),
        r.IsDBNull(8) ? null : r.GetString(8),
        r.GetString(9),
        DateTime.Parse(r.GetString(10), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        r.GetString(11),
        r.IsDBNull(12) ? null : r.GetString(12));

    /// <summary>
    /// Fires for a freshly queued item so the server can dial its phone.
    /// Carries the item's device id. When a phone waiting at the app is woken
    /// instead, it fires only after <see cref="PushBackupAfter"/>, and only if the
    /// item is still waiting by then.
    /// </summary>
    public Action<long>? Added;

    /// <summary>Fires whenever the set of items changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Queue a plain wake signal for a phone: cancel its long wait so it asks, and
    /// take what is waiting.
    /// <para>Used where an item has already been queued for the phone some other way, as
    /// when one phone sends to another — the sender queues it against itself, and
    /// this tells the receiver about it without <see cref="Add"/>'s notification
    /// chain running a second time on that item.</para>
    /// </summary>
    public void Nudge(long deviceId) => Wake(deviceId);

    private bool Wake(long deviceId)
    {
        Waiter w;
        lock (_waitLock)
        {
            // False when no long wait is in progress. Add then fires Added at once instead of
            // relying on the phone to ask.
            if (!_waiters.TryGetValue(deviceId, out w) || w.Count <= 0) return false;
            _waiters.Remove(deviceId);
        }
        // Completed outside the lock. Because of RunContinuationsAsynchronously, the woken waits
        // resume elsewhere, not on the thread that called Add.
        w.Done.TrySetResult();
        return true;
    }

    public bool HasWaiting(long deviceId)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM items WHERE device_id = $d AND state = 'waiting' LIMIT 1";
            cmd.Parameters.AddWithValue("$d", deviceId);
            return cmd.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Wait until something is waiting for this phone, or the wait times out.
    /// It is a nudge, not a signal the caller must honour: /pull re-reads the
    /// table whatever this returns, and ToPhone skips items the phone already
    /// holds, so a wake-up that finds nothing is harmless rather than wrong.
    /// </summary>
    public async Task WaitForNewAsync(long deviceId, TimeSpan timeout, CancellationToken cancel)
    {
        Waiter w;
        lock (_waitLock)
        {
            // The entry is registered before HasWaiting runs. An Add that lands between that check
            // and the await still finds this waiter and completes it, so its wake-up is not lost.
            if (!_waiters.TryGetValue(deviceId, out w))
            {
                w = new Waiter();
                _waiters[deviceId] = w;
            }
            // Counted for as long as the wait lasts, so a second concurrent
            // waiter on the same phone shares the entry and is completed as well.
            w.Count++;
        }
        try
        {
            if (HasWaiting(deviceId)) return;
            try { await Task.WhenAny(w.Done.Task, Task.Delay(timeout, cancel)); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            lock (_waitLock)
            {
                w.Count--;
                // Wake may already have removed this entry, and a newer wait may have put a fresh
                // one in its place. The reference check keeps this wait from removing someone
                // else's entry.
                if (w.Count <= 0 && _waiters.TryGetValue(deviceId, out var cur) && ReferenceEquals(cur, w))
                    _waiters.Remove(deviceId);
            }
        }
    }
    
    /// <summary>
    /// How long to wait, after waking a phone that was waiting at the app, before
    /// <see cref="Added"/> fires anyway for an item that is still waiting.
    /// </summary>
    public static TimeSpan PushBackupAfter = TimeSpan.FromSeconds(4);

    public ToPhoneItem Add(long deviceId, string phoneName, string from, string kind,
                           string? text, string? title, string? name, long size, string? stagedRelative)
    {
        long id;
        ToPhoneItem item;
        lock (_gate)
        {
            using (var db = Open())
            {
                Run(db, "INSERT INTO items(device_id, phone_name, from_name, kind, text, title, name, size, staged, created) VALUES($d,$p,$f,$k,$t,$ti,$n,$s,$st,$c)",
                    ("$d", deviceId), ("$p", phoneName), ("$f", from), ("$k", kind),
                    ("$t", text), ("$ti", title), ("$n", name), ("$s", size), ("$st", stagedRelative),
                    ("$c", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
                using var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT id, device_id, phone_name, kind, text, title, name, size, staged, from_name, created, state, result FROM items WHERE id = last_insert_rowid()";
                using var r = cmd.ExecuteReader();
                r.Read();
                item = Read(r);
            }
        }
        // Called after _gate is released, so _gate and _waitLock are never held together.
        if (Wake(deviceId))
        {
            id = item.Id;
            // Backup in case the woken phone never comes back for the item. After PushBackupAfter,
            // the server is told to dial only if the row still reads 'waiting'.
            _ = Task.Delay(PushBackupAfter).ContinueWith(_ =>
            {
                try
                {
                    var cur = Get(id, deviceId);
                    if (cur is not null && cur.State == "waiting")
                        Added?.Invoke(deviceId);
                }
                catch { }
            });
        }
        else
        {
            Added?.Invoke(deviceId);
        }
        Changed?.Invoke();
        return item;
    }

    /// <summary>
    /// Hand over what is waiting, and mark it seen: the host is what showed the
    /// notification, so from here it belongs to the history.
    /// </summary>
    public List<ToPhoneItem> PendingFor(long deviceId)
    {
        var list = new List<ToPhoneItem>();  // oldest first, so handed over first
        bool delivered = false;
        lock (_gate)
        {
            using (var db = Open())
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, device_id, phone_name, kind, text, title, name, size, staged, from_name, created, state, result "
                                    + "FROM items WHERE device_id = $d AND state != 'done' ORDER BY id";
                    cmd.Parameters.AddWithValue("$d", deviceId);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) list.Add(Read(r));
                }
                if (list.Any(i => i.State == "waiting"))
                {
                    delivered = true;
                    // The list already read still carries each item's state from before this
                    // update.
                    Run(db, "UPDATE items SET state = 'delivered' WHERE device_id = $d AND state = 'waiting'", ("$d", deviceId));
                }
            }
        }
        // Changed fires only after the lock is released, so handlers can call back into the store.
        if (delivered) Changed?.Invoke();
        return list;
    }

    public ToPhoneItem? Get(long id, long deviceId)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id, device_id, phone_name, kind, text, title, name, size, staged, from_name, created, state, result FROM items WHERE id = $i AND device_id = $d";
            cmd.Parameters.AddWithValue("$i", id);
            cmd.Parameters.AddWithValue("$d", deviceId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>
    /// Mark an item as done, with how it turned out. Returns whether anything
    /// that was still waiting was changed — so the host can take its alert down.
    /// </summary>
    public bool Done(long id, long deviceId, string result)
    {
        bool changed;
        lock (_gate)
        {
            using var db = Open();
            // The device_id condition means a phone can only finish items queued for it. When no
            // row matches, nothing changes and no event fires.
            changed = Run(db, "UPDATE items SET state = 'done', result = $r WHERE id = $i AND device_id = $d",
                ("$r", result), ("$i", id), ("$d", deviceId)) > 0;
        }
        if (changed) Changed?.Invoke();
        return changed;
    }

    /// <summary>The recent history, newest first, whatever its state: the window shows what has happened, not just what is waiting.</summary>
    public List<ToPhoneItem> Recent(int limit = 50)
    {
        lock (_gate)
        {
            var list = new List<ToPhoneItem>();
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id, device_id, phone_name, kind, text, title, name, size, staged, from_name, created, state, result "
                            + "FROM items ORDER BY id DESC LIMIT $l";
            // A limit outside 1..500 is clamped: 0 gives one row, and 1000 gives 500.
            cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 500));
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    /// <summary>Delete an item and what it staged, wherever it stands.</summary>
    public void Remove(long id)
    {
        string? staged = null;
        lock (_gate)
        {
            using (var db = Open())
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT staged FROM items WHERE id = $i";
                    cmd.Parameters.AddWithValue("$i", id);
                    // The staged path is read before the row is deleted, because afterwards
                    // nothing records it. Files are deleted after the lock is released.
                    staged = cmd.ExecuteScalar() as string;
                }
                Run(db, "DELETE FROM items WHERE id = $i", ("$i", id));
            }
        }
        DeleteStaged(staged);
        Changed?.Invoke();
    }

    /// <summary>The full path for a stored staged file, or null if there is none or it escapes the staging folder.</summary>
    public string? FullPath(string? stagedRelative)
    {
        if (string.IsNullOrEmpty(stagedRelative)) return null;
        // Trailing separators are trimmed, so "root\" and "root" compare alike. The root itself
        // fails the prefix test, as does anything like "..\x" that resolves outside it.
        var root = Path.GetFullPath(_stagingRoot).TrimEnd('\\');
        var full = Path.GetFullPath(Path.Combine(root, stagedRelative));
        return full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private void DeleteStaged(string? stagedRelative)
    {
        try
        {
            var full = FullPath(stagedRelative);
            if (full is null) return;
            var dir = Path.GetDirectoryName(full);  // each item has its own folder, named for its id
            // Only the item's own folder is removed, never the staging root itself, even if a
            // staged path sits directly in the root.
            if (dir is not null
                && !string.Equals(dir.TrimEnd('\\'), Path.GetFullPath(_stagingRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Remove KeepDays-old history and its staged files, done or not: a phone
    /// that has not asked in a month has asked by now, and its actions keep
    /// a copy of what they did on the phone's side. Returns how many went.
    /// </summary>
    public int Purge()
    {
        var staged = new List<string?>();
        int n;
        lock (_gate)
        {
            using var db = Open();
            // The cutoff is written with the same round-trip "o" format and UTC as the created
            // column, so the string comparison below orders rows the same way their times do.
            var cutoff = DateTime.UtcNow.AddDays(-KeepDays).ToString("o", CultureInfo.InvariantCulture);
            using (var cmd = db.CreateCommand())
            {
                // Staged paths are collected with the same cutoff as the delete that follows, so
                // every row removed has its folder cleared as well.
                cmd.CommandText = "SELECT staged FROM items WHERE created < $c";
                cmd.Parameters.AddWithValue("$c", cutoff);
                using var r = cmd.ExecuteReader();
                while (r.Read()) staged.Add(r.IsDBNull(0) ? null : r.GetString(0));
            }
            n = Run(db, "DELETE FROM items WHERE created < $c", ("$c", cutoff));
        }
        foreach (var s in staged) DeleteStaged(s);
        return n;
    }
}
