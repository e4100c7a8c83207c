using System.IO;

namespace FileSyncClient.Services;

public sealed partial class ShareSession
{
    /// <summary>
    /// A folder link's listing, from <see cref="ShareFolderIndex"/>. "flist" answers the items and
    /// makes them this visitor's listing, so item indexes and "v" refer to it; "fver" answers the
    /// version alone, so the page can tell whether to ask for the list again.
    /// </summary>
    private async Task FolderListAsync(int id, ShareRecord link, DriveStore drive, bool versionOnly, CancellationToken ct)
    {
        var folder = link.FolderPath ?? "";
        FolderListing listing;
        try { listing = await ShareFolderIndex.GetAsync(link.Id, drive.Resolve(folder), ct); }
        catch (DirectoryNotFoundException) { await ErrAsync(id, "not_found", "The owner moved or deleted this folder.", ct); return; }
        if (versionOnly)
        {
            await JsonAsync(id, new { v = listing.Version }, ct);
            return;
        }
        // Each item is a file on the link's drive, as a Drive file's item is in a photos link:
        // its taken time is its last write time.
        var items = listing.Entries.Select(e => new ShareItem("", e.Name, DriveStore.Iso(e.ModifiedUtc), e.Type, e.Size,
            false, DriveStore.Join(folder, e.Rel))).ToList();
        _snap = new Snapshot(items, listing.Version);
        await JsonAsync(id, new
        {
            v         = listing.Version,
            truncated = listing.Truncated,
            items     = listing.Entries.Select((e, i) => new { i, name = e.Name, path = e.Rel, taken = items[i].Taken, type = e.Type, size = e.Size }),
        }, ct);
    }
}
