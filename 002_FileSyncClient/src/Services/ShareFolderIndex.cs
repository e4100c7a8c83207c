using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FileSyncClient.Services;

/// <summary>
/// A shared folder's indexed contents, cached per link.
/// </summary>
public static class ShareFolderIndex
{
    /// <summary>Largest file that still travels as a byte array; bigger files other than videos
    /// are not offered as previews.</summary>
    public const long MaxInlineBytes = 250 * 1024 * 1024;

    public const int MaxFiles = 20000;

    /// <summary>A read's answer is kept for five times as long as walking the folder took, never
    /// less than this.</summary>
    public static readonly TimeSpan MinKeep = TimeSpan.FromSeconds(5);

    /// <summary>An entry nobody has asked for in this long is dropped from the cache.</summary>
    private static readonly TimeSpan IdleDrop = TimeSpan.FromMinutes(1);

    /// <summary>Two folder walks at a time, not more.</summary>
    private static readonly SemaphoreSlim Readers = new(2);

    private static readonly object Lock = new();

    /// <summary>Tasks and not values, so identical questions arriving together share one scan.</summary>
    private static readonly Dictionary<string, Cached> Cache = new();

    private static readonly HashSet<string> Photos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp",
    };

    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".webm", ".3gp",
    };

    /// <summary>
    /// Returns the cached walk for this link. The cache is keyed by linkId alone, so rootFull only
    /// matters when a new walk starts.
    /// </summary>
    public static Task<FolderListing> GetAsync(string linkId, string rootFull, CancellationToken ct)
    {
        lock (Lock)
        {
            var now = DateTime.UtcNow;
            // Idle entries go first, so the table cannot hold one per link ever opened.
            foreach (var key in Cache.Where(c => now - c.Value.LastUseUtc > IdleDrop)
                                     .Select(c => c.Key).ToList())
                Cache.Remove(key);

            // While a walk is still running, DoneUtc is MaxValue, so now minus it is negative and
            // this branch already shares the pending task. Faulted or cancelled walks are never
            // served; the next call walks again.
            if (Cache.TryGetValue(linkId, out var hit)
                && !hit.Task.IsFaulted && !hit.Task.IsCanceled
                && now - hit.DoneUtc < hit.Keep)
            {
                hit.LastUseUtc = now;
                return hit.Task;
            }

            if (hit != null && !hit.Task.IsCompleted)
            {
                // Somebody is already walking this folder: they share the walk and its answer.
                hit.LastUseUtc = now;
                return hit.Task;
            }

            // Each entry remembers when its own walk ended and what that walk cost.
            var entry = new Cached();
            // The walk runs outside the lock. The lock only guards creating the entry and, in the
            // finally, stamping its timing.
            entry.Task = Task.Run(async () =>
            {
                // Not the caller's token: other callers may be awaiting this same task, so one
                // caller giving up must not abandon it.
                await Readers.WaitAsync(CancellationToken.None);
                // Taken after the reader slot is won, so time spent queued for a slot does not
                // lengthen the keep time.
                var walkedOn = DateTime.UtcNow;
                try { return Read(rootFull); }
                finally
                {
                    Readers.Release();
                    lock (Lock)
                    {
                        var spent = DateTime.UtcNow - walkedOn;
                        // A 3 s walk is kept 15 s. A 0.5 s walk gives 2.5 s, which is raised to
                        // the 5 s floor.
                        entry.Keep = spent * 5 > MinKeep ? spent * 5 : MinKeep;
                        entry.DoneUtc = DateTime.UtcNow;
                    }
                }
            });
            // Replaces any faulted, cancelled or expired entry for this link.
            Cache[linkId] = entry;
            return entry.Task;
        }
    }

    private sealed class Cached
    {
        public Task<FolderListing> Task;
        /// <summary>
        /// Stays MaxValue until the walk ends, which keeps a running entry counted as fresh.
        /// </summary>
        public DateTime DoneUtc = DateTime.MaxValue;
        public DateTime LastUseUtc = DateTime.UtcNow;
        public TimeSpan Keep = MinKeep;
    }

    /// <summary>For links that have been revoked or are being deleted, so the next request
    /// re‑reads rather than serving the removed folder's answer for up to the keep time.</summary>
    public static void Forget(string linkId)
    {
        lock (Lock) Cache.Remove(linkId);
    }

    private static FolderListing Read(string root)
    {
        // Thrown inside the task, so the entry faults and is not served again.
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("The folder is gone.");
        var entries = new List<FolderEntry>();
        var truncated = false;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0 && !truncated)
        {
            var dir = stack.Pop();
            IEnumerable<FileSystemInfo> items;
            // Materialised here so enumeration errors surface inside the try; an unreadable folder
            // is skipped and the walk goes on.
            try { items = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (var item in items)
            {
                // A reparse point — a symlink or junction — is skipped outright. Following one
                // could point outside the folder being shared.
                if (item.Attributes.HasFlag(FileAttributes.ReparsePoint) || IsHidden(item)) continue;
                // Hidden folders and reparse points were skipped above, so nothing beneath them is
                // listed.
                if (item is DirectoryInfo) { stack.Push(item.FullName); continue; }
                if (item is not FileInfo file) continue;

                // Checked before adding, so a listing holds at most MaxFiles entries. The break
                // plus the loop condition ends the whole walk.
                if (entries.Count >= MaxFiles) { truncated = true; break; }
                // Always forward slashes, whatever separator the file system uses.
                var rel = Path.GetRelativePath(root, file.FullName).Replace('\\', '/');
                var ext = file.Extension;
                // Extensions match case-insensitively; a name on both lists would count as video.
                var kind = Videos.Contains(ext) ? "video" : Photos.Contains(ext) ? "photo" : "file";
                // A file too big to travel as one byte array still streams as a download, but it
                // is refused as a preview while every other file is unchanged.
                var inlineable = kind == "video" || file.Length <= MaxInlineBytes;
                // An oversized photo is listed as a plain file, with its last flag set to true.
                if (!inlineable) kind = "file";
                entries.Add(new FolderEntry(rel, file.Name, kind, file.Length, file.LastWriteTimeUtc, !inlineable));
            }
        }
        // Newest first: the version is taken from the order these now have instead of sorting a
        // copy for the hash.
        entries.Sort((a, b) => b.ModifiedUtc.CompareTo(a.ModifiedUtc));
        // Computed once per read, not once per request.
        var listing = new StringBuilder();
        // One line per file as path|size|ticks. Renaming, resizing or touching any file changes
        // the version.
        foreach (var e in entries) listing.Append(e.Rel).Append('|').Append(e.Size).Append('|').Append(e.ModifiedUtc.Ticks).Append('\n');
        // Keeps the first 12 hex characters, 48 bits of the SHA-256, in lowercase.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(listing.ToString())))[..12].ToLowerInvariant();
        return new FolderListing { Entries = entries, Version = version, Truncated = truncated };
    }

    private static bool IsHidden(FileSystemInfo item)
    {
        var name = item.Name;
        if (name.StartsWith(".filesync", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("~$", StringComparison.Ordinal)) return true;
        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
        // Anything carrying the Hidden or System attribute is left out as well.
        return (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
    }
}
