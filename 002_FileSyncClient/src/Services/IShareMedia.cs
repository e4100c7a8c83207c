/*
 * Opens shared files by content hash, as sized previews or originals; drive members default to no
 * drive, refusing opens and giving no preview.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FileSyncClient.Services;

public interface IShareMedia
{
    Task<Stream?> OpenPreviewAsync(string hash, int size, CancellationToken ct);
    Stream? OpenOriginal(string hash);
    /// <summary>
    /// By default, every hash counts as available to every user.
    /// </summary>
    bool IsAvailable(string hash, long userId) => true;
    DriveStore? Drive => null;
    Stream OpenDrive(string fullPath) => throw new NotSupportedException();
    Task<Stream?> OpenDrivePreviewAsync(string fullPath, int size, CancellationToken ct)
        => Task.FromResult<Stream?>(null);
}
