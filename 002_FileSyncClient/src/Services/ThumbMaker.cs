namespace FileSyncClient.Services;

public static class ThumbMaker
{
    /// <summary>A small JPEG of a picture file, made the way the photo thumbnails are; null when none can be made.</summary>
    public static byte[]? Make(string path, int size) => Thumbnails.MakeAsync(path, size).GetAwaiter().GetResult();
}
