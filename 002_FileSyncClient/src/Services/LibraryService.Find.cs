namespace FileSyncClient.Services;

/// <summary>
/// Finding: the library folders on this PC's drives, found by their marker.
/// </summary>
public sealed partial class LibraryService
{
    /// <summary>How deep below a drive's root a library folder is looked for.</summary>
    private const int FindDepth = 2;

    /// <summary>
    /// The library folders on the drives not searched yet (each drive is searched once, until
    /// <see cref="_scannedDrives"/> is cleared). Without <paramref name="includeOthers"/>, only
    /// those whose marker lists one of this PC's accounts as an owner.
    /// </summary>
    private List<string> FindLibraryFolders(bool includeOthers)
    {
        var found = new List<string>();
        var accounts = _accounts().Where(u => u > 0).ToList();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady) continue;
            if (!_scannedDrives.Add(drive.RootDirectory.FullName)) continue;
            Search(drive.RootDirectory.FullName, 0);
        }
        return found;

        void Search(string folder, int depth)
        {
            var marker = LibraryVault.ReadMarker(folder);
            if (marker is not null)
            {
                if (includeOthers || accounts.Any(u => marker.Owners.Contains(LibraryVault.OwnerHash(u, marker.LibraryId))))
                    found.Add(Path.GetFullPath(folder).TrimEnd('\\'));
                return;   // a library's own subfolders are part of it
            }
            if (depth >= FindDepth) return;
            IEnumerable<string> children;
            try { children = Directory.EnumerateDirectories(folder).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            foreach (var child in children)
            {
                // Hidden and system folders (the recycle bin, System Volume Information) hold no library.
                try { if ((File.GetAttributes(child) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                Search(child, depth + 1);
            }
        }
    }
}
