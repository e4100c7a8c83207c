namespace FileSyncClient.Services;

/// <summary>Text for numbers shown to people.</summary>
public static class Format
{
    /// <summary>A size in bytes with base-2 units, e.g. 1536 gives "1.5 KB".</summary>
    public static string Bytes(long bytes) =>
        bytes < 1024L ? $"{bytes} B" :
        bytes < 1024L * 1024 ? $"{bytes / 1024.0:0.#} KB" :
        bytes < 1024L * 1024 * 1024 ? $"{bytes / 1048576.0:0.#} MB" :
        $"{bytes / 1073741824.0:0.#} GB";
}
