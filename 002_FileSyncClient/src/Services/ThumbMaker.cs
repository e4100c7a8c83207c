namespace FileSyncClient.Services;

public static class ThumbMaker
{
    /// <summary>A small JPEG of a picture file, made the way the Drive's thumbnails are; null for
    /// any other file, or when none can be made.</summary>
    public static byte[]? Make(string path, int size) =>
        Thumbnails.CanThumbnailDriveFile(path) ? Thumbnails.MakeAsync(path, size).GetAwaiter().GetResult() : null;
}
