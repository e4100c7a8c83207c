namespace FileSyncClient.Services;

/// <summary>
/// Keeps a copy of the photo library inside the library folder itself, so the
/// library can live on any drive and still come with its albums and spaces.
///
/// A new account configures FileSync on that PC, points at the folder and
/// everything it held is back: the photo list, the folders each photo was in,
/// the locks and the space names. Only the pictures themselves had to arrive.
/// </summary>
public sealed partial class LibraryService
{
    private readonly AppSettings _settings;
    private readonly PhotoStore _store;
    private readonly EncryptionManager _encryption;
    private readonly string _dataDir;
    private readonly Func<IEnumerable<long>> _accounts;
    private readonly object _gate = new();
    private readonly HashSet<string> _scannedDrives = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Folders already reported, so tidying up is written once, not every search pass.</summary>
    private readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Last time the index was written out, and the change it already reflects.</summary>
    private DateTime _snapshotAt = DateTime.MinValue;
    private DateTime _snapshotCovers = DateTime.MinValue;

    /// <summary>What was last written to the settings copies, so it is not redone every minute.</summary>
    private string _setupSignature = "";
    private DateTime _setupAt = DateTime.MinValue;

    /// <summary>What a person sees after one is found.</summary>
    public string? LastNotice { get; private set; }

    public event Action? Changed;

    public LibraryService(AppSettings settings, PhotoStore store, EncryptionManager encryption,
        string dataDir, Func<IEnumerable<long>> accounts)
    {
        _settings = settings;
        _store = store;
        _encryption = encryption;
        _dataDir = dataDir;
        _accounts = accounts;
    }

    // ───── Writing ─────

    /// <summary>
    /// Keeps the library folder current, and takes in the ones found elsewhere.
    /// </summary>
    public void Tick()
    {
        lock (_gate)
        {
            try
            {
                // Order matters: the id must exist before markers are written, and snapshots go
                // only into roots whose marker already carries this id.
                EnsureId();
                WriteMarkers();
                AdoptFound();
                WriteSnapshots(force: false);
                WriteSetup();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AppLog.Warn("library", "Library check failed: " + ex.Message);
            }
        }
    }

    /// <summary>Called when an edit finishes: the snapshot is refreshed now, not in five minutes.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // Failures are dropped here; the timestamps stay as they were, so the next Tick writes
            // the snapshot.
            try { WriteSnapshots(force: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
    }

    private void EnsureId()
    {
        // An empty id means none has been assigned yet; once set it is kept.
        if (_settings.LibraryId != "") return;
        _settings.LibraryId = Guid.NewGuid().ToString("N");
        _settings.Save();
    }

    /// <summary>
    /// The library's top folders: every photo folder and space folder, without
    /// those that sit inside another of them.
    /// </summary>
    public List<string> Roots()
    {
        // Full paths without a trailing backslash, compared case-insensitively, so "D:\Photos\"
        // and "d:\photos" are one folder.
        var all = _settings.AllPhotoFolders.Concat(_settings.SpaceFolders())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => Path.GetFullPath(f).TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A folder that sits inside another is the same library written twice.
        return all.Where(f => !all.Any(o => !o.Equals(f, StringComparison.OrdinalIgnoreCase)
            && f.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private void WriteMarkers()
    {
        var owners = _accounts().Where(u => u > 0).ToList();
        foreach (var root in Roots())
        {
            if (!Directory.Exists(root)) continue;   // a missing folder is not written into
            LibraryVault.WriteMarker(root, _settings.LibraryId, owners);
        }
    }

    /// <summary>
    /// Writes the setup settings into the library folder, and, when encryption
    /// is on, into the shared folder, so another PC can set itself up from them.
    /// </summary>
    private void WriteSetup()
    {
        if (!_settings.SetupDone || _settings.UserId <= 0 || _settings.LibraryId.Length < 8) return;

        // While everything is encrypted the folder is useless without the key, so
        // the settings that will get another PC to one travel with it, under the
        // key that PC can only get by signing in.
        (byte[] key, long owner)? key = null;
        if (_encryption.AnyEnabled())
        {
            key = _encryption.KeyForMetadata();
            // With encryption on, nothing is written in plain text in place of the encrypted copy.
            if (key is null) return;     // nothing to write with, keep the folder as it is
        }

        // The library root that holds the main folder, or none when no root of
        // this PC's library is where new photos land.
        var main = Path.GetFullPath(_settings.PhotosFolder).TrimEnd('\\');
        var rel = Roots().FirstOrDefault(r =>
            main.Equals(r, StringComparison.OrdinalIgnoreCase) ||
            main.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase));

        var record = SetupVault.Build(_settings, _settings.UserId, rel);

        // Rewriting is skipped while the same settings are already in the folder,
        // which saves a pass over the library on every tidy-up.
        var signature = record.Settings.ToJsonString() + "|" + record.Root + "|" + key.HasValue;
        // Unchanged settings are still rewritten once six hours have passed.
        if (signature == _setupSignature && DateTime.UtcNow - _setupAt < TimeSpan.FromHours(6))
            return;

        bool wrote = false;

        // Inside the library, where it travels with it.
        if (rel is not null && Directory.Exists(rel) && LibraryVault.ReadMarker(rel)?.LibraryId == _settings.LibraryId)
            wrote |= SetupVault.Write(LibraryVault.DirOf(rel), record, key);

        // And where every other PC of this person looks, encrypted only, since
        // that folder holds nothing else.
        if (key is not null)
            wrote |= SetupVault.Write(SetupVault.SharedDirFor(_settings.UserId), record, key);

        // The signature is remembered only after a successful write, so a failed one is retried on
        // the next Tick.
        if (wrote)
        {
            _setupSignature = signature;
            _setupAt = DateTime.UtcNow;
        }
    }

    private void WriteSnapshots(bool force)
    {
        var changed = _store.IndexChangedUtc();
        // Without force, a write needs both an index change newer than the last one covered and
        // five minutes since the last write, so a change two minutes after a write waits three
        // more.
        if (!force && (changed <= _snapshotCovers || DateTime.UtcNow - _snapshotAt < TimeSpan.FromMinutes(5)))
            return;

        // Half-writing a snapshot defeats the point of it, so while everything is
        // encrypted it waits until the key is available.
        (byte[] key, long owner)? key = null;
        if (_encryption.AnyEnabled())
        {
            key = _encryption.KeyForMetadata();
            // Returns without updating the timestamps, so the next Tick tries again.
            if (key is null) return;
        }

        var roots = Roots();
        int written = 0;
        for (int i = 0; i < roots.Count; i++)
        {
            var root = roots[i];
            if (!Directory.Exists(root)) continue;
            // A root whose marker names another library, or has no marker, is left without a
            // snapshot.
            if (LibraryVault.ReadMarker(root)?.LibraryId != _settings.LibraryId) continue;

            var (rows, enc, locked) = _store.ExportUnder(root);
            var snapshot = new LibrarySnapshot
            {
                LibraryId = _settings.LibraryId,
                Saved = DateTime.UtcNow.ToString("o"),
                Photos = rows,
                FolderEnc = enc,
                Locked = locked,
            };

            // A space inside this root is recorded as a path relative to it, so
            // it can be put back in the same place.
            foreach (var space in _settings.SpacesSnapshot())
            {
                var folder = Path.GetFullPath(space.Folder).TrimEnd('\\');
                if (folder.Equals(root, StringComparison.OrdinalIgnoreCase))
                    snapshot.Spaces.Add(new SnapshotSpace { Name = space.Name, Rel = "." });
                else if (folder.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    snapshot.Spaces.Add(new SnapshotSpace { Name = space.Name, Rel = Path.GetRelativePath(root, folder) });
            }

            // Only the root that is exactly the main photos folder carries these files.
            if (root.Equals(Path.GetFullPath(_settings.PhotosFolder).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            {
                // The albums and the phone settings belong to the library as a
                // whole, and cost nothing to carry along.
                foreach (var name in new[] { "collections.json", "phone_settings.json" })
                {
                    var file = Path.Combine(_dataDir, name);
                    // A file that cannot be read is left out instead of failing the snapshot.
                    try { if (File.Exists(file)) snapshot.Extra[name] = File.ReadAllText(file); }
                    catch (IOException) { }
                }
            }

            if (LibraryVault.WriteSnapshot(root, snapshot, key)) written++;
        }

        // Recorded even when no root was written, so the same pass is not repeated until the index
        // changes again.
        _snapshotAt = DateTime.UtcNow;
        _snapshotCovers = changed;
        if (written > 0) AppLog.Info("library", $"Saved the index next to the files in {written} folder(s){(key.HasValue ? " (encrypted)" : "")}.");
    }

    // ───── Finding ─────

    /// <summary>
    /// Takes in the library folders found outside this library's own folders,
    /// the drive folder and the chat folder.
    /// </summary>
    private void AdoptFound()
    {
        var roots = Roots();
        foreach (var folder in FindLibraryFolders(includeOthers: false))
        {
            // Its own folders are where it has been writing into this account all
            // along.
            if (roots.Any(r => folder.Equals(r, StringComparison.OrdinalIgnoreCase) || folder.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))) continue;
            if (folder.Equals(Path.GetFullPath(_settings.DriveFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
            if (folder.Equals(Path.GetFullPath(_settings.ChatFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;

            // One folder failing does not stop the others from being taken in.
            try { TryAdopt(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AppLog.Warn("library", "Could not take in " + folder + ": " + ex.Message);
            }
        }
    }

    private void Report(string folder, string text)
    {
        // The key joins folder and text, so the same folder is logged again when the message
        // differs.
        if (!_reported.Add(folder + "|" + text)) return;
        AppLog.Info("library", text);
    }

    /// <summary>
    /// Takes in one library folder: reads its index and merges in the photos,
    /// the spaces and the folder list.
    /// </summary>
    /// <returns>How many photos are now recognised; -1 if the folder could not be taken in.</returns>
    public int TryAdopt(string folder)
    {
        var marker = LibraryVault.ReadMarker(folder);
        if (marker is null) return -1;

        // Each positive account id is hashed with the marker's own library id and looked up in its
        // owner list.
        if (!_accounts().Where(u => u > 0).Any(u => marker.Owners.Contains(LibraryVault.OwnerHash(u, marker.LibraryId))))
        {
            Report(folder, "A WELVALIO-FileSync library on " + folder + " belongs to someone else, so it was left alone.");
            return -1;
        }

        var (snapshot, problem) = LibraryVault.ReadSnapshot(folder, _encryption.KeyForUser);
        if (snapshot is null)
        {
            Report(folder, "A library of yours on " + folder + " was found, but it is not taken in yet: " + problem);
            _scannedDrives.Clear();
            return -1;
        }

        // Measured before the import: only an empty store makes the found folder the main photos
        // folder and takes on its library id.
        bool starting = _store.PhotoCount() == 0;

        int added = _store.ImportFrom(folder, snapshot.Photos, snapshot.FolderEnc, snapshot.Locked);

        // Keep recognising and updating what was found next time. Nothing is
        // moved: the copies on the drives are already backups of this library.
        bool known = _settings.AllPhotoFolders.Any(f => Path.GetFullPath(f).TrimEnd('\\').Equals(folder, StringComparison.OrdinalIgnoreCase));
        if (!known)
        {
            if (starting)
            {
                var old = _settings.PhotosFolder;
                _settings.PhotosFolder = folder;
                if (!string.IsNullOrWhiteSpace(old) && !old.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(old) && !_settings.ExtraPhotoFolders.Contains(old, StringComparer.OrdinalIgnoreCase))
                {
                    // The replaced folder is kept in the search only while there is
                    // something in it besides the library's own folder.
                    var any = Directory.EnumerateFileSystemEntries(old)
                        .Any(e => !Path.GetFileName(e).StartsWith(LibraryVault.DirName));
                    if (any) _settings.ExtraPhotoFolders.Add(old);
                }
            }
            else
                _settings.ExtraPhotoFolders.Add(folder);
            _store.AddPhotoFolder(folder, starting);
        }

        foreach (var space in snapshot.Spaces)
        {
            var abs = Path.GetFullPath(Path.Combine(folder, space.Rel));
            // A relative path that climbs out of the folder with ".." is not made into a space.
            if (!abs.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
            // A space whose name already exists keeps its folder on this PC.
            if (_settings.SpacesSnapshot().All(s => !s.Name.Equals(space.Name, StringComparison.OrdinalIgnoreCase)))
                _settings.Spaces.Add(new SpaceFolder { Name = space.Name, Folder = abs });
        }

        if (starting && _settings.LibraryId != marker.LibraryId)
            _settings.LibraryId = marker.LibraryId;

        foreach (var (name, json) in snapshot.Extra)
        {
            if (name is not ("collections.json" or "phone_settings.json")) continue;
            var path = Path.Combine(_dataDir, name);
            // Only when there is nothing already here: this must never throw away
            // an album a person made on this PC.
            try { if (!File.Exists(path) || new FileInfo(path).Length < 5) File.WriteAllText(path, json); }
            catch (IOException) { }
        }

        _settings.Save();
        LastNotice = $"Found your library on {folder}: {added:N0} photo{(added == 1 ? "" : "s")} recognised.";
        AppLog.Info("library", LastNotice);
        Changed?.Invoke();

        return added;
    }
}
