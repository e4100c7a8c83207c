using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services;

/// <summary>
/// Saved on the PC (%AppData%\FileSync\settings.json).
/// </summary>
public class AppSettings
{
    /// <summary>Default server — the live server.</summary>
    public const string DefaultServer = "https://filesync-server.example";
    /// <summary>The old, retired hosting address. Matched only to repoint a
    /// saved install to the right server — never a URL it will use as-is.</summary>
    private const string OldServerHost = "old-filesync-host.example";

    public string ApiBaseUrl { get; set; } = "";

    /// <summary>
    /// Server on the office network, found when none was saved or the main
    /// one is out of reach. Blank to work it out on the network — any server
    /// announces itself, so a new one on a busy network may take a while;
    /// type its address here to skip that.
    /// </summary>
    public string LocalServerUrl { get; set; } = "";

    public bool UseLocalServer { get; set; }

    /// <summary>
    /// Reach the other computers through a server we keep talking to, not a
    /// direct connection. For when the router between the two speaks UDP but
    /// won't pass it on (a Windows "NAT type: Block" on the same subnet) —
    /// the one thing neither UPnP nor hole-punching can do.
    /// </summary>
    public bool UseRelays { get; set; }

    /// <summary>Light, dark, or follow Windows.</summary>
    public string Theme { get; set; } = AppTheme.Follow;

    /// <summary>All photo folders: PhotosFolder plus any extras.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> AllPhotoFolders =>
    [
        PhotosFolder,
        .. ExtraPhotoFolders,
    ];

    /// <summary>
    /// A backup folder on the same drive as the photos is no real backup —
    /// if that drive fails, both go. For the status
    /// screen to show the moment the warning turns true.
    /// </summary>
    public string? BackupSameDriveWarning()
    {
        // Space folders are counted as photo folders too, so a backup on the same drive as any
        // space also raises the warning.
        var photos = AllPhotoFolders.Concat(SpaceFolders()).ToList();
        // The backup list is copied up front, and the loop walks that copy.
        foreach (var backup in BackupFolders.ToList())
        {
            var backupDrive = DriveOf(backup);
            // A backup path with no resolvable root is skipped, so it can never raise the warning.
            if (backupDrive == "") continue;
            // Roots compare case-insensitively. For example, backup D:\Copies and photos d:\Pics
            // both give D:\, so the message names drive "D:".
            var shared = photos.FirstOrDefault(f =>
                string.Equals(DriveOf(f), backupDrive, StringComparison.OrdinalIgnoreCase));
            if (shared != null)
                return $"A backup folder ({backup}) is on the same drive ({backupDrive.TrimEnd('\\')}) " +
                       $"as your photos ({shared}). If that drive fails, you could lose both the photos " +
                       $"and their backup.";
        }
        // Null means no warning, which is also the result when there are no backup folders.
        return null;
    }

    public string DeviceName { get; set; } = Environment.MachineName;

    public string UserName { get; set; } = "";

    /// <summary>Phone this PC belongs to.</summary>
    public long UserId { get; set; }

    /// <summary>First-run setup finished.</summary>
    public bool SetupDone { get; set; }

    /// <summary>
    /// The setup step to come back to if it's interrupted — sign-in sends to
    /// an authenticator app, so the page can be away a while, and an
    /// unplug mustn't take the place with it.
    /// </summary>
    public int SetupStep { get; set; }

    /// <summary>Where photos land. Usually Pictures\FileSync\Photos.</summary>
    public string PhotosFolder { get; set; } = DefaultFolder("Photos");

    /// <summary>Extra photo folders — plus Linux shares, as drive.kind:path.</summary>
    public List<string> ExtraPhotoFolders { get; set; } = new();


    /// <summary>Areas backed up to another place — on this PC or on a phone plugged in.</summary>
    public List<string> BackupFolders { get; set; } = new();

    /// <summary>
    /// Named space folders. Each space is one folder the
    /// user chose — a camera's, a client's, a project's — and lives under
    /// Photos\{device}\ so the phone can group it under that device.
    /// </summary>
    public List<SpaceFolder> Spaces { get; set; } = new();

    /// <summary>
    /// This lock is per instance and guards only the Spaces list. The other properties are not
    /// covered by it.
    /// </summary>
    readonly object _spaceLock = new();

    /// <summary>
    /// The photo folder for a named space, creating (and remembering) one
    /// the first time a device names a space we don't know.
    /// </summary>
    public string GetOrCreateSpace(string deviceFolder, string album)
    {
        // The key is "Canon / Holiday" when a device folder is given, or just "Holiday" when it is
        // not. Lookups ignore case.
        var name = string.IsNullOrEmpty(deviceFolder) ? album : $"{deviceFolder} / {album}";
        // Holding the lock means two devices naming the same new space at once get one entry, not
        // two.
        lock (_spaceLock)
        {
            var existing = Spaces.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Folder;
            // Each path segment is cleaned separately. For example, PhotosFolder\Canon\Holiday.
            var folder = string.IsNullOrEmpty(deviceFolder)
                ? Path.Combine(PhotosFolder, SafeFolderName(album))
                : Path.Combine(PhotosFolder, SafeFolderName(deviceFolder), SafeFolderName(album));
            Spaces.Add(new SpaceFolder { Name = name, Folder = folder });
            // Save takes the static save lock while this instance's space lock is still held. The
            // new space reaches disk before its folder is returned.
            Save();
            return folder;
        }
    }

    /// <summary>
    /// A consistent copy of the spaces — the Spaces listed every minute, and
    /// a timer reading the live list while another thread renames a space.
    /// </summary>
    public List<SpaceFolder> SpacesSnapshot()
    {
        // Each entry is copied, so callers never hold the live objects that SetSpaceFolder and
        // RebaseSpaces change in place.
        lock (_spaceLock) return [.. Spaces.Select(s => new SpaceFolder { Name = s.Name, Folder = s.Folder })];
    }

    /// The live space folders as a snapshot — who else writes into each one.
    public List<string> SpaceFolders()
    {
        lock (_spaceLock) return [.. Spaces.Select(s => s.Folder)];
    }

    /// <summary>
    /// Move an existing space's folder (the user picked one in the window).
    /// After which the usual import/import-older work runs against the new
    /// place — nothing is copied and nothing deleted.
    /// </summary>
    public void SetSpaceFolder(string name, string folder)
    {
        lock (_spaceLock)
        {
            var sp = Spaces.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // An unknown name is silently ignored. This method does not Save; the change reaches
            // disk at the next Save.
            if (sp != null) sp.Folder = folder;
        }
    }

    /// <summary>
    /// The drive (root) a local path sits on, or "" for a network path (UNC)
    /// or anything we couldn't parse — UnknownFolders.cs makes the same
    /// distinction for the same reason.
    /// </summary>
    public static string DriveOf(string path)
    {
        // Relative paths are resolved against the current directory. A malformed path throws and
        // yields "", which BackupSameDriveWarning skips.
        try { return Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>Move every saved folder under <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void RebaseSpaces(string from, string to, Func<SpaceFolder, bool>? pick = null)
    {
        lock (_spaceLock)
        {
            // The trailing backslash is trimmed so "D:\Photos\" and "D:\Photos" match. Appending
            // "\\" in the prefix test keeps D:\Photos2 from counting as under D:\Photos.
            var fromFull = Path.GetFullPath(from).TrimEnd('\\');
            foreach (var s in Spaces)
            {
                var full = Path.GetFullPath(s.Folder).TrimEnd('\\');
                var under = full.Equals(fromFull, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(fromFull + "\\", StringComparison.OrdinalIgnoreCase);
                if (!under) continue;
                // A null pick moves every folder found under from.
                if (pick != null && !pick(s)) continue;
                // For example, from D:\Photos to E:\Pics moves D:\Photos\Canon\Holiday to
                // E:\Pics\Canon\Holiday. A folder equal to from becomes E:\Pics itself. Nothing is
                // saved here.
                s.Folder = Path.GetFullPath(Path.Combine(to, Path.GetRelativePath(fromFull, full)));
            }
        }
    }

    /// <summary>A folder name safe for any filesystem (no separators, reserved chars, or trailing dot).</summary>
    public static string SafeFolderName(string name)
    {
        // For example, "Jobs: A/B." drops ':' and '/', then its trailing dot, and becomes "Jobs
        // AB".
        var clean = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim().TrimEnd('.');
        // A name that is empty after cleaning becomes "Folder". Longer names are cut to 80
        // characters.
        return clean == "" ? "Folder" : (clean.Length > 80 ? clean[..80] : clean);
    }

    /// <summary>The version Windows offers — for the "update the team" check.</summary>
    public string LatestFileSyncVersion { get; set; } = "";

    /// <summary>
    /// System.Text.Json needs this parameterless constructor to deserialize.
    /// </summary>
    public AppSettings() { }

    // ---- Login ----
    public long DeviceId { get; set; }
    public string? TokenProtected { get; set; }
    public string? PrivateKeyProtected { get; set; }
    public string PublicKey { get; set; } = "";

    [JsonIgnore]
    public byte[] PrivateKeyBytes => Convert.FromBase64String(Unprotect(PrivateKeyProtected!));
    [JsonIgnore]
    public bool IsLoggedIn => DeviceId > 0 && TokenProtected != null;

    [JsonIgnore]
    public string? Token => TokenProtected == null ? null : Unprotect(TokenProtected);

    public void SetToken(string token) => TokenProtected = Protect(token);

    public void EnsureKeyPair()
    {
        // Both halves must be present to keep the pair. If either is missing, a new pair replaces
        // both. Nothing is saved here.
        if (PrivateKeyProtected != null && PublicKey != "") return;
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The public key is SubjectPublicKeyInfo DER in base64. The private key is PKCS#8 in
        // base64, DPAPI-protected on top.
        PublicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        PrivateKeyProtected = Protect(Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>
    /// Send to others: ask once whether to show it, then never unless they
    /// turn it on in Settings. Off by default.
    /// </summary>
    public bool SendToOthersMenuAsked { get; set; }
    public bool ShowSendToOthersMenu { get; set; }

    /// <summary>
    /// Open on a push instead of "Open?" for links, photos, and videos.
    /// </summary>
    public bool OpenPhotosAutomatically { get; set; }
    public bool OpenVideosAutomatically { get; set; }
    public bool OpenLinksAutomatically { get; set; }

    /// <summary>
    /// The user-wide saves of a device's own settings: the PC reads these back from the server at sign-in and
    /// whenever a change arrives, so every signed-in PC behaves the same.
    /// </summary>
    public int ShareMaxConcurrent { get; set; } = ShareGate.DefaultLimit;
    public bool BackupAlerts { get; set; } = true;
    public int BackupAlertDays { get; set; } = 3;
    public bool ShowSendToPhoneMenu { get; set; } = true;

    /// <summary>
    /// Who to wake when the main services are down. Off on the spare PC.
    /// </summary>
    public bool WakeHelper { get; set; } = true;

    /// <summary>
    /// A full or standby PC calls itself a backup system while its USB
    /// copies are down, and the phone offers to use it.
    /// </summary>
    public string PcRole { get; set; } = "";   // "main" | "backup" | ""
    public string LibraryId { get; set; } = "";   // which library this PC belongs to

    /// <summary>
    /// Doorbell ringing and air-drop reception for this PC; saved where
    /// they were changed so two PCs sharing the user-wide settings
    /// can't fight over them.
    /// </summary>
    public bool NearbyEnabled { get; set; } = true;   // hear nearby announcements & ring the device
    public bool NearbyVisible { get; set; } = true;   // appear in nearby lists
    public string NearbyName { get; set; } = "";      // blank = this PC's name; else a pet name
    public string NearbyFolder { get; set; } = "";    // AirDrop folder; blank = Downloads\FileSync (see Nearby.cs)

    /// <summary>Click tray = send clipboard; Shift+click = Open tray.</summary>
    public bool TrayClickSendsClipboard { get; set; } = true;

    /// <summary>The setup questions on the tray clipboard and on starting with Windows: asked, and the answer.</summary>
    public bool ClipboardSharingKnown { get; set; }
    public bool ClipboardSharingEnabled { get; set; }
    public bool OpenAutomaticallyKnown { get; set; }
    public bool OpenAutomaticallyEnabled { get; set; }

    /// <summary>The port phones reach this PC's local server on: LocalServer's own, not a saved copy.</summary>
    [JsonIgnore]
    public int WebPort => LocalServer.Port;

    /// <summary>Stop sending to another client's phone while one of their transfers is running.</summary>
    public bool LockPhoneTransfers { get; set; } = true;

    /// <summary>
    /// Ask for the Windows login-safe password whenever a remote send needs
    /// to open something. Only relevant when
    /// Windows accounts have passwords — per-PC because the answer depends on
    /// which machine's accounts are asked.
    /// </summary>
    public bool AskPasswordWhenOpened { get; set; }

    /// <summary>
    /// Phone number of the user a copy PC belongs to: 0 = main account, non-zero = a staff copy waiting to be
    /// approved by that user. The phone chosen at copy setup is
    /// saved together with the plan, then sent once to the server.
        /// </summary>
    public long CopyOfId { get; set; }
    public string CopyOfName { get; set; } = "";

    /// <summary>
    /// Which phone's shares this PC is working for: a Full PC copy is registered on a client's phone and
    /// drives that phone's shares while the owner's PC is away. 0 = none.
    /// </summary>
    public long PcRoleUserId { get; set; }

    /// <summary>
    /// Don't ask for the sign-in token again on this computer. Off, the
    /// token is forgotten whenever the last window closes, so the next start
    /// asks again — for shared computers.
    /// </summary>
    public bool KeepSignedIn { get; set; } = true;

    /// <summary>
    /// Let the owning phone's remote-storage session reach this copy PC.
    /// Per-PC: off, only the logged-in
    /// staff member can view this PC's storage.
    /// </summary>
    public bool RemoteAccess { get; set; } = true;

    /// <summary>
    /// Folders the user chose for each feature.
    /// Blank = the standard folder above; a chosen one may live on a disk that
    /// isn't there — everything keeps working
    /// from the saved folder, a newly chosen one is only offered when present.
    /// </summary>
    public string ChatFolder { get; set; } = DefaultFolder("Chat");
    public string DriveFolder { get; set; } = DefaultFolder("Drive");

    /// <summary>
    /// Last update check: at most one
    /// an hour across the whole fleet — a login spike on a big install is
    /// worse than the few minutes a fresher check would save.
    /// </summary>
    public DateTime LastUpdateCheckUtc { get; set; }

    /// <summary>
    /// This resolves to Documents\FileSync\&lt;name&gt;, for example Documents\FileSync\Chat.
    /// </summary>
    static string DefaultFolder(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FileSync", name);

    public static string SettingsFilePath => FilePath;

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FileSync", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null gives defaults instead of null.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
                // The server was moved; an install carrying the retired
                // default gets repointed once, straight to disk, instead of a
                // copy that cannot reach its second address failing forever.
                if (s.ApiBaseUrl.Contains(OldServerHost, StringComparison.OrdinalIgnoreCase))
                    s.ApiBaseUrl = DefaultServer;
                // Every successful load writes the file back, so properties added since it was
                // written appear with their defaults.
                try { s.Save(); } catch { /* keep the loaded settings even if the write-back fails */ }
                return s;
            }
        }
        catch { /* ignore corrupt or locked settings; start fresh */ }
        // Any read or parse failure lands here with defaults. The first Save then overwrites the
        // file that failed.
        return new AppSettings();
    }
    static readonly object _saveLock = new();

    public void Save()
    {
        // The lock is static because every instance writes the same single file.
        lock (_saveLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // The backup hook runs with the new JSON before the file is overwritten.
            SettingsBackups.BeforeWrite(FilePath, json);
            File.WriteAllText(FilePath, json);
        }
    }

    /// <summary>Forget login so user can sign in again. The role is kept unless
    /// <paramref name="forgetRole"/> is set — leave it off for a regular sign-out,
    /// where a new sign-in is expected to land on the same role afterwards.</summary>
    public void ClearLogin(bool forgetRole = false)
    {
        DeviceId = 0;
        // The key pair and PublicKey stay, so the next sign-in reuses this device's key.
        TokenProtected = null;
        UserName = "";
        UserId = 0;
        // Role fields are cleared only when asked, and before Save, so they reach disk in the same
        // write.
        if (forgetRole) ForgetRole();
        Save();
    }

    /// <summary>
    /// The role lives with the account the device belongs to, so signing into
    /// an account that came before (this server holds several, and PCs kept
    /// moving between them while that was still possible) must not put the old
    /// account's role on it — that machine once shared the main phone's files
    /// this way. The server no longer accepts such a sign-in; these are the
    /// caches.
    /// </summary>
    public void ForgetRole()
    {
        PcRole = "";
        CopyOfId = 0;
        CopyOfName = "";
        PcRoleUserId = 0;
    }

    // DPAPI-protect anything written to the disk, readable only by the
    // current Windows user.
    static string Protect(string text) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Data protected by another Windows user or on another machine throws here, and Token and
    /// PrivateKeyBytes pass that on.
    /// </summary>
    static string Unprotect(string data) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser));
}
