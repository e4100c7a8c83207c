using System.Text.Json;

namespace FileSyncClient.Services;

/// A rolling set of the user's own choices, written beside the settings file before anything can
/// change or replace them. The attic (other accounts' choices) and the setup vault each hold one
/// moment; these hold the history between them, so a setting that vanished a week ago is still
/// somewhere on this PC.
public static class SettingsBackups
{
    public const int Keep = 10;
    public static readonly TimeSpan Quiet = TimeSpan.FromHours(1);

    /// The choices a person actually made, as opposed to results that will be recomputed.
    private static readonly string[] Important =
    {
        "PhotosFolder", "ExtraPhotoFolders", "BackupFolders", "DriveFolder", "ChatFolder",
        "LibraryId", "PcRole", "DeviceId", "SetupDone", "Spaces"
    };

    public static string DirOf(string settingsFile) => Path.Combine(Path.GetDirectoryName(settingsFile)!, "backups");

    public static void BeforeWrite(string settingsFile, string newJson)
    {
        try
        {
            if (!File.Exists(settingsFile)) return;
            var old = File.ReadAllText(settingsFile);
            // A near-empty current file IS the loss this exists to undo; keep what it replaces.
            if (old.Length < Keep || old == newJson) return;

            var dir = DirOf(settingsFile);
            var backups = Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles("settings-*.json").OrderBy(f => f.Name, StringComparer.Ordinal).ToList()
                : new List<FileInfo>();
            var last = backups.LastOrDefault();
            // Raw JSON text is compared, so a reformatted value counts as a change. Malformed JSON
            // throws and no backup is written.
            var changedInPlace = Signature(old) != Signature(newJson);
            // With no backup yet, only a change to an Important field starts the history.
            var settled = last is not null && DateTime.UtcNow - last.LastWriteTimeUtc >= Quiet;
            if (!changedInPlace && !settled) return;
            // Identical to the newest backup means nothing new to keep.
            if (last is not null && File.ReadAllText(last.FullName) == old) return;

            Directory.CreateDirectory(dir);
            // The name's timestamp has a fixed width down to milliseconds, so ordinal name order
            // is time order for sorting and pruning.
            File.WriteAllText(Path.Combine(dir, $"settings-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.json"), old);

            backups = new DirectoryInfo(dir).GetFiles("settings-*.json").OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
            // The oldest are deleted until only Keep remain. A file that cannot be deleted stays
            // until a later write.
            foreach (var extra in backups.Take(Math.Max(0, backups.Count - Keep)))
                try { extra.Delete(); } catch (IOException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public static List<FileInfo> List(string settingsFile)
    {
        var dir = DirOf(settingsFile);
        if (!Directory.Exists(dir)) return new List<FileInfo>();
        // Newest first.
        return new DirectoryInfo(dir).GetFiles("settings-*.json").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList();
    }

    private static string Signature(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var parts = Important.Select(name =>
            doc.RootElement.TryGetProperty(name, out var v) ? v.GetRawText() : "");
        return string.Join("|", parts);
    }
}
