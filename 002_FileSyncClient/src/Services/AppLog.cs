/*
 * Appends timestamped lines to a per-user daily log file and hooks the process-wide unhandled and
 * unobserved-task exception events so failures get logged too. Start should run first: it creates
 * the folder, deletes logs older than KeepDays and writes a startup line. Info, Warn and Error all
 * go through Write, which takes the Gate lock, gets the current file from Writer and flushes after
 * each line. Writer moves to a new file when the day changes or the file reaches MaxFileBytes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FileSyncClient.Services
{
    /// <summary>
    /// Writes what the app does to a daily log file the people testing WELVALIO-FileSync can mail
    /// when something goes wrong. There is no console on this GUI build, so without this a
    /// hang or a crash leaves nothing to look at.
    /// </summary>
    public static class AppLog
    {
        /// <summary>Per-user, not machine-wide: no admin rights and no log shared between users.</summary>
        public static string Folder
            => _folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "logs");
        /// <summary>
        /// Computed once on first use of Folder and reused afterwards.
        /// </summary>
        private static string? _folder;

        /// <summary>
        /// Guards _writer, _day and _part, so lines from several threads never interleave and two
        /// threads never rotate at once.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// 5 MiB, or 5,242,880 bytes.
        /// </summary>
        private const long MaxFileBytes = 5L * 1024 * 1024;
        private const int KeepDays = 14;
        private static StreamWriter? _writer;
        private static DateTime _day;
        private static int _part;

        /// <summary>Creates the folder, removes old logs and hooks the unhandled-exception events.</summary>
        public static void Start()
        {
            // If cleanup fails, the exception is swallowed and the event hooks below are still
            // installed.
            try
            {
                Directory.CreateDirectory(Folder);
                // The pattern also matches numbered part files, so those are aged out too.
                foreach (var file in Directory.EnumerateFiles(Folder, "filesync-*.log"))
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-KeepDays))
                        File.Delete(file);
            }
            catch (Exception) { }
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Error("crash", "Unhandled exception" + (e.IsTerminating ? " (the program is closing)" : ""), e.ExceptionObject as Exception);
                Flush();
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Error("task", "A background task failed and nobody was waiting for it", e.Exception);
                // Marks the exception as observed once it has been logged here.
                e.SetObserved();
            };
            string version = typeof(AppLog).Assembly.GetName().Version?.ToString() ?? "?";
            Info("app", $"WELVALIO-FileSync {version} starting · Windows {Environment.OSVersion.Version} · .NET {Environment.Version} · {(Environment.Is64BitProcess ? "64" : "32")}-bit · args: {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}");
        }

        public static void Info(string area, string message) => Write("INFO ", area, message, null);
        public static void Warn(string area, string message, Exception? ex = null) => Write("WARN ", area, message, ex);
        public static void Error(string area, string message, Exception? ex = null) => Write("ERROR", area, message, ex);

        /// <summary>The newest log file; null when there is none or the folder cannot be read.</summary>
        public static string? LatestFile()
        {
            try { return Directory.EnumerateFiles(Folder, "filesync-*.log").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Swallows every exception, so a logging failure never reaches the caller.
        /// </summary>
        private static void Write(string level, string area, string message, Exception? ex)
        {
            try
            {
                var line = new StringBuilder()
                    .Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(" | ").Append(level).Append(" | ")
                    .Append(area.PadRight(10)).Append(" | ").Append(Clean(message));
                // Each line of the exception text is indented four spaces under the entry.
                if (ex != null) line.AppendLine().Append("    ").Append(Clean(ex.ToString()).Replace("\n", "\n    "));
                // Flushing after every line keeps the file up to date if the process dies.
                lock (Gate) { var writer = Writer(); writer.WriteLine(line.ToString()); writer.Flush(); }
            }
            catch (Exception) { }
        }

        private static string Clean(string text)
        {
            var single = text.Replace("\r", "");
            // For a 4,500-character text, this keeps the first 4,000 characters and appends " …".
            return single.Length <= 4000 ? single : single[..4000] + " …";
        }

        private static StreamWriter Writer()
        {
            var day = DateTime.Today;
            // Reuses the open writer only on the same day and while the file is under 5 MiB.
            if (_writer is not null && day == _day && _writer.BaseStream.Length < MaxFileBytes)
                return _writer;
            // A new file on the same day gets the next part number; a new day or a restart starts
            // again at 0.
            _part = _writer is not null && day == _day ? _part + 1 : 0;
            _writer?.Dispose();
            _day = day;
            Directory.CreateDirectory(Folder);
            var name = $"filesync-{day:yyyy-MM-dd}{(_part == 0 ? "" : "-" + _part)}.log";
            // Append mode adds to an existing file with that name. ReadWrite sharing lets the file
            // be opened while it is being written, and the encoding writes no byte-order mark.
            _writer = new StreamWriter(new FileStream(System.IO.Path.Combine(Folder, name),
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            return _writer;
        }

        public static void Flush() { try { lock (Gate) _writer?.Flush(); } catch (Exception) { } }
    }
}
