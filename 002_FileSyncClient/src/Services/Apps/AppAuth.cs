using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace FileSyncClient.Services.Apps;

/// <summary>
/// Signed-request verification.
///
/// Every request to /app carries the caller's key id and an ECDSA P-256 signature over the
/// protocol version, method, raw target, time, nonce and body hash.
///
/// Three things carry different weight:
///   Replay      time window + nonce. A request is accepted within five minutes of its
///               stated time, and only once.
///   Identity    key + signature.
///   Capability  the grant. Blocking a protocol version shuts that door; it does not
///               authenticate by itself.
/// </summary>
public sealed class AppAuth
{
    private readonly AppGrantStore _grants;
    /// <summary>
    /// When null, Now() reads DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime>? _clock;

    /// <summary>Versions this server speaks.</summary>
    public static readonly int[] Supported = { 1 };

    /// <summary>Version -> state. Absent means Active.</summary>
    public static readonly ConcurrentDictionary<int, AppVersionState> VersionStates = new();

    public const int CurrentVersion = 1;
    /// <summary>
    /// The window applies both ways: with Now() at 1000, any stated time from 700 to 1300 passes.
    /// </summary>
    private const int WindowSeconds = 300;
    /// <summary>
    /// Bounds are in characters. A nonce outside 16..128 is refused before any body is read.
    /// </summary>
    private const int MinNonceLength = 16;
    private const int MaxNonceLength = 128;
    /// <summary>
    /// POST bodies with no Content-Length, or longer than this, get 413 and are never read.
    /// </summary>
    private const long MaxJsonBodyBytes = 1_000_000;

    /// <summary>Replay cache. Keyed by key id and nonce; values are expiry seconds. Purged at
    /// most once a minute, or sooner when it grows past the cap in <see cref="Remember"/>.</summary>
    private long _lastPurge;
    private readonly ConcurrentDictionary<string, long> _nonces = new();

    public AppAuth(AppGrantStore grants, Func<DateTime>? clock = null)
    {
        _grants = grants;
        _clock = clock;
    }

    public static AppVersionState StateOf(int version)
        => VersionStates.TryGetValue(version, out var s) ? s : AppVersionState.Active;

    public AppGrantStore Grants => _grants;

    private long Now() => new DateTimeOffset(_clock?.Invoke() ?? DateTime.UtcNow,
                                             TimeSpan.Zero).ToUnixTimeSeconds();

    private static Task Plain(HttpContext ctx, int status, string error, string? code = null,
                              object? more = null)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { error, code, more });
    }

    public async Task Handle(HttpContext ctx, RequestDelegate next)
    {
        var req = ctx.Request;

        // ---- headers, before any body is read or any key is trusted --------------------

        if (!int.TryParse(req.Headers["X-FS-Version"].ToString(), out var version))
        { await Plain(ctx, 401, "Not authorised."); return; }

        // A version this server does not speak is treated as blocked, so it also gets 426 and the
        // list of versions still open.
        var state = Supported.Contains(version) ? StateOf(version) : AppVersionState.Blocked;

        // Checked before the signature, deliberately. This is the one rejection a client
        // must be able to act on, and the body names the versions it might fall back to.
        // Naming our own supported versions leaks nothing about the signer.
        if (state == AppVersionState.Blocked)
        { await Plain(ctx, 426, "Upgrade required.", "upgrade_required",
                      new { supported = Supported.Where(v => StateOf(v) != AppVersionState.Blocked) });
          return; }

        // Lower-cased to match the lower-case hex that AppGrantStore.KeyIdOf produces.
        var keyId    = req.Headers["X-Key"].ToString().ToLowerInvariant();
        var nonce    = req.Headers["X-Nonce"].ToString();

        if (!long.TryParse(req.Headers["X-Time"].ToString(), out var time)
            || nonce.Length is < MinNonceLength or > MaxNonceLength)
        { await Plain(ctx, 401, "Not authorised."); return; }

        byte[] signature;
        try { signature = Convert.FromBase64String(req.Headers["X-Sig"].ToString()); }
        catch (FormatException)
        { await Plain(ctx, 401, "Not authorised."); return; }

        // ---- the body, for the hash -----------------------------------------------------

        string bodyHash;
        if (req.Method == "PUT")
        {
            // No body is read: a large upload would otherwise be buffered here before the
            // caller had proved anything. The hash rides in a header the client computes.
            bodyHash = req.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
        }
        else if (req.Method == "POST" && req.ContentLength is long len and <= MaxJsonBodyBytes)
        {
            // Small JSON bodies only. GET/DELETE/OPTIONS carry nothing: an empty body is
            // exactly as tamper-evident, at no memory cost.
            req.EnableBuffering();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            // Rewound so the next handler reads the body from its start. EnableBuffering above is
            // what makes the stream seekable.
            req.Body.Position = 0;
            bodyHash = Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant();
        }
        else if (req.Method == "POST")
        {
            // A write with no declared length, or one beyond the ceiling, is refused, not
            // hashed: hashing it would buffer it.
            await Plain(ctx, 413, "Body too large.");
            return;
        }
        else
        {
            // The hash of zero bytes, in lower-case hex. Clients must sign this exact value for
            // GET, DELETE and OPTIONS.
            bodyHash = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)).ToLowerInvariant();
        }

        // ---- signature ------------------------------------------------------------------

        var key   = _grants.KeyOf(keyId);
        var grant = _grants.Get(keyId);

        // Absent grant and bad signature return the same answer and take the same path.
        // Do not "optimise" the early return away: that would turn this into an oracle for
        // "is this key id known".
        if (key is null || grant is null)
        { await Plain(ctx, 401, "Not authorised."); return; }

        // RawTarget is not decoded, so the client signs exactly the characters it sent,
        // percent-escapes and query string included.
        var target    = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget; // path + query, as sent
        // Six newline-separated fields in fixed order, for example
        // "1\nPOST\n/app/x?y=1\n1000\n<nonce>\n<hash>". Both sides must build this identically.
        var signedVia = $"{version}\n{req.Method}\n{target}\n{time}\n{nonce}\n{bodyHash}";
        var message   = Encoding.UTF8.GetBytes(signedVia);

        // VerifyData hashes internally; it does not accept a precomputed digest.
        bool ok;
        try { ok = key.VerifyData(message, signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { ok = false; }   // malformed signature bytes are a rejection, not a 500

        if (!ok)
        { await Plain(ctx, 401, "Not authorised."); return; }

        // A stale time and a replayed nonce get the same answer as a bad signature.

        if (Math.Abs(Now() - time) > WindowSeconds)
        { await Plain(ctx, 401, "Not authorised."); return; }

        // The nonce is recorded only after the signature and time pass. Unsigned or stale requests
        // therefore never fill the cache or use up a nonce.
        if (!Remember(keyId, nonce))
        { await Plain(ctx, 401, "Not authorised."); return; }   // replay: "not authorised", not "seen"

        // Checked after authentication, so only the key holder ever sees "revoked".
        if (grant.Removed)
        { await Plain(ctx, 403, "This service was removed.", "revoked"); return; }

        // Still allowed, and the client is told about it.
        if (state == AppVersionState.Deprecated)
            ctx.Response.Headers["Warning"] = "299 FileSync \"This protocol version is deprecated.\"";

        // Handlers after this one take the authenticated grant from Items["app"].
        ctx.Items["app"] = grant;
        await next(ctx);
    }

    /// <summary>
    /// Returns true the first time a key id and nonce pair is seen, and false while that entry is
    /// still held.
    /// </summary>
    private bool Remember(string keyId, string nonce)
    {
        var now = Now();

        // Purging is amortised over requests, not tied to a wall-clock timer, so it behaves
        // the same under an injected clock.
        if (now - Interlocked.Read(ref _lastPurge) > 60 || _nonces.Count > 50_000)
        {
            // The stamp is set before the sweep. Concurrent callers may still sweep together, and
            // TryRemove tolerates that.
            Interlocked.Exchange(ref _lastPurge, now);
            foreach (var kv in _nonces)
                if (kv.Value < now) _nonces.TryRemove(kv.Key, out _);
        }
        // Entries live twice the window. At now 1000 the entry expires at 1600, after the last
        // moment, 1300, at which that stated time could still pass.
        return _nonces.TryAdd($"{keyId}:{nonce}", now + WindowSeconds * 2);
    }
}
