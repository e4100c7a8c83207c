using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services.Apps;

/// <summary>One service, named by its public key.</summary>
/// <param name="KeyId">SHA-256 of the SubjectPublicKeyInfo. The key *is* the identity; this is
/// only its hash so paths and tables have a stable short handle for it.</param>
/// <param name="Name">Label shown for the service, and used in the folder name.</param>
/// <param name="Domain">Diagnostic record only — never consulted.</param>
/// <param name="UserId">Owner. Only the owner removes or re-quotas a grant.</param>
/// <param name="Version">Protocol version recorded when the grant was first added.</param>
/// <param name="Folder">Fixed at grant time under the <c>Apps/</c> root of the user's drive,
/// derived from the label and the key id, and kept when the key is replaced.</param>
/// <param name="QuotaBytes">Byte allowance for the service's folder.</param>
/// <param name="Revision">Bumped on every change.</param>
/// <param name="Removed">A removed grant stops answering but keeps its row.</param>
public sealed record AppGrant(
    string KeyId,
    string PublicKey,
    string Name,
    string Domain,
    long UserId,
    int Version,
    string Folder,
    long QuotaBytes,
    long Revision,
    bool Removed);

/// <summary>
/// Status defaults to 400. The store also raises it with 404 and 409.
/// </summary>
public sealed class AppGrantException : Exception
{
    public AppGrantException(string message, int status = 400) : base(message) => Status = status;
    public int Status { get; }
}

/// <summary>
/// Non-user accounts that may sync into per-user folders, named by an ECDSA public key rather
/// than a password.
///
/// The server never holds a secret: a grant names a *public* key the service generated and kept.
/// A leaked server backup therefore yields nothing usable, and rotation is just "add the new
/// key, remove the old one".
///
/// Shared by request verification and by grant management (issue, list, re-quota, revoke).
///
/// Thread-safety: a single lock wraps every read and write.
/// </summary>
public sealed class AppGrantStore
{
    /// <summary>
    /// Static, so every AppGrantStore instance shares this one lock, even for different files.
    /// </summary>
    private static readonly object Lock = new();

    public const string RootFolder = "Apps";
    /// <summary>
    /// 5 GiB, which is 5,368,709,120 bytes.
    /// </summary>
    public const long DefaultQuotaBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// Limits the decoded key. An uncompressed P-256 SubjectPublicKeyInfo is 91 bytes.
    /// </summary>
    private const int MaxKeyBytes = 200;

    private sealed class State
    {
        public long Revision { get; set; }
        public List<AppGrant> Grants { get; set; } = new();
    }

    private string _file;
    private State? _state;
    /// <summary>
    /// Parsed keys by key id. Only touched under Lock.
    /// </summary>
    private readonly Dictionary<string, ECDsa> _keys;

    public AppGrantStore(string file)
    {
        _file = file;
        _keys = new();
    }

    public long Revision
    {
        get { lock (Lock) return Load().Revision; }
    }

    private State Load()
    {
        // The file is read once, and later reads use the copy in memory.
        if (_state is not null) return _state;
        try
        {
            if (File.Exists(_file))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(_file));
        }
        // A file that cannot be read right now throws, so nothing is cached or written over it and
        // the next call tries again. A damaged one gives an empty state.
        catch (JsonException) { }
        // Deserialize returns null for a JSON "null" document, which also lands here.
        return _state ?? (_state = new State());
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Written aside and then moved over, so the file is replaced whole and never left
        // half-written.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_state));
        File.Move(tmp, _file, overwrite: true);
    }

    /// <summary>The canonical key id: SHA-256 of the raw SubjectPublicKeyInfo, as lower-case
    /// hex. Both sides must derive it the same way, or every request fails identically.</summary>
    public static string KeyIdOf(byte[] spki)
        => Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();

    /// <summary>Parse and bound a client-supplied key: a DER SubjectPublicKeyInfo, base64,
    /// at most <see cref="MaxKeyBytes"/> bytes, on the P-256 curve.</summary>
    public static ECDsa ParseKey(string publicKeyBase64, out string keyId)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(publicKeyBase64 ?? ""); }
        catch (FormatException) { throw new AppGrantException("That is not a valid key."); }

        if (raw.Length is 0 or > MaxKeyBytes) throw new AppGrantException("That is not a valid key.");

        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(raw, out _);
            var p = ecdsa.ExportParameters(false);
            // Keys on any other named curve are refused here.
            if (p.Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new AppGrantException("Only ECDSA P-256 keys are accepted.");
        }
        catch (CryptographicException) { ecdsa.Dispose(); throw new AppGrantException("That is not a valid key."); }
        catch (AppGrantException) { ecdsa.Dispose(); throw; }

        keyId = KeyIdOf(raw);
        return ecdsa;
    }

    /// <summary>Add a new key, or — if the key already exists for <paramref name="userId"/> —
    /// update its label and domain and restore it if it was removed. Quota defaults on first
    /// add only; a re-install must not silently reset it to the default.</summary>
    public AppGrant Add(string publicKeyBase64, string name, string domain, long userId,
                        long quotaBytes = AppGrantStore.DefaultQuotaBytes, int version = AppAuth.CurrentVersion)
    {
        var key = ParseKey(publicKeyBase64, out var keyId);
        using var _ = key;   // the wrapper only validates; KeyOf re-imports on demand

        lock (Lock)
        {
            var s = Load();
            // Matches removed grants as well, which is how a re-add reattaches to the old row.
            var existing = s.Grants.FirstOrDefault(g => g.KeyId == keyId);
            // A key belongs to one user. Another user adding it gets 409.
            if (existing is not null && existing.UserId != userId)
                throw new AppGrantException("That key belongs to someone else.", 409);

            // One counter for the whole store. Each grant records the store revision at its last
            // change: store at 7, an Add makes both 8.
            s.Revision++;
            AppGrant g;
            if (existing is not null)
            {
                // KeyId, PublicKey, Folder, QuotaBytes and Version are kept. The quotaBytes and
                // version arguments only apply to a new grant.
                g = existing with { Name = CleanLabel(name), Domain = domain, Removed = false,
                                    Revision = s.Revision };
                s.Grants[s.Grants.IndexOf(existing)] = g;
            }
            else
            {
                // FolderFor receives the raw name and cleans it itself.
                g = new AppGrant(keyId, publicKeyBase64, CleanLabel(name), domain, userId,
                                 version, FolderFor(s, name, keyId),
                                 Math.Max(0, quotaBytes), s.Revision, false);
                s.Grants.Add(g);
            }
            Save();
            _keys.Remove(keyId);   // a re-added key must not be served from a stale ECDsa
            return g;
        }
    }

    /// <summary>Hand an earlier grant over to a new key, in one step.
    ///
    /// The old grant is marked removed rather than deleted, and the new one keeps its folder,
    /// version and quota.</summary>
    public AppGrant Replace(string oldKeyId, string publicKeyBase64, string name, string domain,
                            long userId)
    {
        var key = ParseKey(publicKeyBase64, out var keyId);
        using var _ = key;

        lock (Lock)
        {
            var s = Load();
            var old = s.Grants.FirstOrDefault(g => g.KeyId == oldKeyId);
            // Only a live grant owned by the same user can be taken over.
            if (old is null || old.Removed || old.UserId != userId)
                throw new AppGrantException("There is no earlier copy of that app to take over.", 404);

            // Returns with no revision bump and no label change.
            if (keyId == oldKeyId) return old;   // nothing to do: already the same key
            // Removed grants also hold their key id, so a key once used cannot take over another
            // grant.
            if (s.Grants.Any(g => g.KeyId == keyId))
                throw new AppGrantException("That key is already in use.", 409);

            s.Revision++;
            // The old and the new grant carry the same revision number.
            s.Grants[s.Grants.IndexOf(old)] = old with { Removed = true, Revision = s.Revision };

            // Same folder, version and quota: the directory on disk and what the user chose
            // about it both survive a regenerated keypair.
            var g = new AppGrant(keyId, publicKeyBase64, CleanLabel(name), domain, userId,
                                 old.Version, old.Folder, old.QuotaBytes, s.Revision, false);
            s.Grants.Add(g);
            Save();
            _keys.Remove(oldKeyId);
            return g;
        }
    }

    /// <summary>Revoke a grant. Removal does not delete the user's files under
    /// <c>Folder</c> — re-adding the same key reattaches to the same folder.</summary>
    public bool Remove(string keyId, long? byUser = null)
    {
        lock (Lock)
        {
            var s = Load();
            var g = s.Grants.FirstOrDefault(x => x.KeyId == keyId);
            // False for an unknown, already removed or foreign grant. A null byUser skips the
            // owner check.
            if (g is null || g.Removed || (byUser is long u && g.UserId != u)) return false;
            s.Revision++;
            s.Grants[s.Grants.IndexOf(g)] = g with { Removed = true, Revision = s.Revision };
            Save();
            return true;
        }
    }

    public bool SetQuota(string keyId, long bytes, long? byUser = null)
    {
        lock (Lock)
        {
            var s = Load();
            var g = s.Grants.FirstOrDefault(x => x.KeyId == keyId);
            if (g is null || g.Removed || (byUser is long u && g.UserId != u)) return false;
            s.Revision++;
            // A negative value is stored as 0.
            s.Grants[s.Grants.IndexOf(g)] = g with { QuotaBytes = Math.Max(0, bytes), Revision = s.Revision };
            Save();
            return true;
        }
    }

    public AppGrant? Get(string keyId)
    {
        // Removed grants are returned too. AppAuth answers those with 403 after the signature
        // passes.
        lock (Lock) return Load().Grants.FirstOrDefault(g => g.KeyId == keyId);
    }

    /// <returns>The key for <paramref name="keyId"/>, or null if the grant is absent or its
    /// stored key no longer parses. Both return the same null, and the caller answers both with
    /// the same 401.</returns>
    public ECDsa? KeyOf(string keyId)
    {
        lock (Lock)
        {
            if (_keys.TryGetValue(keyId, out var k)) return k;
            var g = Load().Grants.FirstOrDefault(x => x.KeyId == keyId);
            if (g is null) return null;
            // Removed grants still get a parsed key, so their holder can reach the "revoked"
            // answer.
            try { return _keys[keyId] = ParseKey(g.PublicKey, out _); }
            catch (AppGrantException) { return null; }
        }
    }

    public List<AppGrant> ListFor(long userId)
    {
        // Removed grants are hidden from the owner's list.
        lock (Lock) return Load().Grants.Where(g => !g.Removed && g.UserId == userId).ToList();
    }

    public List<AppGrant> All()
    {
        lock (Lock) return Load().Grants.ToList();
    }

    /// <summary>A label with no control characters and no surrounding whitespace, at most
    /// 60 characters; "App" when nothing is left.</summary>
    private static string CleanLabel(string? name)
    {
        // Example: "  My\tApp  " loses the tab and the outer spaces and becomes "MyApp".
        var s = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (s.Length == 0) s = "App";
        // Cut at 60 UTF-16 chars.
        return s.Length <= 60 ? s : s[..60];
    }

    /// <summary>A folder per grant: the label, then as much of the key id as it takes to clear
    /// every other grant's folder.</summary>
    private static string FolderFor(State state, string name, string keyId)
    {
        // Spaces become underscores, then the name is cut to 30 chars.
        var suggested = AppSettings.SafeFolderName(CleanLabel(name)).Replace(' ', '_');
        if (suggested.Length > 30) suggested = suggested[..30];
        // No trailing dots or underscores after the cut.
        suggested = suggested.TrimEnd('.', '_');
        // A name beginning ".filesync", in any case, is replaced with "App".
        if (suggested == "" || suggested.StartsWith(".filesync", StringComparison.OrdinalIgnoreCase))
            suggested = "App";

        // Tries 8, 12, 16, … hex chars of the key id, compared without case, and stops at the
        // first folder no grant holds, removed ones included.
        for (var i = 8; i <= keyId.Length; i += 4)
        {
            var candidate = suggested + "-" + keyId[..i];
            if (!state.Grants.Any(g => g.Folder.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
        // Reached only when every prefix, the full 64-char id included, is already taken.
        return suggested + "-" + keyId;
    }
}
