namespace FileSyncClient.Services;

public static class FolderSize
{
    /// <summary>The bytes of every file under a folder; 0 for a missing folder, and what could be read of an unreadable one.</summary>
    public static long Of(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;
        long total = 0;
        try { foreach (var f in new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })) total += f.Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }
}
