using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FileSyncClient.Services;

/// A managed location on the PC disk. The Drive protocol and the app both go through this class.
/// The app shows the whole folder as-is — it is not a hidden store.
public sealed partial class DriveStore(Func<string> rootFolder)
{
    /// The one Drive of this app, created on first use.
    private DriveScope? _scope;
    public DriveScope Scope => _scope ??= new(this);

    /// Names starting with this are the app's own working items.
    private const string Reserved = ".filesync";
    private const string BinFolder = ".filesync-bin";
    private const string PartsFolder = ".filesync-parts";

    /// True when the Drive folder exists or can be created — its disk is connected. The Bin and
    /// the Storage usage are empty while this is false, yet the disk reads 0 GB free either way,
    /// so the screens check this first.
    public bool Available
    {
        get
        {
            try
            {
                // Tests the disk root, not the folder itself. A missing Drive folder still counts
                // as available, because Root creates it.
                return Directory.Exists(Path.GetPathRoot(Path.GetFullPath(rootFolder()))!);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// How many bytes of the Drive folder's disk are in use right now. The app stores nothing of
    /// its own — parts and temporaries are folders too — so this is the whole of what the Drive uses.
    public long UsedBytes()
    {
        return Available ? FolderSize.Of(Root) : 0;
    }

    /// The Drive folder, created if it isn't there yet. Allways the placement folder and never
    /// a random PC folder: it is what every path resolves under.
    public string Root
    {
        get
        {
            // The trailing "\" is removed so the prefix checks can append exactly one.
            var root = Path.GetFullPath(rootFolder()).TrimEnd('\\');
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // 503 means the disk is missing, as opposed to a bad request.
                throw new DriveException($"The Drive folder ({root}) is on a drive that is not connected. Connect it again, or choose another Drive folder in Settings.", 503);
            }
            return root;
        }
    }

    /// Windows file-name rules: no \ / : * ? " < > |, no trailing dot or space, not a device name.
    private static readonly Regex DeviceNames = new(@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\..*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public static string CleanName(string name)
    {
        // Trimmed first, so " con " is checked as "con" and the returned name has no outer spaces.
        var n = (name ?? "").Trim();
        if (n == "" || n == "." || n == "..")
            throw new DriveException("Enter a name.", 400);
        if (n.Length > 200)
            throw new DriveException("That name is too long.", 400);
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new DriveException(@"A name cannot contain \ / : * ? "" < > |", 400);
        if (n.EndsWith('.') || n.EndsWith(' '))
            throw new DriveException("A name cannot end with a dot or a space.", 400);
        // Matches a device name with or without an extension, such as "CON" or "con.txt", in any
        // case.
        if (DeviceNames.IsMatch(n))
            throw new DriveException("Windows does not allow that name.", 400);
        // User items never start with the prefix of the Bin, parts and People items, so they
        // cannot be mistaken for them.
        if (n.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase))
            throw new DriveException("That name is reserved.", 400);
        return n;
    }

    /// <summary>
    /// Splits on both "/" and "\", drops empty and blank segments and runs every segment through
    /// CleanName. So "a//b/" gives ["a","b"], any ".." segment is rejected, and "" or "/" gives no
    /// segments, which means the Drive root.
    /// </summary>
    private static string[] Segments(string rel) =>
        (rel ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(CleanName).ToArray();

    /// The PC path of a drive path, checked to stay inside the folder.
    public string Resolve(string rel)
    {
        var root = Root;
        string full = Path.GetFullPath(Path.Combine([root, .. Segments(rel)]));
        // The root is compared with a trailing "\" so a sibling such as C:\Drive2 does not pass as
        // inside C:\Drive. The Drive folder itself, with no segments, is allowed.
        if (full != root && !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            throw new DriveException("That path is outside the Drive.", 400);
        return full;
    }

    /// <summary>
    /// An empty folder means the root: Join("", "x") is "x", and Join("a/", "x") is "a/x".
    /// </summary>
    public static string Join(string folder, string name) => string.IsNullOrEmpty(folder)
        ? name
        : folder.TrimEnd('/') + "/" + name;

    public static string Parent(string rel)
    {
        // "a/b/c" gives "a/b", and "c" gives "", the root.
        int cut = rel.TrimEnd('/').LastIndexOf('/');
        return cut < 0 ? "" : rel[..cut];
    }

    /// Where a name lands in a folder: the name itself, then name (2), name (3) while taken.
    internal static string UniquePath(string folder, string name)
    {
        // "report.pdf" becomes "report (2).pdf", then "report (3).pdf". A folder or a file of the
        // same name both count as taken.
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        string path = Path.Combine(folder, name);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }

    /// As UniquePath, but for a folder — UniquePath would split "Photos.2026" at its dot.
    private static string UniqueFolderPath(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n})");
        return path;
    }

    /// Per-file protection (password/hide/restrict) for files arriving from outside the app —
    /// uploads, copies, and dropped files.
    public Action<string>? TransformIncoming { get; set; }

    /// Every real file in the Drive, with its PC path. In folders mode these are the shared folder.
    public IEnumerable<string> AllFiles()
    {
        if (!Directory.Exists(Root)) yield break;
        // parts and zips are transfer state, not data; converted files are named *.fsconv while they are converted
        var parts = Path.DirectorySeparatorChar + PartsFolder + Path.DirectorySeparatorChar;
        foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            if (!f.Contains(parts, StringComparison.OrdinalIgnoreCase)
                && !f.EndsWith(".fsconv", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(f) != PeopleFile)
                yield return f;
    }

    /// The People file in the Drive folder; it is not listed as a Drive file.
    public const string PeopleFile = ".filesync-people.json";

    /// Readable files changed after a value, with the same rules as AllFiles, for the scan.
    public List<(string Path, long Length, DateTime Modified)> FilesAfter(string? after, int limit)
    {
        var found = new List<(string Path, long Length, DateTime Modified)>();
        if (!Available || !Directory.Exists(Root)) return found;
        try { Walk(Root, ""); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* partial folder read, keep what was found */ }
        // In path order: when a scan's limit hands a screenful back, the changes the next screen holds start where this one stopped.
        found.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        // The limit is clamped to 1..5000, so 0 returns one item and 9000 returns 5000.
        return found.Where(f => after is null || string.CompareOrdinal(f.Path, after) > 0).Take(Math.Clamp(limit, 1, 5000)).ToList();

        void Walk(string dir, string prefix)
        {
            foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                // Reserved, hidden and system items are skipped, and reparse points are not
                // followed, so a junction cannot loop the walk.
                if (item.Name.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase) || item.Attributes.HasFlag(FileAttributes.Hidden)
                    || item.Attributes.HasFlag(FileAttributes.System) || item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                string rel = prefix.Length == 0 ? item.Name : prefix + "/" + item.Name;
                if (item is DirectoryInfo folder) Walk(folder.FullName, rel);
                else if (item is FileInfo file && !file.Name.EndsWith(".fsconv", StringComparison.OrdinalIgnoreCase))
                    found.Add((rel, EncryptedFile.ReadableLength(file.FullName, file.Length), file.LastWriteTimeUtc));
            }
        }
    }

    /// How much the Drive holds and when something last changed. One walk of the folders.
    public (long Files, long NewestUnix) Summary()
    {
        long files = 0, newest = 0;
        if (!Available || !Directory.Exists(Root)) return (0, 0);
        try { Walk(Root); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* partial folder read */ }
        return (files, newest);

        void Walk(string dir)
        {
            foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                // Skips items by the same rules as FilesAfter, so the count agrees with what the
                // scan sees.
                if (item.Name.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase) || item.Attributes.HasFlag(FileAttributes.Hidden)
                    || item.Attributes.HasFlag(FileAttributes.System) || item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                if (item is DirectoryInfo folder) Walk(folder.FullName);
                else if (!item.Name.EndsWith(".fsconv", StringComparison.OrdinalIgnoreCase))
                {
                    files++;
                    // Seconds since 1970 UTC. Both values stay 0 when the Drive holds no files.
                    newest = Math.Max(newest, new DateTimeOffset(item.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds());
                }
            }
        }
    }

    /// One folder of the Drive, as the web lists it: folders first, by name. Hidden and system items
    /// are left off the list.
    public List<DriveEntry> List(string rel)
    {
        string dir = Resolve(rel);
        if (!Directory.Exists(dir)) throw new DriveException("That folder does not exist.", 404);
        var entries = new List<DriveEntry>();
        foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos())
        {
            // The app's working folders are kept off the listing as hidden, like the Drives page —
            // otherwise the scan downloads every part of an unfinished upload as ordinary files.
            if (item.Name.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase) || item.Attributes.HasFlag(FileAttributes.Hidden)
                || item.Attributes.HasFlag(FileAttributes.System))
                continue;
            // length a program can really read: an encrypted file's bytes on disk are ciphertext
            entries.Add(item is FileInfo file ? new(file.Name, false, EncryptedFile.ReadableLength(file.FullName, file.Length), file.LastWriteTimeUtc)
                : new DriveEntry(item.Name, true, 0, item.LastWriteTimeUtc));
        }
        // A descending order on a bool puts true first, so folders come before files.
        return entries.OrderByDescending(e => e.IsDir).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void CreateFolder(string rel)
    {
        if (Segments(rel).Length == 0) throw new DriveException("Enter a folder name.", 400);
        string path = Resolve(rel);
        if (File.Exists(path) || Directory.Exists(path))
            throw new DriveException("Something with that name already exists.", 409);
        // Only the last segment is created here. A missing parent is reported instead of being
        // made.
        if (!Directory.Exists(Path.GetDirectoryName(path))) throw new DriveException("The folder you are in no longer exists.", 404);
        Directory.CreateDirectory(path);
    }

    /// Renames a file or folder in place; the new name must be one plain name.
    public void Rename(string rel, string newName)
    {
        string name = CleanName(newName);
        if (Segments(rel).Length == 0) throw new DriveException("The Drive itself cannot be renamed.", 400);
        string path = Resolve(rel);
        bool isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path)) throw new DriveException("That item no longer exists.", 404);
        string to = Path.Combine(Path.GetDirectoryName(path)!, name);
        // A case-only rename such as a.txt to A.txt is the same path ignoring case, so it is not
        // treated as a clash.
        if (!string.Equals(path, to, StringComparison.OrdinalIgnoreCase)
            && (File.Exists(to) || Directory.Exists(to)))
            throw new DriveException("Something with that name already exists here.", 409);
        try
        {
            if (isDir) Directory.Move(path, to);
            else File.Move(path, to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DriveException("Could not rename it: " + ex.Message, 409);
        }
    }

    /// Moves a drive item into another folder; on a name clash in the target the name gets (2), (3).
    /// Returns the new name.
    public string Move(string rel, string destFolderRel)
    {
        var (path, isDir, dest) = PrepareTransfer(rel, destFolderRel);
        string name = Segments(rel)[^1];
        // Moving an item into the folder it already sits in does nothing and keeps its name,
        // rather than producing "name (2)".
        if (string.Equals(Path.GetDirectoryName(path), dest, StringComparison.OrdinalIgnoreCase)) return name;
        string to = isDir ? UniqueFolderPath(dest, name) : UniquePath(dest, name);
        try
        {
            if (isDir) Directory.Move(path, to);
            else File.Move(path, to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DriveException("Could not move it (is it open in another program?): " + ex.Message, 409);
        }
        return Path.GetFileName(to);
    }

    /// As Move, but the original stays: the copy takes the target name (2), (3).
    public string Copy(string rel, string destFolderRel)
    {
        var (path, isDir, dest) = PrepareTransfer(rel, destFolderRel);
        string name = Segments(rel)[^1];
        string to = isDir ? UniqueFolderPath(dest, name) : UniquePath(dest, name);
        // The size counts only the source. SizeOf gives 0 when the folder can't be read.
        if (FreeBytes() < (isDir ? SizeOf(path) : new FileInfo(path).Length))
            throw new DriveException("Not enough free space on the PC.", 507);
        try
        {
            if (isDir) CopyTree(path, to);
            else File.Copy(path, to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DriveException("Could not copy it: " + ex.Message, 409);
        }
        return Path.GetFileName(to);
    }

    /// Packs chosen drive items into one standard .zip in the folder: the items go in at the top
    /// of the zip, each file under the name it has in the drive. A name that already exists gets
    /// (2), (3) so nothing is lost.
    public string Zip(IReadOnlyList<string> rels, string destFolderRel, string? zipName, Func<string, Stream> open)
    {
        if (rels.Count == 0) throw new DriveException("Choose what to zip.", 400);
        string dest = Resolve(destFolderRel);
        if (!Directory.Exists(dest)) throw new DriveException("That folder does not exist.", 404);
        var items = ZipItems(rels);
        // With no name given, the first item names the zip: "Photos" gives "Photos.zip".
        string name = CleanName(string.IsNullOrWhiteSpace(zipName) ? items[0].Name + ".zip" : zipName);
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name += ".zip";
        // The temporary name starts with the reserved prefix, so walks and listings skip it while
        // it is written. The real name is taken only once the zip is complete.
        string temp = Path.Combine(dest, ".filesync-zip-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteZip(temp, items, open);
            string to = UniquePath(dest, name);
            File.Move(temp, to);
            TransformIncoming?.Invoke(to);
            return Path.GetFileName(to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DriveException("Could not make the zip: " + ex.Message, 409);
        }
        finally
        {
            try { File.Delete(temp); } catch (Exception) { /* best effort */ }
        }
    }

    /// Packs drive items into a download zip in the folder server's own holding area (its
    /// PartsFolder, which AllFiles already skips) instead of the Drive: a concurrent listing can
    /// then never hand the app a half-written archive under the name of a zip we were still
    /// making. SweepTempZips takes leftovers from downloads that died mid-stream.
    public string ZipToTemp(IReadOnlyList<string> rels, Func<string, Stream> open)
    {
        if (rels.Count == 0) throw new DriveException("Choose what to zip.", 400);
        var items = ZipItems(rels);
        string parts = Path.Combine(Root, PartsFolder);
        Directory.CreateDirectory(parts);
        // The "zip-*.tmp" name is what SweepTempZips looks for. The caller owns the returned file
        // and deletes it.
        string temp = Path.Combine(parts, "zip-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteZip(temp, items, open);
            return temp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception) { /* best effort */ }
            throw new DriveException("Could not make the zip: " + ex.Message, 409);
        }
    }

    /// Packs one already-shared folder into a temporary zip, keeping its own name at the top of
    /// the zip. Resolve's checks, minus "the Drive itself", since the Drive folder itself is
    /// allowed as a sync point.
    public string ZipFolderToTemp(string fullFolder, string top, Func<string, Stream> open)
    {
        string full = Path.GetFullPath(fullFolder), drive = Root;
        if (full != drive && !full.StartsWith(drive + "\\", StringComparison.OrdinalIgnoreCase))
            throw new DriveException("That path is outside the folder.", 400);
        if (!Directory.Exists(full)) throw new DriveException("That item no longer exists.", 404);
        // Held in the system temp folder, not in PartsFolder, so SweepTempZips does not reach
        // these files.
        string holding = Path.Combine(Path.GetTempPath(), "WELVALIO-FileSync-zips");
        Directory.CreateDirectory(holding);
        string temp = Path.Combine(holding, "zip-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteZip(temp, [(top, full, true)], open);
            return temp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception) { /* best effort */ }
            throw new DriveException("Could not make the zip: " + ex.Message, 409);
        }
    }

    /// The items of a zip, checked against the Drive, with a check that the PC has room for them.
    private List<(string Name, string Full, bool IsDir)> ZipItems(IReadOnlyList<string> rels)
    {
        var items = rels.Select(r =>
        {
            if (Segments(r).Length == 0) throw new DriveException("The Drive itself cannot be zipped.", 400);
            string full = Resolve(r);
            if (!Directory.Exists(full) && !File.Exists(full)) throw new DriveException("That item no longer exists.", 404);
            return (Name: Segments(r)[^1], Full: full, IsDir: Directory.Exists(full));
        }).ToList();
        // The uncompressed total is the room asked for.
        long size = items.Sum(i => i.IsDir ? SizeOf(i.Full) : new FileInfo(i.Full).Length);
        if (FreeBytes() < size) throw new DriveException("Not enough free space on the PC.", 507);
        return items;
    }

    /// Writes the items into a zip at a path; two top-level names that clash get (2), (3).
    private void WriteZip(string path, List<(string Name, string Full, bool IsDir)> items, Func<string, Stream> open)
    {
        // Disposing the archive writes the zip's central directory and closes the file. That
        // happens when WriteZip returns, before the caller moves the file.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, full, isDir) in items)
        {
            string entryName = name;
            // Two top-level "a.txt" become "a.txt" and "a (2).txt" inside the zip.
            for (int n = 2; !used.Add(entryName); n++) entryName = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
            if (isDir) AddFolder(zip, full, entryName, open);
            else AddFile(zip, full, entryName, open);
        }
    }

    /// Drops zip downloads a client abandoned: one whose stream ended cleanly is deleted on the
    /// spot, but a stream that dies mid-way (the device vanished halfway) never runs that. A day
    /// is nowhere near a long download, so nothing still being read gets swept.
    public void SweepTempZips()
    {
        try
        {
            var parts = Path.Combine(Root, PartsFolder);
            if (!Directory.Exists(parts)) return;
            foreach (var file in Directory.EnumerateFiles(parts, "zip-*.tmp"))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* try again next time */ }
    }

    /// One file into a zip entry: the readable bytes (plaintext for an encrypted file).
    private static void AddFile(ZipArchive zip, string full, string entryName, Func<string, Stream> open)
    {
        // Zip entry names use "/", so any "\" is turned into "/".
        var entry = zip.CreateEntry(entryName.Replace('\\', '/'), CompressionLevel.Optimal);
        entry.LastWriteTime = new DateTimeOffset(File.GetLastWriteTimeUtc(full), TimeSpan.Zero);
        using var target = entry.Open();
        using var source = open(full);
        source.CopyTo(target);
    }

    /// A folder into a zip under a top-level entry: every file with its real path inside, and an
    /// empty directory entry where a folder had nothing in it, so the structure survives.
    /// Encrypted files go in as their readable bytes.
    private void AddFolder(ZipArchive zip, string dir, string entryName, Func<string, Stream> open)
    {
        bool any = false;
        foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos())
        {
            // Unlike List, hidden and system items go into the zip. Only reserved items and
            // reparse points are left out.
            if (item.Name.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase)
                || item.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            any = true;
            if (item is DirectoryInfo sub) AddFolder(zip, sub.FullName, entryName + "/" + sub.Name, open);
            else AddFile(zip, item.FullName, entryName + "/" + item.Name, open);
        }
        // A trailing "/" makes a directory entry, so an empty folder survives unzipping.
        if (!any) zip.CreateEntry(entryName + "/");
    }

    private (string Path, bool IsDir, string Dest) PrepareTransfer(string rel, string destFolderRel)
    {
        if (Segments(rel).Length == 0) throw new DriveException("The Drive itself cannot be moved or copied.", 400);
        string path = Resolve(rel);
        bool isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path)) throw new DriveException("That item no longer exists.", 404);
        string dest = Resolve(destFolderRel);
        if (!Directory.Exists(dest)) throw new DriveException("That folder does not exist.", 404);
        // Both sides end in "\" so moving C:\D\a into C:\D\a or C:\D\a\b is refused, while C:\D\ab
        // is allowed.
        if (isDir && (dest + "\\").StartsWith(path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            throw new DriveException("A folder cannot go inside itself.", 409);
        return (path, isDir, dest);
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(from))
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// Copies files and folders from the PC into a Drive folder: a folder comes over whole, with the same
    /// name or (2), (3) on a clash. `sources` are full PC paths.
    public int Import(IEnumerable<string> sources, string destRel)
    {
        string dest = Resolve(destRel);
        Directory.CreateDirectory(dest);
        string driveRoot = Root + "\\";
        int count = 0;
        foreach (string raw in sources)
        {
            // A trailing "\" is added so the prefix tests below match whole folder names only.
            string src = Path.GetFullPath(raw).TrimEnd('\\') + "\\";
            // A disk root such as D:\ has no file name once trimmed, so it is skipped.
            if (Path.GetFileName(src.TrimEnd('\\')) == "") continue;   // a whole disk root is chosen, not imported
            // Skips any source inside the Drive, and any source that contains the Drive, since
            // copying either would copy the Drive into itself.
            if (src.StartsWith(driveRoot, StringComparison.OrdinalIgnoreCase) || driveRoot.StartsWith(src, StringComparison.OrdinalIgnoreCase)) continue;
            if (Directory.Exists(raw))
                CopyFolder(raw, UniqueFolderPath(dest, SafeCopyName(Path.GetFileName(raw.TrimEnd('\\')))), ref count);
            else if (File.Exists(raw))
            {
                string to = UniquePath(dest, SafeCopyName(Path.GetFileName(raw)));
                File.Copy(raw, to);
                TransformIncoming?.Invoke(to);   // protect it as if the file arrived over the network
                count++;
            }
        }
        return count;
    }

    /// An imported item that collides with the Drive's own working folders is renamed with a leading
    /// "_" so the sync scan doesn't mistake it for an unfinished upload or part.
    private static string SafeCopyName(string name) =>
        name.StartsWith(Reserved, StringComparison.OrdinalIgnoreCase) ? "_" + name : name;

    private void CopyFolder(string from, string to, ref int count)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            string dest = Path.Combine(to, SafeCopyName(Path.GetFileName(file)));
            File.Copy(file, dest);
            TransformIncoming?.Invoke(dest);
            count++;
        }
        foreach (var dir in Directory.EnumerateDirectories(from))
            CopyFolder(dir, Path.Combine(to, SafeCopyName(Path.GetFileName(dir))), ref count);
    }

    /// Every upload keeps its bytes in one part file in a hidden folder, named by its hash;
    /// it becomes a real file when the hash checks out.
    private string PartPath(string hash)
    {
        // the hash is the lowercase hex SHA-256 that ReceiveAsync checks the finished file against
        if (hash is null || hash.Length != 64 || !hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new DriveException("That upload hash is not valid.", 400);
        return Path.Combine(Root, PartsFolder, hash + ".part");
    }

    /// How many bytes the server already has of an upload — asked before sending,
    /// so an interrupted upload is taken up where it stopped instead of starting over.
    public long PartialLength(string hash)
    {
        var path = PartPath(hash);
        return File.Exists(path) ? new FileInfo(path).Length : 0;
    }

    public void DiscardPartial(string hash)
    {
        // A missing part is not an error. An invalid hash still throws from PartPath.
        try { File.Delete(PartPath(hash)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// Space a transfer may still use on the Drive disk. 500 MB is kept free.
    private const long ReserveBytes = 500L * 1024 * 1024;

    public long FreeBytes()
    {
        // With 2 GB free this gives 1.5 GB, and with 300 MB free it gives 0. An unreadable disk
        // also gives 0, so transfers are refused.
        try { return Math.Max(0, new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace - ReserveBytes); }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
    }

    /// One gate per upload hash.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    /// Write a block at its offset in the partial file; when the size is complete, check the
    /// SHA-256 and, when it matches, make the file real. Blocks of the same upload are not interleaved.
    public async Task<DriveReceiveResult> ReceiveAsync(string rel, string hash, long offset, long total, Stream body, CancellationToken ct)
    {
        var segs = Segments(rel);
        if (segs.Length == 0) throw new DriveException("Give the file a name.", 400);
        string targetDir = Resolve(Parent(string.Join('/', segs)));
        if (!Directory.Exists(targetDir)) throw new DriveException("The folder you are uploading to no longer exists.", 404);

        // Uploads with identical content share one part file and one gate, since both are keyed by
        // the hash alone. The second sender then sees an offset mismatch and picks up from the
        // shared length.
        var gate = Locks.GetOrAdd(hash, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            string part = PartPath(hash);
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // The block must start exactly where the part file ends. On a mismatch the current
            // length goes back, so the client resends from there.
            if (offset != have) return new(ReceiveStatus.OffsetMismatch, have);
            // Only the bytes still missing must fit. With 400 MB of a 1 GB upload held, 600 MB of
            // FreeBytes is enough.
            if (total - have > FreeBytes()) return new(ReceiveStatus.NoSpace, have);

            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            try
            {
                await using var file = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                await body.CopyToAsync(file, ct);
            }
            catch (OperationCanceledException) { }   // connection lost mid-block: the block is not complete
            catch (IOException) { }                  // connection dropped: keep what the file has

            have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have < total) return new(ReceiveStatus.Partial, have);

            string actual;
            await using (var check = File.OpenRead(part))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).ToLowerInvariant();
            // A part longer than the total, or one whose SHA-256 differs, is dropped whole. The
            // upload then starts over from 0.
            if (have != total || actual != hash)
            {
                File.Delete(part);
                return new(ReceiveStatus.HashMismatch, 0);
            }

            // Protection runs while the file still has its part name, so it never shows in the
            // Drive under its real name unprotected.
            TransformIncoming?.Invoke(part);   // protected before it gets its real name

            // The free name is picked only when the upload completes, so a file that appeared
            // meanwhile gets " (2)" instead of being overwritten.
            string to = UniquePath(targetDir, segs[^1]);
            File.Move(part, to);
            return new(ReceiveStatus.Complete, total, Path.GetFileName(to));
        }
        finally
        {
            gate.Release();
        }
    }

    // ----- the Bin -----------------------------------------------------------------
    // Deleting moves an item into a hidden .filesync-bin folder at the Drive root beside an index
    // file, instead of erasing it. The app reads the Bin over the web, restores from it, or empties
    // it. Items are purged for good after BinDays.

    public const int BinDays = 30;
    private string BinDir => Path.Combine(Root, BinFolder);
    private string BinIndex => Path.Combine(BinDir, "index.json");
    private static readonly object BinLock = new();
    private DateTime _lastPurge = DateTime.MinValue;

    private record BinRecord(string Id, string Name, bool IsDir, long Size, string From, DateTime DeletedUtc);

    private List<BinRecord> ReadBin()
    {
        // A missing or unreadable index reads as an empty Bin.
        try { if (File.Exists(BinIndex)) return JsonSerializer.Deserialize<List<BinRecord>>(File.ReadAllText(BinIndex)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return new();
    }

    private void WriteBin(List<BinRecord> records)
    {
        Directory.CreateDirectory(BinDir);
        string tmp = BinIndex + ".tmp";
        // Writing to a side file and then replacing the index means an interrupted write leaves
        // the previous index whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(records));
        File.Move(tmp, BinIndex, overwrite: true);
    }

    private static long SizeOf(string dir)
    {
        try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    public void Delete(string rel)
    {
        var segs = Segments(rel);
        if (segs.Length == 0) throw new DriveException("The Drive itself cannot be deleted.", 400);
        string path = Resolve(rel);
        bool isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path)) throw new DriveException("That item no longer exists.", 404);

        string id = Guid.NewGuid().ToString("N");
        // The size is measured before the move, while the item is still at its drive path.
        long size = isDir ? SizeOf(path) : new FileInfo(path).Length;
        lock (BinLock)
        {
            Directory.CreateDirectory(BinDir);
            string dest = Path.Combine(BinDir, id);
            // The Bin folder is under Root, on the same disk, so this is a rename rather than a
            // byte copy. The Bin entry is named by a fresh id, so two deleted "a.txt" never
            // collide.
            try { if (isDir) Directory.Move(path, dest); else File.Move(path, dest); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new DriveException("Could not delete it (is it open in another program?): " + ex.Message, 409); }

            var bin = ReadBin();
            // From is the parent drive path joined with "/". It is "" for an item that sat at the
            // Drive root.
            bin.Add(new(id, segs[^1], isDir, size, string.Join('/', segs[..(segs.Length - 1)]), DateTime.UtcNow));
            WriteBin(bin);
        }
    }

    /// Re-points every Bin record's folder after a Drive folder is moved or renamed, so
    /// restore recreates it in its real new place.
    public void RebaseBin(Func<string, string> map)
    {
        lock (BinLock)
        {
            var bin = ReadBin();
            // Nothing is written when the Bin is empty.
            if (bin.Count == 0) return;
            WriteBin(bin.Select(r => r with { From = map(r.From) }).ToList());
        }
    }

    /// Erases what has been in the Bin longer than BinDays; looked at no more than once an hour.
    private void PurgeExpired()
    {
        if (DateTime.UtcNow - _lastPurge < TimeSpan.FromHours(1)) return;
        _lastPurge = DateTime.UtcNow;
        lock (BinLock)
        {
            var bin = ReadBin();
            var expired = bin.Where(r => r.DeletedUtc < DateTime.UtcNow.AddDays(-BinDays)).ToList();
            if (expired.Count == 0) return;
            foreach (var rec in expired) { Erase(rec); bin.Remove(rec); }
            WriteBin(bin);
        }
    }

    /// Items in the Bin, newest first. Items older than BinDays are purged for good.
    public List<BinEntry> Bin()
    {
        PurgeExpired();
        lock (BinLock)
            return ReadBin().OrderByDescending(r => r.DeletedUtc).Select(r => new BinEntry(r.Id, r.Name, r.IsDir, r.Size, r.From, r.DeletedUtc)).ToList();
    }

    /// Puts a Bin item back in the folder it was deleted from; returns its drive path.
    public string Restore(string id)
    {
        lock (BinLock)
        {
            var bin = ReadBin();
            var rec = bin.FirstOrDefault(r => r.Id == id) ?? throw new DriveException("That item is not in the Bin.", 404);
            string src = Path.Combine(BinDir, rec.Id);
            // A record whose bytes are gone is dropped from the index before the 404, so it stops
            // showing in the Bin.
            if (!File.Exists(src) && !Directory.Exists(src)) { bin.Remove(rec); WriteBin(bin); throw new DriveException("That item is no longer in the Bin.", 404); }

            string parent = Resolve(rec.From);
            // The original folder may itself have been deleted or renamed since; it is recreated,
            // with any missing parents.
            Directory.CreateDirectory(parent);
            string to = rec.IsDir ? UniqueFolderPath(parent, rec.Name) : UniquePath(parent, rec.Name);
            try { if (rec.IsDir) Directory.Move(src, to); else File.Move(src, to); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new DriveException("Could not restore it: " + ex.Message, 409); }

            bin.Remove(rec);
            WriteBin(bin);
            // Gives the drive path under its final name: From "Docs" and a clash give "Docs/a
            // (2).txt".
            return Join(rec.From, Path.GetFileName(to));
        }
    }

    public void DeleteForever(string id)
    {
        lock (BinLock)
        {
            var bin = ReadBin();
            var rec = bin.FirstOrDefault(r => r.Id == id) ?? throw new DriveException("That item is not in the Bin.", 404);
            Erase(rec);
            bin.Remove(rec);
            WriteBin(bin);
        }
    }

    public int EmptyBin()
    {
        lock (BinLock)
        {
            var all = ReadBin();
            foreach (var rec in all) Erase(rec);
            WriteBin(new());
            // The number of records cleared, whether or not each erase succeeded.
            return all.Count;
        }
    }

    private void Erase(BinRecord rec)
    {
        string path = Path.Combine(BinDir, rec.Id);
        try
        {
            if (rec.IsDir && Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Round-trip ISO 8601. It ends in "Z" only when the value's Kind is Utc.
    /// </summary>
    public static string Iso(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);
}
