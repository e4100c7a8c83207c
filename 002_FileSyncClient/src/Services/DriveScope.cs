using System.Text.Json;

namespace FileSyncClient.Services;

// ---------------------------------------------------------------------------
//  Personal drives  -  "one folder per person"
//
//  Until now the Drive was a flat community folder: everyone dropped everything in, and read access to
//  one's own files was the whole of it. This gives every person a folder of her own, never shows one
//  person another's private files by accident, and lets someone share a single folder with someone else.
//
//  Every path inside this service is VIRTUAL  -  what a client asked for, relative to its own view:
//
//      /                          "your drive"  -> <drive>/<your folder>/
//      /Shared with me/<x>        "your shares" -> the shared folder shown as <x>
//      /Shared                    -> <drive>/Shared/  (for everyone)
//
//  and is translated into a physical path on the way down.
// ---------------------------------------------------------------------------
public sealed class DriveScope(DriveStore drive)
{
    // Special names at the top of a person's view. Any folder someone kept in the old flat Drive with one of
    // these names is carried in under another name by the migration below  -  no data is lost either way.
    public const string SharedWithMe = "Shared with me";
    public const string Shared = "Shared";

    /// <summary>
    /// One lock for every instance, so each read-modify-write of the map file runs alone. FolderOf
    /// takes it again from inside MigrateOnce, which works because a C# lock is re-entrant on the
    /// same thread.
    /// </summary>
    static readonly object Lock = new();

    DriveStore store = drive;

    // ----- the on-disk map -------------------------------------------------
    // Each person's physical folder is `<disk>/<name>`. The map fixes two things once: a person's name may
    // change as she renames herself, and two people may share a first name  -  she keeps hers to herself.

    /// <summary>What is written to disk next to the Drive: who has a folder, and who has been given one.</summary>
    sealed class Map
    {
        /// <summary>set once existing top-level files/folders have been put into the owner's own folder</summary>
        public bool Migrated { get; set; }
        public Dictionary<long, string> People { get; set; } = new();   // userId -> folder name (as on disk)
        public List<DriveGrant> Grants { get; set; } = [];
    }

    /// <summary>
    /// The name starts with ".filesync", so Reserved keeps it from becoming a person's folder and
    /// the migration leaves it where it is.
    /// </summary>
    string mapFile => Path.Combine(this.store.Root, ".filesync-people.json");

    Map Read()
    {
        try
        {
            // A missing or unparsable map file gives an empty map. One that cannot be read right now is an error, so nothing is written over it.
            if (File.Exists(this.mapFile)) return JsonSerializer.Deserialize<Map>(File.ReadAllText(this.mapFile)) ?? new();
        }
        catch (JsonException) { }
        catch (IOException) { throw new DriveException("The Drive is busy. Try again in a moment.", 503); }
        return new();
    }

    void Write(Map map)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.mapFile)!);
        // The map is written to a temporary file and then moved over the old one, so a reader sees
        // the old map or the new one, never a half-written file.
        var path = this.mapFile + ".tmp";
        File.WriteAllText(path, JsonSerializer.Serialize(map));
        File.Move(path, this.mapFile, overwrite: true);
    }

    /// <summary>True for a name the building device has for something of its own, which a person's folder must never get.</summary>
    static bool Reserved(string name) =>
        name.StartsWith(".filesync", StringComparison.OrdinalIgnoreCase) ||
        name.Equals(Shared, StringComparison.OrdinalIgnoreCase) ||
        name.Equals("From Phone", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Apps", StringComparison.OrdinalIgnoreCase) ||
        name.Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase);

    /// <summary>Where this person's own files live on disk. Created the first time she is asked for her drive.</summary>
    public string FolderOf(long userId, string name)
    {
        lock (Lock)
        {
            var map = this.Read();
            if (map.People.TryGetValue(userId, out var remembered))
            {
                Directory.CreateDirectory(Path.Combine(this.store.Root, remembered));
                return remembered;
            }
            // A blank name becomes "User".
            var wanted = AppSettings.SafeFolderName(string.IsNullOrWhiteSpace(name) ? "User" : name.Trim());
            // Refuse a name the machine has for something of its own, one another person already has, or one a person could mistake for that.
            var taken = map.People.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var folder = wanted;
            // A plain file with the wanted name would stop the folder from being created, so that
            // name counts as taken too.
            if (Reserved(folder) || taken.Contains(folder) || File.Exists(Path.Combine(this.store.Root, folder)))
                folder = $"{wanted} {userId}";
            map.People[userId] = folder;
            this.Write(map);
            Directory.CreateDirectory(Path.Combine(this.store.Root, folder));
            return folder;
        }
    }

    /// <summary>
    /// Both slash kinds separate; empty and whitespace segments drop out. " /Shared//x " gives
    /// ["Shared", "x"], and null gives none.
    /// </summary>
    static string[] Segs(string virt) => (virt ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool IsTop(string virt) => Segs(virt).Length == 0;
    /// <summary>True for views whose contents the person does not own there (the top, her shares, and Shared).</summary>
    public bool IsFixed(string virt)
    {
        var s = Segs(virt);
        // && binds tighter than ||. "Shared with me/x" is fixed, but "Shared with me/x/y" is an
        // ordinary folder inside the share.
        return s.Length == 0
            || s.Length == 1 && s[0].Equals(Shared, StringComparison.OrdinalIgnoreCase)
            || s.Length <= 2 && s[0].Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A view as the log names it: whose Drive, then the path in it.</summary>
    public string Label(string owner, string virt) => string.Join('/', [owner, .. Segs(virt)]);

    /// <summary>The physical path for a view. Throws <see cref="DriveException"/> when there is none to give  -  a grant that was revoked.</summary>
    public string Physical(long userId, string name, string virt) => this.MapPath(userId, name, virt, write: false);

    /// <summary>Like <see cref="Physical"/>, but a WRITE may only land on a share granted with edit rights.</summary>
    public string PhysicalWrite(long userId, string name, string virt) => this.MapPath(userId, name, virt, write: true);

    /// <summary>
    /// The physical path a person shares FROM: always inside her own folder, whatever the view is called.
    /// Seen as <c>Shared with me/&lt;name&gt;</c> it is someone else's folder and may not be granted on.
    /// </summary>
    public string OwnPhysical(long userId, string name, string virt)
    {
        var s = Segs(virt);
        // Checked before mapping, because MapPath would turn this view into the owner's physical
        // folder.
        if (s.Length > 0 && s[0].Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase)) throw new DriveException("Only your own folders can be shared.", 403);
        return this.MapPath(userId, name, virt, write: false);
    }

    string MapPath(long userId, string name, string virt, bool write)
    {
        var s = Segs(virt);
        if (s.Any(x => x == "..")) throw new DriveException("That path is not allowed.", 400);
        if (s.Length > 0 && s[0].Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase))
        {
            if (s.Length == 1) throw new DriveException("Open one of the shared folders first.", 400);
            // Labels from GrantsTo are unique for this person, so at most one grant matches.
            var grant = this.GrantsTo(userId).Where(x => x.Item1.Equals(s[1], StringComparison.OrdinalIgnoreCase)).Select(x => x.Item2).ToList();
            if (grant.Count == 0) throw new DriveException("That folder is not shared with you (any more).", 404);
            if (write && !grant[0].CanEdit) throw new DriveException("This folder is shared with you to view only.", 403);
            // For example grant folder "Owner/Trips" seen as "Shared with me/Trips (from
            // Owner)/2023" gives "Owner/Trips/2023".
            return string.Join('/', [grant[0].FolderPath, .. s.Skip(2)]);
        }
        if (s.Length > 0 && s[0].Equals(Shared, StringComparison.OrdinalIgnoreCase))
        {
            // Created on demand so Shared can be opened and written to before anyone has made it.
            Directory.CreateDirectory(Path.Combine(this.store.Root, Shared));
            return string.Join('/', [Shared, .. s.Skip(1)]);
        }
        // The first call for a person creates her folder and her entry in the map.
        return string.Join('/', [this.FolderOf(userId, name), .. s]);
    }

    /// <summary>The view a physical path belongs to, from one person's point of view; null when it is not in her part of the Drive.</summary>
    public string Virtual(long userId, string name, string physical)
    {
        var p = (physical ?? "").Replace('\\', '/').Trim('/');
        var folder = this.FolderOf(userId, name);
        // Her own folder maps to the top of her view, "". Paths under a share she was given are
        // not mapped back, so they give null.
        if (p.Equals(folder, StringComparison.OrdinalIgnoreCase)) return "";
        if (p.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)) return p[(folder.Length + 1)..];
        return p.Equals(Shared, StringComparison.OrdinalIgnoreCase) || p.StartsWith("Shared/", StringComparison.OrdinalIgnoreCase) ? p : null;
    }

    /// <summary>One level of a person's view.</summary>
    public List<DriveEntry> List(long userId, string name, string virt)
    {
        var s = Segs(virt);
        if (s.Length == 1 && s[0].Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase))
            return this.GrantsTo(userId).Select(g => new DriveEntry(g.Item1, true, 0, Directory.GetLastWriteTimeUtc(this.store.Resolve(g.Item2.FolderPath)))).ToList();

        var entries = this.store.List(this.Physical(userId, name, virt));
        if (!this.IsTop(virt)) return entries;

        // The top of her drive belongs to her, except Shared -  which is everyone's by long-standing convention.
        entries.RemoveAll(e => e.Name.Equals(Shared, StringComparison.OrdinalIgnoreCase) || e.Name.Equals(SharedWithMe, StringComparison.OrdinalIgnoreCase));
        var shared = Path.Combine(this.store.Root, Shared);
        var extra = new List<DriveEntry> { new(Shared, true, 0, Directory.Exists(shared) ? Directory.GetLastWriteTimeUtc(shared) : DateTime.UtcNow) };
        // "Shared with me" appears only while at least one grant to her still points at an
        // existing folder.
        if (this.GrantsTo(userId).Count > 0) extra.Add(new(SharedWithMe, true, 0, DateTime.UtcNow));
        entries.InsertRange(0, extra);
        return entries;
    }

    /// <summary>Everything someone has been given, with each share's display name unique for her.</summary>
    public List<(string, DriveGrant)> GrantsTo(long userId)
    {
        List<DriveGrant> grants;
        // The lock covers only the read. The directory checks below run outside it.
        lock (Lock) grants = this.Read().Grants.Where(g => g.GranteeId == userId).OrderBy(g => g.CreatedUtc).ToList();
        var result = new List<(string, DriveGrant)>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in grants)
        {
            // A grant whose folder is gone is skipped here but stays in the map.
            try { if (!Directory.Exists(this.store.Resolve(g.FolderPath))) continue; }
            catch (DriveException) { continue; }   // a grant pointing outside the Drive - ignore it rather than offer it
            var path = g.FolderPath.Replace('\\', '/').TrimEnd('/').Split('/');
            var baseName = path[^1];
            // Only the first word of the owner's name is shown. A blank name gives "someone".
            var owner = (g.OwnerName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "someone";
            var label = $"{baseName} (from {owner})";
            // Grants are taken oldest first, so the oldest keeps "Trips (from Owner)" and the next
            // becomes "Trips (from Owner) 2". Revoking an older grant renumbers the later ones.
            for (var n = 2; !taken.Add(label); n++) label = $"{baseName} (from {owner}) {n}";
            result.Add((label, g));
        }
        return result;
    }

    /// <summary>Who a folder of mine has been shared with - what the owner sees.</summary>
    public List<DriveGrant> GrantsOn(long ownerId, string physicalFolder)
    {
        var p = physicalFolder.Replace('\\', '/').Trim('/');
        lock (Lock) return this.Read().Grants.Where(g => g.OwnerId == ownerId && g.FolderPath.Equals(p, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Share a folder with a person, or change the rights of a share already given that way.</summary>
    public DriveGrant Grant(long ownerId, string ownerName, string physicalFolder, long granteeId, bool canEdit)
    {
        // Rejected before any path is looked at.
        if (granteeId == ownerId) throw new DriveException("That is you.", 400);
        var p = physicalFolder.Replace('\\', '/').Trim('/');
        var folder = this.FolderOf(ownerId, ownerName);
        // The path must lie strictly inside her folder, so the folder itself cannot be shared.
        if (!p.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)) throw new DriveException("Only a folder inside your own files can be shared with a person.", 403);
        if (!Directory.Exists(this.store.Resolve(p))) throw new DriveException("That folder does not exist.", 404);
        lock (Lock)
        {
            var map = this.Read();
            var existing = map.Grants.FirstOrDefault(g => g.OwnerId == ownerId && g.GranteeId == granteeId && g.FolderPath.Equals(p, StringComparison.OrdinalIgnoreCase));
            DriveGrant g;
            if (existing is not null)
            {
                // A repeat grant for the same owner, grantee and folder keeps its Id and
                // CreatedUtc. Only the edit right changes, so its label order stays put.
                g = existing with { CanEdit = canEdit };
                map.Grants[map.Grants.IndexOf(existing)] = g;
            }
            else
            {
                // The owner's name is stored as it is at grant time and is used later for the
                // grantee's label.
                g = new DriveGrant(Guid.NewGuid().ToString("N"), ownerId, ownerName ?? "", p, granteeId, canEdit, DateTime.UtcNow);
                map.Grants.Add(g);
            }
            this.Write(map);
            return g;
        }
    }

    /// <summary>Take a share back  -  on either side.</summary>
    public bool Revoke(string id, long userId)
    {
        lock (Lock)
        {
            var map = this.Read();
            // Only the owner or the grantee can remove a grant; knowing the id alone is not
            // enough.
            var removed = map.Grants.RemoveAll(g => g.Id == id && (g.OwnerId == userId || g.GranteeId == userId)) > 0;
            if (removed) this.Write(map);
            return removed;
        }
    }

    /// <summary>
    /// A folder or file has been moved or renamed on the computer: carry every share that points at it (or
    /// at something inside it) to where it is now, so nobody loses it because of an ordinary rename.
    ///
    /// Called with PHYSICAL paths, relative to the Drive.
    /// </summary>
    public void Rebase(string oldPhysical, string newPhysical)
    {
        // Matching on old + "/" keeps "A/Trips" from catching "A/Trips 2". Old "A/Trips" to new
        // "B/Trips" turns a grant on "A/Trips/2023" into "B/Trips/2023".
        var old = oldPhysical.Replace('\\', '/').Trim('/');
        var fresh = newPhysical.Replace('\\', '/').Trim('/');
        lock (Lock)
        {
            var map = this.Read();
            var touched = false;
            for (var i = 0; i < map.Grants.Count; i++)
            {
                var g = map.Grants[i];
                if (g.FolderPath.Equals(old, StringComparison.OrdinalIgnoreCase))
                {
                    map.Grants[i] = g with { FolderPath = fresh };
                    touched = true;
                }
                else if (g.FolderPath.StartsWith(old + "/", StringComparison.OrdinalIgnoreCase))
                {
                    map.Grants[i] = g with { FolderPath = fresh + g.FolderPath[old.Length..] };
                    touched = true;
                }
            }
            if (touched) this.Write(map);
        }
    }

    /// <summary>Something has gone for good  -  deleted outright or emptied from the Bin  -  so no share may still point at it.</summary>
    public void Forget(string physical)
    {
        var p = physical.Replace('\\', '/').Trim('/');
        lock (Lock)
        {
            var map = this.Read();
            // Removes grants on the path itself and on anything below it, using the same "/" rule
            // as Rebase.
            if (map.Grants.RemoveAll(g => g.FolderPath.Equals(p, StringComparison.OrdinalIgnoreCase) || g.FolderPath.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)) > 0)
                this.Write(map);
        }
    }

    // ----- the Bin, one person at a time -----------------------------------
    // Files a person deleted are hers: another person may not put them back or look at them. Each item
    // is shown to a person only when the place it came from lies in her part of the Drive.

    public List<BinEntry> Bin(long userId, string name)
    {
        var all = this.store.Bin();
        // Items from outside her folder and Shared are dropped, and each From is rewritten into
        // her view.
        var mine = all.Where(e => this.Virtual(userId, name, e.From) is not null).Select(e => e with { From = this.Virtual(userId, name, e.From)! }).ToList();
        return mine;
    }

    /// <summary>Make sure the item is hers before a restore or a permanent delete is allowed to run.</summary>
    public void CheckBinItem(long userId, string name, string id)
    {
        // The ownership check goes through the same filter as the Bin listing.
        if (!this.Bin(userId, name).Any(b => b.Id == id)) throw new DriveException("That item is not in the Bin.", 404);
    }

    public int EmptyBin(long userId, string name)
    {
        var done = 0;
        foreach (var b in this.Bin(userId, name))
        {
            // An item that fails is skipped; only items actually deleted are counted.
            try { this.store.DeleteForever(b.Id); done++; }
            catch (DriveException) { }
        }
        return done;
    }

    // ----- earlier builds used a flat drive --------------------------------

    /// <summary>
    /// Whatever the previous build kept at the top level of the Drive  -  videos, photos copied across  -  is
    /// put into the owner's own folder, once, so a person does not open her drive to find it gone.
    ///
    /// Folders the machine put there for itself (From Phone, Shared, Apps), anything starting with ".filesync"
    /// and every person's own folder are left where they are.
    /// </summary>
    public void MigrateOnce(long ownerUserId, string ownerName)
    {
        if (ownerUserId <= 0) return;
        if (!this.store.Available) return;   // the Drive is not available yet - try again when it is

        lock (Lock)
        {
            var map = this.Read();
            // Migrated is set only after every move succeeded. A failed move returns without it,
            // so the next call tries again, and items already moved stay moved.
            if (map.Migrated) return;

            var folder = this.FolderOf(ownerUserId, ownerName);
            // Read again because FolderOf may just have added this owner to the map. Writing the
            // earlier copy would lose that entry.
            map = this.Read();

            var disk = this.store.Root;
            var people = map.People.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var moved = 0;
            // Taken as a list first, because the moves change the directory being enumerated.
            foreach (var entry in new DirectoryInfo(disk).EnumerateFileSystemInfos().ToList())
            {
                if (Reserved(entry.Name) || people.Contains(entry.Name)) continue;
                var target = Path.Combine(disk, folder, entry.Name);
                // A name already in use becomes "clip (2).mp4", then "clip (3).mp4", and so on.
                for (var n = 2; File.Exists(target) || Directory.Exists(target); n++)
                    target = Path.Combine(disk, folder, $"{Path.GetFileNameWithoutExtension(entry.Name)} ({n}){Path.GetExtension(entry.Name)}");
                try
                {
                    if (entry is DirectoryInfo d) d.MoveTo(target); else ((FileInfo)entry).MoveTo(target);
                    moved++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Locked by the client that is mid-download, say  -  try again on a later request rather than half-finish.
                    AppLog.Warn("drive", $"Could not move {entry.Name} into {folder}: {ex.Message}");
                    return;
                }
            }
            // Paths recorded in the Bin against the old top level no longer point anywhere.
            this.store.RebaseBin(from => from.StartsWith("From Phone", StringComparison.OrdinalIgnoreCase) || from.StartsWith(Shared, StringComparison.OrdinalIgnoreCase) ? from : from == "" ? folder : folder + "/" + from);
            map.Migrated = true;
            this.Write(map);
            AppLog.Info("drive", $"The Drive was split by person: {moved} existing item(s) now belong to {folder}");
        }
    }
}

/// <summary>One item in a person's view of her drive.</summary>
public record DriveEntry(string Name, bool IsDir, long Size, DateTime ModifiedUtc);

/// <summary>One item in the Bin. `From` is where it came from, as a virtual path for the person it is shown to.</summary>
public record BinEntry(string Id, string Name, bool IsDir, long Size, string From, DateTime DeletedUtc)
{
    /// <summary>
    /// An item expires 30 days after it was deleted.
    /// </summary>
    public DateTime ExpiresUtc => DeletedUtc.AddDays(DriveStore.BinDays);
}
