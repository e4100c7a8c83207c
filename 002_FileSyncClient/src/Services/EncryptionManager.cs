using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileSyncClient.Services;

public sealed class EncryptionManager : IEncryptionKeys
{
    private readonly object _lock = new();
    private readonly Dictionary<long, byte[]> _keys = new();
    private readonly Dictionary<long, DateTime> _unlockedUntil = new();
    private string _lastSyncError;
    private Dictionary<long, UserState> _users = new();
    private readonly Dictionary<long, ConversionStatus> _status = new();
    private readonly HashSet<long> _running = new();
    private readonly string _file;
    private readonly bool _loadFailed;
    private readonly string _dir;
    private sealed record UserState(
        bool Enabled, bool OthersApplied = false, bool PhoneUnlock = false,
        string KeyProtected = null, bool Offline = false);
    private readonly Func<long> _pcAccount;

    /// How long a key handed over from a phone stays usable.
    public static TimeSpan PhoneUnlockTtl { get; set; } = TimeSpan.FromMinutes(20);

    public event Action Changed;

    public EncryptionManager(string dataDir, Func<long> pcAccount = null)
    {
        _dir = dataDir;
        _file = Path.Combine(dataDir, "encryption.json");
        _pcAccount = pcAccount ?? (() => 0);
        try
        {
            // An unreadable or corrupt file leaves no accounts. The next Save overwrites a corrupt
            // one; one that cannot be read right now is not written over.
            if (File.Exists(_file))
                _users = JsonSerializer.Deserialize<Dictionary<long, UserState>>(File.ReadAllText(_file)) ?? new();
        }
        catch (JsonException) { }
        catch (IOException) { _loadFailed = true; }

        // Read the old format, where the key itself was wrapped and stored
        // here. The key no longer lives on disk, so unwrap it once, remember
        // it in memory, and write the file again without it.
        bool migrated = false;
        foreach (var (id, u) in _users.ToList())
        {
            if (u.KeyProtected == null) continue;
            try { _keys[id] = ProtectedData.Unprotect(Convert.FromBase64String(u.KeyProtected), null, DataProtectionScope.CurrentUser); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
            // The old wrapped key is cleared even when it could not be opened, so the file is
            // rewritten without it and it is never tried again.
            _users[id] = u with { KeyProtected = null };
            migrated = true;
        }
        // Open the keys that were switched on in offline mode. This is what
        // makes a restart keep your photos readable with no internet at all.
        foreach (var (id, u) in _users)
        {
            // Phone-unlock accounts are never opened from the vault, so a restart always needs a
            // fresh unlock. Keys already taken from the old format are not replaced.
            if (!u.Offline || u.PhoneUnlock || _keys.ContainsKey(id)) continue;
            var k = OfflineKeyVault.Unseal(_dir, id);
            if (k != null) _keys[id] = k;
            else if (u.Enabled) AppLog.Warn("encryption",
                $"Offline mode is on for account {id} but its saved key cannot be opened on " +
                "this PC; the key will come from the website.");
        }
        if (migrated) { Save(); AppLog.Info("encryption", "Encryption keys are no longer stored on this PC's disk; they are kept in memory only."); }
    }

    /// The key for the account that owns this PC folder, or null if that
    /// account's photos are not encrypted (or it has not been set up yet).
    public byte[] KeyForOwner(string ownerFolder)
    {
        var user = TrustedPhones.UserOfFolder(ownerFolder);
        return user == null ? null : KeyForUser(user);
    }

    /// The account a folder's photos belong to, for other people's phones.
    public long? UserIdForOwner(string ownerFolder) => TrustedPhones.UserOfFolder(ownerFolder);

    /// Whether photos that arrive from this phone should be encrypted, too.
    /// Only the account that lives on this PC decides that.
    public bool EncryptNewFor(string ownerFolder)
    {
        var user = TrustedPhones.UserOfFolder(ownerFolder);
        return user != null && IsEnabledFor(user.Value);
    }

    /// The key for one account, or null if we do not have it (yet, or ever).
    /// A key that was entered from an authenticator app, and a key that was
    /// switched on in offline mode, both stay that way until the app closes.
    /// A normal key fetched from the website is marked offline only while
    /// this PC has not been able to reach the website.
    public byte[] KeyForUser(long? userId)
    {
        if (userId == null) return null;
        lock (_lock)
        {
            if (!_keys.TryGetValue(userId.Value, out var key)) return null;
            // Phone-unlock keys expire lazily here. A missing expiry counts as expired, and an
            // expired key is wiped before null is returned.
            if (_users.TryGetValue(userId.Value, out var u) && u.PhoneUnlock &&
                (!_unlockedUntil.TryGetValue(userId.Value, out var until) || until < DateTime.UtcNow))
            {
                Forget(userId.Value);
                return null;
            }
            return (byte[])key.Clone();
        }
    }

    private void Forget(long userId)
    {
        // Zeroes the array in place, including one stored by UnlockFromPhone, which is the
        // caller's own array.
        if (_keys.Remove(userId, out var key)) CryptographicOperations.ZeroMemory(key);
        _unlockedUntil.Remove(userId);
    }

    /// <summary>
    /// Reading the key may also wipe an expired phone-unlock key.
    /// </summary>
    public bool IsLocked(long userId) => IsEnabledFor(userId) && KeyForUser(userId) == null;

    /// OneDrive is always the grandfathered location (see FolderAccount), so
    /// this is the same as checking the account whose photos it holds.
    public bool DriveLocked()
    {
        var me = _pcAccount();
        // With no PC account configured, _pcAccount returns 0 and the drive never counts as
        // locked.
        return me > 0 && IsLocked(me);
    }

    /// The keys on hand to decrypt OneDrive files with, this PC's own first.
    public DbKeyChoice DbKeys()
    {
        var owner = _pcAccount();
        List<long> ids;
        lock (_lock) ids = _users.Keys.ToList();
        // Own account first, then ascending ids. Accounts without a usable key are dropped.
        var keys = ids.OrderBy(id => id == owner ? 0 : 1).ThenBy(id => id)
            .Select(id => KeyForUser(id)).OfType<byte[]>().ToList();
        // AnyEnabled lets callers tell "no keys held" apart from "nothing is encrypted".
        return new(keys, AnyEnabled());
    }

    /// Whether any account at all has encryption switched on, whether or not
    /// this PC happens to hold the key right now.
    public bool AnyEnabled()
    {
        lock (_lock)
            return _users.Values.Any(u => u.Enabled);
    }

    /// The key a catalogue's metadata should be encrypted with, and which
    /// account's key it is. Any enabled account whose key this PC holds can
    /// open the catalogues, and tries this PC's own account first so that
    /// someone else cannot switch the folder's encryption off.
    public (byte[] Key, long UserId)? KeyForMetadata()
    {
        var owner = _pcAccount();
        List<long> ids;
        lock (_lock)
            ids = _users.Where(u => u.Value.Enabled).Select(u => u.Key).ToList();
        foreach (var id in ids.OrderBy(id => id == owner ? 0 : 1))
        {
            var key = KeyForUser(id);
            if (key != null) return (key, id);
        }
        return null;
    }

    public bool UsesPhoneUnlock(long userId)
    {
        lock (_lock) return _users.TryGetValue(userId, out var u) && u.PhoneUnlock;
    }

    /// Takes the key from the open app. Returns an error message if it is not
    /// for this account or does not match the key this PC already knows.
    public string UnlockFromPhone(long userId, byte[] key)
    {
        // Only 32-byte keys are accepted.
        if (key.Length != 32) return "That is not a valid key.";
        lock (_lock)
        {
            if (!_users.TryGetValue(userId, out var u) || !u.PhoneUnlock)
                return "Phone unlock is not switched on for this account.";
            // A key is accepted unchecked when none is held. Otherwise it must equal the held one,
            // compared in constant time.
            if (_keys.TryGetValue(userId, out var have) && !CryptographicOperations.FixedTimeEquals(have, key))
                return "That key does not match the one this PC knows.";
            _keys[userId] = key;
            _unlockedUntil[userId] = DateTime.UtcNow + PhoneUnlockTtl;
        }
        Changed?.Invoke();
        return null;
    }

    public void ExpireKeys()
    {
        lock (_lock)
            foreach (var id in _keys.Keys.ToList())
                if (_users.TryGetValue(id, out var u) && u.PhoneUnlock
                    && (!_unlockedUntil.TryGetValue(id, out var until) || until < DateTime.UtcNow))
                    Forget(id);
    }

    /// How another device asks for a photo's account key - see PhotoSendParams.
    public Func<long?, byte[]> Resolver => owner => KeyForUser(owner);

    /// The key new files on this PC's OneDrive are written with, and whose
    /// account it is (null = store them in plain text). The account that lives
    /// on this PC is the one whose key can be held without an authenticator
    /// prompt, which is what a drive push has to use.
    public (byte[] Key, long UserId)? KeyForNewDriveFile()
    {
        var me = _pcAccount();
        if (me <= 0 || !IsEnabledFor(me)) return null;
        var key = KeyForUser(me);
        return key == null ? null : (key, me);
    }

    /// The account whose key should encrypt a chat file this PC is writing.
    public (byte[] Key, long UserId)? KeyForNewChatFile(long senderUser)
    {
        if (!IsEnabledFor(senderUser)) return null;
        var key = KeyForUser(senderUser);
        return key == null ? null : (key, senderUser);
    }

    public bool IsEnabledFor(long userId)
    { lock (_lock) return _users.TryGetValue(userId, out var u) && u.Enabled; }

    public bool HasKeyFor(long userId) => KeyForUser(userId) != null;

    /// Photos of the account that still have to be encrypted (or decrypted),
    /// or the chat still to be transferred.
    public int PendingFor(long userId, PhotoStore store)
    {
        bool want, applied;
        lock (_lock)
        {
            if (!_users.TryGetValue(userId, out var u)) return 0;
            want = u.Enabled; applied = u.OthersApplied;
        }
        // Adds 1 while the chat and Drive transfer has not been applied in the wanted direction.
        // For example, Enabled true with OthersApplied false gives photos + 1.
        return store.CountToConvert(TrustedPhones.FoldersOfUser(userId), want) + (applied != want ? 1 : 0);
    }

    public async Task SyncAsync(ApiClient api)
    {
        // Expired phone keys are wiped even when the website cannot be reached.
        ExpireKeys();
        JsonElement r;
        try { r = await api.KeysAsync(new { action = "pc_state" }); }
        catch (Exception ex) when (ex is ApiException or DeviceRemovedException)
        {
            // Logs a failure only when its message differs from the last one, so a long outage
            // logs once.
            if (_lastSyncError != ex.Message)
                AppLog.Warn("encryption", "Could not ask the website for the keys: " + ex.Message);
            _lastSyncError = ex.Message;
            return;
        }
        _lastSyncError = null;
        ApplyPcState(r);
    }

    /// Takes in a /keys/pc_state answer: which accounts have encryption, and
    /// the key of the ones this PC is allowed to have it without asking.
    public void ApplyPcState(JsonElement reply)
    {
        lock (_lock)
        {
            var next = new Dictionary<long, UserState>();
            foreach (var u in reply.GetProperty("users").EnumerateArray())
            {
                var id = u.GetProperty("user_id").GetInt64();
                var phone = u.TryGetProperty("phone_unlock", out var pu) && pu.ValueKind == JsonValueKind.True;
                _users.TryGetValue(id, out var old);
                // OthersApplied and Offline are choices made on this PC and are never sent by the
                // website, so they carry over from the previous state.
                var applied = old?.OthersApplied ?? false;
                var wasOffline = old?.Offline ?? false;
                var enabled = u.GetProperty("enabled").GetBoolean();
                next[id] = new UserState(enabled, applied, phone, null, wasOffline);
                // Once encryption is off, the sealed copy is deleted but the Offline choice stays,
                // so switching encryption back on reseals the key at the next reply that carries
                // it.
                if (wasOffline && !enabled) OfflineKeyVault.Remove(_dir, id);
                if (u.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
                {
                    // The old array is zeroed in place. Callers hold their own copies returned
                    // earlier by KeyForUser, so those are not affected.
                    if (_keys.TryGetValue(id, out var had)) CryptographicOperations.ZeroMemory(had);
                    _keys[id] = Convert.FromBase64String(k.GetString());
                    if (wasOffline && enabled) KeepSealed(id, _keys[id]);
                    if (phone) _unlockedUntil[id] = DateTime.UtcNow + PhoneUnlockTtl;
                    else _unlockedUntil.Remove(id);
                }
                else if (phone && !_unlockedUntil.ContainsKey(id)) { Forget(id); }
            }
            // Accounts missing from this reply keep their previous state, so a reply that leaves
            // an account out never drops it or its key here.
            foreach (var (id, u) in _users) next.TryAdd(id, u);
            _users = next;
            Save();
        }
    }

    public bool IsOffline(long userId)
    { lock (_lock) return _users.TryGetValue(userId, out var u) && u.Offline; }

    /// Switches the choice for every account at once. Used by the Drive
    /// setting, whose copy is of this one PC's content.
    public string SetOfflineAll(bool on)
    {
        List<long> ids;
        lock (_lock) ids = _users.Keys.ToList();
        var me = _pcAccount();
        // This PC's own account is included even before the website has listed it, so its choice
        // is remembered.
        if (me > 0 && !ids.Contains(me)) ids.Add(me);
        var done = new List<long>();
        foreach (var id in ids)
        {
            var error = SetOffline(id, on);
            if (error != null)
            {
                // Only turning offline mode on is rolled back, so all accounts end up either
                // sealed or unsealed. Turning it off stops at the first error.
                if (on) foreach (var ok in done) SetOffline(ok, false);
                return error;
            }
            done.Add(id);
        }
        return null;
    }

    public bool AnyOffline() { lock (_lock) return _users.Values.Any(u => u.Offline); }

    /// What this PC did with the saved keys' own protection: DPAPI bound to
    /// this account, DPAPI handed to any owner of this PC, or a passphrase.
    public string OfflineProtection(long userId) => OfflineKeyVault.ProtectionOf(_dir, userId);

    private void KeepSealed(long userId, byte[] key)
    {
        try
        {
            var sealed_ = OfflineKeyVault.Unseal(_dir, userId);
            // Skips rewriting the vault when the sealed copy already matches, since every website
            // reply resends the key.
            if (sealed_ != null && CryptographicOperations.FixedTimeEquals(sealed_, key)) return;
            OfflineKeyVault.Seal(_dir, userId, key);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        { AppLog.Warn("encryption", "Could not seal the offline key: " + ex.Message); }
    }

    public string SetOffline(long userId, bool on)
    {
        lock (_lock)
        {
            _users.TryGetValue(userId, out var u);
            if (on)
            {
                if (u is { Enabled: true })
                {
                    if (!_keys.TryGetValue(userId, out var key))
                        return "This PC does not have your key right now. Connect it to the internet once and try again.";
                    try { OfflineKeyVault.Seal(_dir, userId, key); }
                    catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
                    { return "This PC could not save the key safely: " + ex.Message; }
                }
                // An account the website has not reported yet is stored as not enabled but
                // offline. ApplyPcState keeps that choice and seals the key once it arrives
                // enabled.
                _users[userId] = (u ?? new UserState(false)) with { Offline = true };
            }
            else
            {
                OfflineKeyVault.Remove(_dir, userId);
                if (u != null) _users[userId] = u with { Offline = false };
            }
            Save();
        }
        Changed?.Invoke();
        return null;
    }

    private void Save()
    {
        if (_loadFailed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_users));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void MarkOthersApplied(long userId, bool value)
    {
        lock (_lock)
        {
            if (!_users.TryGetValue(userId, out var u)) return;
            _users[userId] = u with { OthersApplied = value };
            Save();
        }
    }

    /// Power mode can change while a conversion is running, so keep looking
    /// even after every account has become encrypted or had its key taken away.
    public void StartConversions(PhotoStore store, DriveStore drive, ChatService chat)
    {
        List<long> ids;
        lock (_lock) ids = _users.Keys.ToList();
        foreach (var userId in ids)
        {
            var key = KeyForUser(userId);
            if (key == null) continue;
            // The direction is fixed when the run starts. A change made while it runs is picked up
            // by the next call after it finishes.
            bool target = IsEnabledFor(userId);
            if (PendingFor(userId, store) == 0)
            { lock (_lock) if (!_running.Contains(userId)) _status.Remove(userId); continue; }
            // At most one conversion runs per account at a time. A later call skips an account
            // already in _running.
            lock (_lock)
                if (!_running.Add(userId))
                    continue;
            Task.Run(() =>
            {
                try { RunConversion(userId, key, target, store, drive, chat); }
                catch (Exception ex) { AppLog.Error("encryption", $"Converting the files of account {userId} failed (it is tried again at the next check)", ex); }
                finally { lock (_lock) _running.Remove(userId); Changed?.Invoke(); }
            });
        }
    }

    private void RunConversion(long userId, byte[] key, bool target, PhotoStore store, DriveStore drive, ChatService chat)
    {
        var folders = TrustedPhones.FoldersOfUser(userId);
        // Files written with another account's key are opened with that account's current key. A
        // null owner means this account's key.
        byte[] KeyFor(long? owner) => owner == null ? key : KeyForUser(owner);
        int photos = store.CountToConvert(folders, target);
        var chatFiles = chat.Store.AttachmentsOfSender(userId)
            .Select(a => (a.MessageId, Path.GetFullPath(Path.Combine(chat.ChatFolder, a.Path))))
            .Where(a => File.Exists(a.Item2) && FileCrypto.IsEncrypted(a.Item2) != target).ToList();
        // Drive files belong only to this PC's own account.
        var driveFiles = userId == _pcAccount()
            ? drive.AllFiles().Where(f => FileCrypto.IsEncrypted(f) != target).ToList()
            : new List<string>();
        int total = photos + chatFiles.Count + driveFiles.Count;
        AppLog.Info("encryption", $"{(target ? "Encrypting" : "Decrypting")} account {userId}: {photos} photo(s), {chatFiles.Count} chat file(s), {driveFiles.Count} Drive file(s)");
        int failed = 0, done = 0;
        Publish(new ConversionStatus(userId, target, total, 0, 0, true));

        var photoFailed = store.ConvertFiles(folders, key, userId, target,
            (d, _) => Publish(new ConversionStatus(userId, target, total, d, failed, true))).Item2;
        failed += photoFailed; done += photos;

        foreach (var (id, path) in chatFiles)
        {
            if (!EncryptedFile.ConvertInPlace(path, target, KeyFor, key, userId)) failed++;
            // The thumbnail is removed so it is rebuilt from the converted file. A failed delete
            // is ignored.
            try { File.Delete(Path.Combine(chat.ChatFolder, ".thumbs", id + ".jpg")); } catch { }
            done++;
            Publish(new ConversionStatus(userId, target, total, done, failed, true));
        }
        foreach (var f in driveFiles)
        {
            if (!EncryptedFile.ConvertInPlace(f, target, KeyFor, key, userId)) failed++;
            done++;
            Publish(new ConversionStatus(userId, target, total, done, failed, true));
        }
        // failed equals photoFailed only when no chat or Drive file failed. Photo failures do not
        // block this flag, because PendingFor counts photos separately.
        if (failed == photoFailed) MarkOthersApplied(userId, target);
        AppLog.Info("encryption", $"Finished {(target ? "encrypting" : "decrypting")} account {userId}: {failed} failure(s)");
        // The final status reports what is still pending as its total, with done reset to 0.
        Publish(new ConversionStatus(userId, target, PendingFor(userId, store), 0, failed, false));
    }

    private void Publish(ConversionStatus status)
    {
        lock (_lock) _status[status.UserId] = status;
        Changed?.Invoke();
    }

    public ConversionStatus StatusOf(long userId)
    { lock (_lock) return _status.TryGetValue(userId, out var s) ? s : null; }

    public List<(string Name, ConversionStatus Status)> RunningNow()
    {
        var people = TrustedPhones.People();
        lock (_lock) return _status.Values.Where(s => s.Running)
            .Select(s => (people.FirstOrDefault(p => p.UserId == s.UserId)?.Name ?? "Someone", s)).ToList();
    }
}
