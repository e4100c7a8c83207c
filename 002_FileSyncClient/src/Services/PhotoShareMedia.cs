using System.IO;

namespace FileSyncClient.Services;

/// <summary>
/// Local photo, thumbnail and Drive reads behind the shared-link node. Thumbnails are
/// generated on this PC, so a preview costs no download even though the original never left
/// its folder.
/// </summary>
public sealed class PhotoShareMedia(
    PhotoStore store,
    Thumbnails thumbs,
    DriveStore? drive = null,
    Func<string, Stream>? openDrive = null,
    Func<long?, byte[]?>? keyForOwner = null) : IShareMedia
{
    public DriveStore? Drive => drive;

    /// <summary>
    /// Falls back to reading the file directly when no opener was given or the opener returns null.
    /// </summary>
    public Stream OpenDrive(string fullPath) => openDrive?.Invoke(fullPath) ?? File.OpenRead(fullPath);

    /// <summary>A preview of a Drive file rendered on this PC; only the files <see
    /// cref="Thumbnails.CanThumbnailDriveFile"/> accepts get one.</summary>
    public async Task<Stream?> OpenDrivePreviewAsync(string fullPath, int size, CancellationToken ct)
    {
        // No key provider, or a file the thumbnailer refuses, means no preview rather than an
        // error.
        if (keyForOwner is null || !Thumbnails.CanThumbnailDriveFile(fullPath)) return null;
        var bytes = await thumbs.ForDriveFileAsync(fullPath, keyForOwner, size, ct);
        // The stream is read-only over the rendered bytes.
        return bytes is not null ? new MemoryStream(bytes, writable: false) : null;
    }

    public async Task<Stream?> OpenPreviewAsync(string hash, int size, CancellationToken ct)
    {
        // A malformed hash returns null before the thumbnail store is touched.
        if (!PhotoStore.IsHash(hash)) return null;
        var path = await thumbs.GetAsync(hash, size, ct);
        return path is null ? null : thumbs.OpenRead(path);
    }

    public Stream? OpenOriginal(string hash)
    {
        // A malformed hash returns null before the photo store is touched.
        if (!PhotoStore.IsHash(hash)) return null;
        return store.OpenRead(hash);
    }

    public bool IsAvailable(string hash, long userId) => ShareRoutes.OnPc(store, hash, userId);
}
