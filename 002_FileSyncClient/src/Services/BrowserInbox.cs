using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace FileSyncClient.Services;

/// <summary>Things the browser extension has put aside to send to the phone, one folder per item.</summary>
public static class BrowserInbox
{
    /// <summary>How the browser's own code finds this apart from anyone else's.</summary>
    public const string HostName = "com.filesync.sendtophone";

    /// <summary>The extension's ID, always allowed to connect alongside the store listing's IDs.</summary>
    public const string ExtensionId = "jkfmhpcceiofopdnadppgcidbjdgdjpl";

    /// <summary>Where the extension lives now it's on the store.</summary>
    public const string ExtensionStoreUrl = "https://chromewebstore.google.com/detail/welvalio-filesync-send-to-phon/fifmbdccgoacibadaomconcpaijblaao";
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync");

    private static readonly string[] BrowserKeys =
    {
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts",
    };
    private static readonly string[] StoreExtensionIds = { "fifmbdccgoacibadaomconcpaijblaao" };

    public static string Dir => Path.Combine(DataDir, "browser-inbox");

    /// <summary>Puts a real file in its own folder, so it can be handed along
    /// without, say, two files called readme.txt landing on the phone at once.</summary>
    public static BrowserItem AddFile(string source, string name)
    {
        var holder = Path.Combine(Dir, "clip-" + Guid.NewGuid().ToString("N"));
        // The name is checked before the folder exists, so a bad name throws without leaving an
        // empty folder behind.
        var path = PathIn(holder, name);
        // This also creates Dir and DataDir if they are missing.
        Directory.CreateDirectory(holder);
        File.Copy(source, path, overwrite: true);
        return new("file", null, null, path, name);
    }

    /// <summary>A picture the extension sent in as bytes rather than as a path on this machine.
    /// It is written to its own folder and from here on is a file like any other.</summary>
    public static BrowserItem AddPicture(Stream picture, string name)
    {
        var holder = Path.Combine(Dir, "clip-" + Guid.NewGuid().ToString("N"));
        var path = PathIn(holder, name);
        Directory.CreateDirectory(holder);
        using (var f = File.Create(path))
            picture.CopyTo(f);
        return new("file", null, null, path, name);
    }

    /// <summary>The path of a file called <paramref name="name"/> directly inside <paramref name="holder"/>.</summary>
    private static string PathIn(string holder, string name)
    {
        var path = Path.GetFullPath(Path.Combine(holder, name));
        // GetFullPath resolves "..", and the check then requires the parent to be the holder
        // itself, so "..\a.txt", "sub\a.txt", a rooted path or an empty name all throw. The
        // comparison ignores case, as Windows paths do.
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(holder), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The name must be a plain file name.", nameof(name));
        return path;
    }

    /// <summary>
    /// What the extension's host has put aside since the last look, each once. An item's folder
    /// holds item.json (kind, text, title, name) and, for a file, the file under that name; the
    /// folder stays until Done. The app's own clip- folders are handed along directly, not taken here.
    /// </summary>
    public static List<BrowserItem> Take()
    {
        var items = new List<BrowserItem>();
        if (!Directory.Exists(Dir)) return items;
        foreach (var dir in Directory.GetDirectories(Dir).Order(StringComparer.Ordinal))
        {
            var json = Path.Combine(dir, "item.json");
            if (Path.GetFileName(dir).StartsWith("clip-") || !File.Exists(json)) continue;
            try
            {
                var item = JsonSerializer.Deserialize<BrowserItem>(File.ReadAllText(json), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                File.Delete(json);
                if (item is null) continue;
                items.Add(item.Kind == "file" && item.Name is { } name ? item with { FilePath = PathIn(dir, name) } : item);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                AppLog.Warn("browser", $"Could not read an item from the browser: {ex.Message}");
            }
        }
        Sweep();
        return items;
    }

    public static void Done(BrowserItem item)
    {
        if (item.FilePath is null) return;
        // The whole folder goes, not just the file, since each item's folder holds only that item.
        // Items without a path have nothing on disk.
        try { Directory.Delete(Path.GetDirectoryName(item.FilePath)!, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes item folders made more than a day ago that were never finished.</summary>
    private static void Sweep()
    {
        foreach (var dir in Directory.GetDirectories(Dir))
            try
            {
                // Going by creation time, a folder made 25 hours ago is removed and one made 23
                // hours ago is kept. A folder that can't be deleted is skipped, so the others are
                // still swept.
                if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) > TimeSpan.FromDays(1))
                    Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Marker that the extension has been seen on this machine.</summary>
    private static string SeenFile => Path.Combine(DataDir, "browser-extension.json");
    private static string HiddenFile => Path.Combine(DataDir, "browser-extension-promo-hidden");

    public static bool ExtensionSeen => File.Exists(SeenFile);

    /// <summary>Whether to offer the extension at all: never in a packaged build, and not once
    /// the extension has been seen or the offer was hidden.</summary>
    public static bool PromoWanted =>
        !PackageIdentity.IsPackaged && !ExtensionSeen && !File.Exists(HiddenFile);

    public static void ShowPromoAgainOnce()
    {
        var marker = Path.Combine(DataDir, "browser-extension-store-promo-shown");
        try
        {
            // Only once: the marker says it has already been done.
            if (File.Exists(marker))
                return;
            Directory.CreateDirectory(DataDir);
            // With both markers gone, PromoWanted turns true again on unpackaged builds.
            if (File.Exists(HiddenFile)) File.Delete(HiddenFile);
            if (File.Exists(SeenFile)) File.Delete(SeenFile);
            // The marker is written last, so if a delete above fails, the next call tries again.
            File.WriteAllText(marker, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void HidePromo()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(HiddenFile, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Where the extension's files live, copied next to the app at install time.</summary>
    public static string ExtensionFolder =>
        Path.Combine(AppContext.BaseDirectory, "browser_extension");

    private static string ManifestFile =>
        Path.Combine(DataDir, "native-host", "com.filesync.sendtophone.json");

    /// <summary>Registers the native messaging host with each browser while the feature is on, and
    /// removes the registration when it isn't. The extension's own ID is allowed along with the
    /// store listing's IDs.</summary>
    public static void Apply(bool wanted)
    {
        // Packaged (Store) installs don't connect to the extension at all.
        if (PackageIdentity.IsPackaged)
            return;
        try
        {
            // The watchdog is the host the browser starts.
            var host = Path.Combine(AppContext.BaseDirectory, "FileSyncWatchdog.exe");
            // If the watchdog is not next to the app, the else branch removes any registration, so
            // browsers are never pointed at a missing host.
            if (wanted && File.Exists(host))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ManifestFile)!);
                var json = JsonSerializer.Serialize(new
                {
                    name = HostName,
                    description = "WELVALIO-FileSync: send something from the browser to your phone",
                    path = host,
                    type = "stdio",
                    allowed_origins = StoreExtensionIds.Prepend(ExtensionId).Select(id => $"chrome-extension://{id}/").ToArray(),
                }, new JsonSerializerOptions { WriteIndented = true });
                // The file is only rewritten when its content would change.
                if (!File.Exists(ManifestFile) || File.ReadAllText(ManifestFile) != json)
                    File.WriteAllText(ManifestFile, json);
                foreach (var key in BrowserKeys)
                    using (var k = Registry.CurrentUser.CreateSubKey(key + @"\" + HostName)!)
                        k.SetValue("", ManifestFile);
            }
            else
            {
                foreach (var key in BrowserKeys)
                    Registry.CurrentUser.DeleteSubKeyTree(key + @"\" + HostName, throwOnMissingSubKey: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Failures are logged and never thrown, so a locked registry or file doesn't stop the
            // caller.
            AppLog.Warn("browser", $"Could not set up the browser extension's connection: {ex.Message}");
        }
    }
}
