namespace FileSyncClient.Services.Watching;

/// <summary>
/// Watches a folder and its subfolders, and calls back once a burst of changes has settled, so a
/// copy of a hundred files gives one call rather than hundreds. The callback runs on a
/// thread-pool thread.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>The quiet time after the last change before the callback runs.</summary>
    static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    readonly FileSystemWatcher _watcher;
    readonly Timer _timer;

    public FolderWatcher(string folder, Action changed)
    {
        _timer = new Timer(_ => changed());
        _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
        _watcher.Created += (_, _) => Touch();
        _watcher.Changed += (_, _) => Touch();
        _watcher.Deleted += (_, _) => Touch();
        _watcher.Renamed += (_, _) => Touch();
        // A lost buffer means changes were missed, so the folder is looked at again.
        _watcher.Error += (_, _) => Touch();
        _watcher.EnableRaisingEvents = true;
    }

    // Each change pushes the callback back to Settle after it.
    void Touch() => _timer.Change(Settle, Timeout.InfiniteTimeSpan);

    public void Dispose()
    {
        _watcher.Dispose();
        _timer.Dispose();
    }
}
