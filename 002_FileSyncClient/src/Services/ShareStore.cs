using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>A photo or video shared out on a link.</summary>
public sealed record ShareItem(string Hash, string Name, string Taken, string Type, long Size,
    bool Pending = false, string? DrivePath = null);

/// <summary>A record of a share link, which photos it shows, and who can reach it.</summary>
public sealed class ShareRecord
{
    public string Id { get; set; } = "";          // public part of the address
    public long UserId { get; set; }         // the account that made this link
    public string TokenHash { get; set; } = "";   // no one can guess the token from this
    public string? TokenSealed { get; set; }      // the token encrypted by the keystore, so it can be copied again
    public long CreatedByDevice { get; set; }     // the phone that sent it, so the owner can take it back
    public string CreatedByName { get; set; } = "";
    public string? PassSalt { get; set; }    // only set when a passcode is required
    public string? PassHash { get; set; }    // PBKDF2 hash of the passcode
    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public bool AllowDownload { get; set; }       // false: download and save are not offered at all
    public bool StripLocation { get; set; } = true; // remove the place a photo was taken
    public List<ShareItem> Items { get; set; } = new();
    // "photos" shows the chosen list, "folder" pulls the contents of a folder on the PC.
    public string Kind { get; set; } = "photos";
    public string? FolderPath { get; set; }       // an absolute folder on the PC
    public string? FolderName { get; set; }
    // When the folder was added from a backup drive, this is the drive's root, so the
    // link can be followed when the drive is plugged in again under a different letter.
    public string? RootPath { get; set; }
    public bool IsFolder => Kind == "folder";
    public bool Revoked { get; set; }
    // True for a copy taken over from the server's list rather than made on this computer.
    public bool Replicated { get; set; }
    // Whether anyone opened it, and when, so the owner can tell a live link from a forgotten one.
    public int Views { get; set; }
    public DateTime? LastViewUtc { get; set; }
    public bool HasPasscode => !string.IsNullOrEmpty(PassHash);
    public bool IsActive => !Revoked && ExpiresUtc > DateTime.UtcNow;
    // How many wrong passcodes in a row, and until when this link is locked.
    public int Fails { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
}

/// <summary>
/// Share links. The link itself is a random id plus a long random token, so it can't be guessed,
/// and the token is only ever kept here as a hash.
/// </summary>
public sealed class ShareStore
{
    private readonly string _path;
    private readonly Func<string, string>? _seal, _unseal;
    private readonly object _lock = new();
    private List<ShareRecord> _all = new();
    private bool _loadFailed;
    public ShareStore(string path, Func<string, string>? seal = null, Func<string, string>? unseal = null)
    {
        // Purge runs straight after loading, so links past their keep time are dropped, and the
        // file rewritten, before any caller sees them.
        _path = path; _seal = seal; _unseal = unseal; Load(); Purge();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
                _all = JsonSerializer.Deserialize<List<ShareRecord>>(File.ReadAllText(_path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The list in memory stays empty after this, and Save leaves the file on disk as it is
            // so the links in it are not lost.
            AppLog.Warn("share", "Could not read the list of share links (they are not available until it is repaired): " + ex.Message);
            _all = new();
            _loadFailed = true;
        }
    }
    private void Save()
    {
        if (_loadFailed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a side file and moving it over the old one means a crash mid-write leaves
            // the previous list whole.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_all, Json));
            File.Move(tmp, _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Warn("share", "Could not save the list of share links: " + ex.Message); }
    }

    public event Action? Created;

    /// <summary>
    /// Gives 64 lowercase hex characters. Stored TokenHash values are compared as exact strings, so
    /// the case must stay as it is.
    /// </summary>
    private static string Sha(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// 100,000 rounds of PBKDF2-SHA256 giving 32 bytes, stored as 64 uppercase hex characters.
    /// Changing the rounds, length or case makes every stored passcode fail.
    /// </summary>
    private static string PassHashOf(string passcode, byte[] salt)
        => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passcode), salt, 100_000, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Returns false when the lengths differ. For equal lengths the time taken doesn't depend on
    /// where the strings first differ.
    /// </summary>
    private static bool Same(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Makes a link and returns its record together with the token.</summary>
    public (ShareRecord record, string token) Create(long userId, IEnumerable<ShareItem> items,
        TimeSpan life, bool allowDownload, bool stripLocation, string? passcode, long deviceId = 0, string deviceName = "")
    {
        // Both ends are allowed: exactly one minute and exactly MaxLife pass.
        if (life < TimeSpan.FromMinutes(1) || life > MaxLife)
            throw new ArgumentException("A link lasts between a minute and 30 days.");
        // Duplicate hashes keep only their first entry, in the order first seen. The 500 limit
        // counts photos after this step.
        var list = items.GroupBy(i => i.Hash).Select(g => g.First()).ToList();
        if (list.Count == 0) throw new ArgumentException("Choose at least one photo.");
        if (list.Count > 500) throw new ArgumentException("A link can show up to 500 photos.");

        // 16 random bytes are 24 Base64 characters ending in "==". Made URL-safe and trimmed, that
        // leaves 22 characters.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var rec = new ShareRecord
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            UserId = userId,
            TokenHash = Sha(token),
            TokenSealed = _seal?.Invoke(token),
            CreatedByDevice = deviceId,
            CreatedByName = deviceName,
            CreatedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow + life,
            AllowDownload = allowDownload,
            StripLocation = stripLocation,
            Items = list
        };
        if (!string.IsNullOrEmpty(passcode))
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            rec.PassSalt = Convert.ToHexString(salt);
            rec.PassHash = PassHashOf(passcode, salt);
        }
        // The add and the file write happen under one lock, so two creations can't write the file
        // at the same moment.
        lock (_lock)
        {
            _all.Add(rec);
            Save();
        }
        // Raised after the lock is released, so handlers don't hold up other callers.
        Created?.Invoke();
        return (rec, token);
    }

    /// <summary>Makes a link that shows what is in a folder, and keeps showing it as things
    /// are added or removed, with no need to share again.</summary>
    public (ShareRecord record, string token) CreateFolder(long userId, string folderPath, string folderName,
        TimeSpan life, string? passcode, long deviceId = 0, string deviceName = "",
        bool stripLocation = true, string? rootPath = null)
    {
        if (life < TimeSpan.FromMinutes(1) || life > MaxLife)
            throw new ArgumentException("A link lasts between a minute and 30 days.");
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var rec = new ShareRecord
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            UserId = userId,
            TokenHash = Sha(token),
            TokenSealed = _seal?.Invoke(token),
            CreatedByDevice = deviceId,
            CreatedByName = deviceName,
            CreatedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow + life,
            AllowDownload = true,
            StripLocation = stripLocation,
            Kind = "folder",
            FolderPath = folderPath,
            FolderName = folderName,
            RootPath = rootPath,
        };
        if (!string.IsNullOrEmpty(passcode))
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            rec.PassSalt = Convert.ToHexString(salt);
            rec.PassHash = PassHashOf(passcode, salt);
        }
        lock (_lock) { _all.Add(rec); Save(); }
        Created?.Invoke();
        return (rec, token);
    }

    /// <summary>Failed tries on one link, token or passcode, before it has to wait.</summary>
    public const int MaxFails = 8;
    /// <summary>
    /// Static, so a change applies to every store in the process.
    /// </summary>
    public static TimeSpan LockTime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Checks the id + token, and the passcode if the link needs one. The passcode is
    /// counted here too, so a link with a short passcode can't be worked through by trying them.</summary>
    public ShareAccess Authenticate(string id, string token, string? passcode, out ShareRecord? record)
    {
        record = null;
        lock (_lock)
        {
            var rec = _all.FirstOrDefault(x => x.Id == id);
            // Unknown, expired and revoked links all give Gone and are not counted as failed
            // tries.
            if (rec == null || !rec.IsActive) return ShareAccess.Gone;
            // Checked before the token, so while locked even the right token and passcode get
            // TooManyTries.
            if (rec.LockedUntilUtc is { } until && until > DateTime.UtcNow) return ShareAccess.TooManyTries;

            // A null token is hashed as "". Only hashes are compared, so the stored hash is never
            // turned back into a token.
            var result = Same(Sha(token ?? ""), rec.TokenHash) ? ShareAccess.Granted : ShareAccess.Denied;
            if (result == ShareAccess.Granted && rec.HasPasscode)
            {
                // A missing passcode is not counted as a failure, so the page can ask for one
                // without using up tries.
                if (string.IsNullOrEmpty(passcode)) return ShareAccess.PasscodeNeeded;
                var salt = Convert.FromHexString(rec.PassSalt!);
                if (!Same(PassHashOf(passcode, salt), rec.PassHash!)) result = ShareAccess.WrongPasscode;
            }
            if (result != ShareAccess.Granted)
            {
                // Wrong tokens and wrong passcodes share one counter. The eighth failure locks the
                // link for LockTime and resets the counter, so each later lock needs another eight
                // failures.
                if (++rec.Fails >= MaxFails)
                { rec.LockedUntilUtc = DateTime.UtcNow + LockTime; rec.Fails = 0; }
                Save();
                return result;
            }
            // The reset is not saved here. It reaches the file with the next Save.
            rec.Fails = 0;
            record = rec;
            return ShareAccess.Granted;
        }
    }

    /// <summary>Takes the token out of its keystore envelope, or null if it can't be opened.</summary>
    public string? RevealToken(ShareRecord record)
        => string.IsNullOrEmpty(record.TokenSealed) ? null : _unseal?.Invoke(record.TokenSealed);

    /// <summary>Counts a visit, for the Links list, and stamps when it happened.</summary>
    public void RecordView(string id)
    {
        lock (_lock)
        {
            var rec = _all.FirstOrDefault(x => x.Id == id);
            if (rec == null) return;
            // Every view rewrites the whole file.
            rec.Views++; rec.LastViewUtc = DateTime.UtcNow; Save();
        }
    }

    public ShareRecord? Get(string id)
    {
        lock (_lock) return _all.FirstOrDefault(x => x.Id == id && x.IsActive);
    }

    public bool Revoke(string id, long userId)
    {
        lock (_lock)
        {
            // Only the owner can revoke. Someone else's id gives false, the same as an unknown
            // one.
            var rec = _all.FirstOrDefault(x => x.Id == id && x.UserId == userId);
            if (rec == null) return false;
            rec.Revoked = true; Save();
            return true;
        }
    }

    /// <summary>Days an expired link is still kept and listed before it is dropped.</summary>
    public const int ExpiredKeepDays = 30;

    /// <summary>Every link a person has made that hasn't been taken back, showing the live one
    /// and the expired one alike so they can be told apart rather than only seeing what still
    /// works. Expired ones are listed for <see cref="ExpiredKeepDays"/>.</summary>
    public List<ShareRecord> ListAllFor(long userId)
    {
        // Keeps links that expired less than ExpiredKeepDays ago, e.g. on day 31 a link that
        // expired on day 2 has dropped out.
        var since = DateTime.UtcNow.AddDays(-ExpiredKeepDays);
        lock (_lock) return _all.Where(x => x.UserId == userId && !x.Revoked && x.ExpiresUtc > since)
            .OrderByDescending(x => x.CreatedUtc).ToList();
    }

    /// <summary>Only the links that are still working.</summary>
    public List<ShareRecord> ListFor(long userId)
    { lock (_lock) return _all.Where(x => x.UserId == userId && x.IsActive)
            .OrderByDescending(x => x.CreatedUtc).ToList(); }

    /// <summary>Every local link that isn't already live on the server, so the server can
    /// carry on serving it while this PC is off.</summary>
    public List<ShareRecord> ExportForReplica()
    {
        // Links with a RootPath stay on this PC only. Clone leaves out the sealed token, so the
        // token envelope is never sent up.
        lock (_lock)
            return _all.Where(x => !x.Replicated && !x.Revoked && x.IsActive
                                     && x.RootPath == null)
                       .Select(x => Clone(x, false, null)).ToList();
    }

    /// <summary>Links the server is holding on this PC's behalf right now.</summary>
    public List<string> ReplicatedIds()
    {
        lock (_lock) return _all.Where(x => x.Replicated && !x.Revoked && x.IsActive).Select(x => x.Id).ToList();
    }

    /// <summary>A short fingerprint of the links that would be sent up, so a change in the
    /// list can be told from the last one sent.</summary>
    public string ReplicaRevision()
    {
        lock (_lock)
        {
            // Must use the same filter as ExportForReplica. Only ids and expiry times go in, so
            // changes elsewhere in a record leave the revision unchanged. It is "" when nothing
            // would be sent.
            var keys = _all.Where(x => !x.Replicated && !x.Revoked && x.IsActive && x.RootPath == null)
                           .Select(x => x.Id + x.ExpiresUtc.Ticks).OrderBy(x => x, StringComparer.Ordinal).ToList();
            return keys.Count == 0 ? "" : Sha(string.Join("|", keys)).Substring(0, 16);
        }
    }

    /// <summary>
    /// Takes the server's own link list and brings this PC to match it, so that when
    /// the PC is unplugged what it works on as a fallback is exactly what the server
    /// is serving, with the same date for every recipient.
    /// </summary>
    public int ImportFromMain(IEnumerable<ShareRecord> fromMain)
    {
        // Ids must be 32 characters, the length Create makes from 16 bytes in hex. A repeated id
        // in the incoming list makes ToDictionary throw before anything here changes.
        var incoming = fromMain.Where(x => x.Id.Length == 32 && !x.Revoked).ToDictionary(x => x.Id, x => x);
        lock (_lock)
        {
            int changed = 0;
            // Links the main has already removed are removed here too.
            changed += _all.RemoveAll(x => x.Replicated && !incoming.ContainsKey(x.Id));

            foreach (var (id, r) in incoming)
            {
                var local = _all.FirstOrDefault(x => x.Id == id);
                if (local is { Replicated: false }) continue;   // the user's own link; never overwritten
                var copy = Clone(r, replicated: true, sealedToken: null);
                if (local != null)
                {
                    // View counts and lockout state are kept from the local copy, so a sync
                    // neither resets them nor undoes a lock.
                    copy.Views = local.Views; copy.LastViewUtc = local.LastViewUtc;
                    copy.Fails = local.Fails; copy.LockedUntilUtc = local.LockedUntilUtc;
                    _all.Remove(local);
                }
                // Every incoming link counts as a change even if nothing in it differs, so the
                // file is saved on every sync that carries any links.
                _all.Add(copy); changed++;
            }
            if (changed > 0) Save();
            return changed;
        }
    }

    /// <summary>
    /// RootPath, Fails and LockedUntilUtc are not copied. Items gets a new list holding the same
    /// item records.
    /// </summary>
    private static ShareRecord Clone(ShareRecord r, bool replicated, string? sealedToken) => new()
    {
        Id = r.Id, UserId = r.UserId, TokenHash = r.TokenHash, TokenSealed = sealedToken,
        CreatedByDevice = r.CreatedByDevice, CreatedByName = r.CreatedByName,
        PassSalt = r.PassSalt, PassHash = r.PassHash,
        CreatedUtc = r.CreatedUtc, ExpiresUtc = r.ExpiresUtc, AllowDownload = r.AllowDownload,
        StripLocation = r.StripLocation, Items = r.Items.ToList(),
        Kind = r.Kind, FolderPath = r.FolderPath, FolderName = r.FolderName,
        Revoked = r.Revoked, Replicated = replicated, Views = r.Views, LastViewUtc = r.LastViewUtc,
    };

    /// <summary>Drops links that are expired or taken back, so the file doesn't grow forever.
    /// Expired ones are kept for 30 days, ones taken back for a day.</summary>
    public void Purge()
    {
        lock (_lock)
        {
            int n = _all.Count;
            var limit = DateTime.UtcNow.AddDays(-1);
            _all.RemoveAll(x => !x.Revoked && x.ExpiresUtc < DateTime.UtcNow.AddDays(-ExpiredKeepDays));
            // A revoked link goes once either its expiry or its creation is more than a day past.
            _all.RemoveAll(x => x.Revoked && (x.ExpiresUtc < limit || x.CreatedUtc < limit));
            if (_all.Count != n) Save();
        }
    }

    public static readonly TimeSpan MaxLife = TimeSpan.FromDays(30);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
