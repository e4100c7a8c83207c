namespace FileSyncClient.Services;

/// <summary>
/// The small file the right-click entry point uses to hand files to a running app.
///
/// Windows only runs one thing per right-click entry, so shared files go through a queue: the
/// entry point appends the paths to a file, and the running app takes the whole list when it is
/// signalled.
/// </summary>
public static class SendQueue
{
    /// <summary>
    /// One path per line; Take splits the whole file on newlines and returns every line.
    /// </summary>
    private static string QueueFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "send-to-phone.queue");

    public static void Add(IEnumerable<string> paths) => AddTo(QueueFile, paths);

    public static List<string> Take() => TakeFrom(QueueFile);

    /// <summary>Folders queued for sharing.</summary>
    public static class Folders
    {
        private static string QueueFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "share-folder.queue");

        public static void Add(IEnumerable<string> paths) => SendQueue.AddTo(QueueFile, paths);

        public static List<string> Take() => SendQueue.TakeFrom(QueueFile);
    }

    public static class Others
    {
        private static string QueueFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "send-to-others.queue");

        public static void Add(IEnumerable<string> paths) => SendQueue.AddTo(QueueFile, paths);

        public static List<string> Take() => SendQueue.TakeFrom(QueueFile);
    }

    private static void AddTo(string QueueFile, IEnumerable<string> paths)
    {
        // CR and LF are stripped so that one path can never become two lines in the queue. Blank
        // or whitespace-only entries are dropped.
        var clean = paths.Where( p => !string.IsNullOrWhiteSpace( p ) ).Select( p => p.Replace( "\r", "" ).Replace( "\n", "" ) ).ToList();
        // With nothing to add, the queue file is never created or opened.
        if ( clean.Count == 0 ) return;

        Directory.CreateDirectory(Path.GetDirectoryName(QueueFile)!);
        // Retry briefly if the app is mid-read; this queue is rarely contended.
        for ( int attempt = 0 ; attempt < 20 ; attempt++ )
        {
            try
            {
                // The exclusive open fails with IOException while a Take holds the file, and the
                // loop retries. After 20 tries at 50 ms apart, about one second, the paths are
                // dropped.
                using var stream = new FileStream(QueueFile, FileMode.Append, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream);
                foreach ( var p in clean ) writer.WriteLine(p);
                return;
            }
            catch ( IOException ) { Thread.Sleep(50); }
        }
    }

    /// <summary>Takes and clears the queued paths. Returns nothing if another peer holds the lock.</summary>
    private static List<string> TakeFrom(string QueueFile)
    {
        for ( int attempt = 0 ; attempt < 20 ; attempt++ )
        {
            try
            {
                if ( !File.Exists(QueueFile) ) return new List<string>();
                string[] paths;
                // Reading through the same handle that locks the file stops a writer slipping in between.
                using ( var stream = new FileStream(QueueFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None) )
                using ( var reader = new StreamReader(stream) )
                {
                    // TrimEntries removes the CR that WriteLine adds on Windows.
                    // RemoveEmptyEntries drops blank lines.
                    paths = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // Truncating under the lock means these paths cannot be returned twice, even
                    // if the delete below fails.
                    stream.SetLength(0);
                }
                try { File.Delete(QueueFile); } catch ( IOException ) { }
                // Windows paths ignore case, so "C:\A.txt" and "c:\a.txt" count as one entry.
                return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch ( IOException ) { Thread.Sleep(50); }
        }
        // When every try fails, the paths stay in the file for the next signal.
        return new List<string>();
    }
}
