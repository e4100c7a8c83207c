/*
 * Runs an HTTPS listener through which a nearby sender can announce itself, offer a set of files
 * and upload them. An offer is checked for shape, key, clock skew, signature and a fresh nonce,
 * then passed through the block, silence and whitelist checks; a sender who is not whitelisted
 * goes through a user prompt that is limited in count and rate. An accepted offer becomes a
 * session keyed by a random token, with one slot per file whose bytes are appended to a temp .part
 * file, resumed by offset and checked against the offered SHA-256. When every slot is complete,
 * Finish moves the files to unique names in the receive folder, while End and a cleanup loop that
 * runs each minute drop cancelled or idle sessions and old nonces. StartAsync must run before any
 * request is served, and progress and outcomes are reported through Event.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace FileSyncClient.Services.Nearby;

/// <summary>Nearby's own HTTPS listener: an offer, a decision, and the file bytes.</summary>
public sealed class NearbyServer(NearbyIdentity identity, NearbyLists lists,
    INearbyPrompt prompt, Func<NearbyOptions> options, int port = 47802,
    Func<DateTime>? clock = null, TimeSpan? promptTimeout = null) : IAsyncDisposable
{
    /// <summary>
    /// The cleanup loop checks once a minute, so an idle session can live up to about 31 minutes
    /// before it ends as failed.
    /// </summary>
    private static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Every timestamp comes from this clock: nonce ages, the prompt rate window, session activity
    /// and offer skew.
    /// </summary>
    private readonly Func<DateTime> _clock = clock ?? (() => DateTime.UtcNow);
    private readonly TimeSpan _promptTimeout = promptTimeout ?? NearbyProtocol.PromptTimeout;

    /// <summary>
    /// Sessions are keyed by their random token, which is the only credential the file and cancel
    /// routes take.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each nonce to when it was first seen; TryAdd rejects a repeat, and CleanLoop forgets
    /// entries after 10 minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _nonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the times of granted prompts, oldest first, so TakePromptSlot can trim everything
    /// older than a minute from the front.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _promptTimes = new();

    private WebApplication? _app;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Counts the prompts currently waiting for an answer; it is only changed through Interlocked.
    /// </summary>
    private int _pending;

    // A stranger's prompts are bounded: at most 3 waiting at once, 6 a minute.
    public const int MaxPendingPrompts = 3;
    public const int MaxPromptsPerMinute = 6;

    /// <summary>Raised off the UI as things happen to a transfer.</summary>
    public event Action<NearbyReceiveEvent>? Event;

    public async Task StartAsync()
    {
        // A second call does nothing while a listener is running.
        if (_app != null) return;

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();

        // The certificate comes from the identity, and the listener takes HTTPS only, on every
        // address, at the given port.
        X509Certificate2 certificate = identity.MakeCertificate();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;          // a song is bigger than the default 30 MB
            k.Limits.MinRequestBodyDataRate = null;      // the sender paces itself
            k.ListenAnyIP(port, o => o.UseHttps(certificate));
        });

        WebApplication app = builder.Build();

        // When receiving is off or the device is hidden, hello answers 404, the same as a missing
        // route.
        app.MapGet("/nearby/hello", () =>
        {
            NearbyOptions o = options();
            return o == null || !o.Enabled || !o.Visible
                ? Results.NotFound()
                : Results.Json(new { id = identity.Id, name = NearbyProtocol.CleanName(o.Name), version = 1 });
        });

        app.MapPost("/nearby/offer", async (HttpContext ctx) =>
        {
            NearbyProtocol.Offer? offer;
            try
            {
                // Malformed JSON becomes a 400 here; a literal null body reaches HandleOfferAsync
                // as null and is rejected there.
                offer = await ctx.Request.ReadFromJsonAsync<NearbyProtocol.Offer>(ctx.RequestAborted);
            }
            catch (JsonException)
            {
                return Results.Json(new NearbyProtocol.OfferAnswer { Error = "Bad request." }, statusCode: StatusCodes.Status400BadRequest);
            }

            (NearbyProtocol.OfferAnswer answer, int status) = await HandleOfferAsync(offer, ctx.RequestAborted);
            return Results.Json(answer, statusCode: status);
        });

        // A sender polls this to learn how many bytes are already on disk before resuming, and
        // each poll refreshes Last so the session is not reaped as idle.
        app.MapGet("/nearby/file/{token}/{index:int}/status", (string token, int index) =>
        {
            if (!TryFind(token, index, out Session? s, out Slot? slot)) return Results.NotFound();
            s!.Last = _clock();
            return Results.Json(new NearbyProtocol.FileStatus { Received = Received(slot!), Complete = slot!.Complete });
        });

        // The offset is bound from the query string and must equal the bytes already stored for
        // the slot.
        app.MapPut("/nearby/file/{token}/{index:int}", async (HttpContext ctx, string token, int index, long offset) =>
        {
            if (!TryFind(token, index, out Session? s, out Slot? slot)) return Results.NotFound();
            return await ReceiveAsync(ctx, s!, slot!, index, offset);
        });

        // The answer is ok whether or not the token exists, so a known token and an unknown one
        // look the same.
        app.MapPost("/nearby/cancel/{token}", (string token) =>
        {
            if (_sessions.TryGetValue(token, out Session? s)) End(s, "cancelled");
            return Results.Json(new { ok = true });
        });

        // _app and the cleanup loop are set up only after the host has started successfully.
        await app.StartAsync();
        _app = app;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => CleanLoop(_cts.Token));
    }

    public async Task StopAsync()
    {
        // The cleanup loop is stopped first, then the host, and only then are the remaining
        // sessions ended, which deletes their temp folders.
        _cts?.Cancel();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
        foreach (Session s in _sessions.Values) End(s, "cancelled");
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    // ---- the unauthenticated front door ------------------------------

    private async Task<(NearbyProtocol.OfferAnswer, int)> HandleOfferAsync(
        NearbyProtocol.Offer? offer, CancellationToken aborted)
    {
        // Options are read once per offer, so the same snapshot decides Enabled here and the
        // receive folder in Accept.
        NearbyOptions o = options();

        // Nothing here may crash the listener, and a bad offer says nothing.
        if (offer == null || !Valid(offer, out byte[] key))
            return (new NearbyProtocol.OfferAnswer { Error = "Not a valid offer." }, StatusCodes.Status400BadRequest);

        // The offer is validated before the enabled check, so the 403 goes only to a correctly
        // signed offer addressed to this device.
        if (!o.Enabled)
            return (new NearbyProtocol.OfferAnswer { Error = "Not receiving." }, StatusCodes.Status403Forbidden);

        // A nonce is recorded only after the offer has passed validation, and a replayed nonce
        // gets the same answer as an invalid offer.
        if (!_nonces.TryAdd(offer.Nonce, _clock()))
            return (new NearbyProtocol.OfferAnswer { Error = "Not a valid offer." }, StatusCodes.Status400BadRequest);

        string from = offer.From;
        string name = NearbyProtocol.CleanName(offer.Name);

        // Blocked and silenced senders get an ordinary decline, indistinguishable from a user
        // saying no.
        if (lists.IsBlocked(from) || lists.IsSilenced(from))
            return (new NearbyProtocol.OfferAnswer { Decision = "declined" }, StatusCodes.Status200OK);

        if (!lists.IsWhitelisted(from))
        {
            // A granted slot has already raised _pending; the finally below lowers it again
            // however the prompt ends.
            if (!TakePromptSlot())
                return (new NearbyProtocol.OfferAnswer { Decision = "declined" }, StatusCodes.Status200OK);
            try
            {
                // Names go through the same SafeFileName call with the same index as in Accept, so
                // the prompt shows the names that will be used.
                var files = offer.Files.Select((f, i) =>
                {
                    string safe = NearbyProtocol.SafeFileName(f.Name, i);
                    return new NearbyFileInfo(safe, f.Size, NearbyProtocol.IsRisky(safe));
                }).ToList();
                var request = new NearbyRequest(from, name, NearbyIdentity.Fingerprint(from), files, files.Sum(f => f.Size));

                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(aborted);
                // The prompt is cancelled after the timeout or when the sender disconnects, and
                // either way the answer is a decline.
                timeout.CancelAfter(_promptTimeout);
                NearbyDecision decision;
                try { decision = await prompt.AskAsync(request, timeout.Token); }
                catch (OperationCanceledException) { return (new NearbyProtocol.OfferAnswer { Decision = "declined" }, 200); }

                // Accept clears past declines and AcceptAlways whitelists the sender; both fall
                // through to Accept below.
                switch (decision)
                {
                    case NearbyDecision.Block:
                        lists.AddToBlacklist(from, name);
                        return (new NearbyProtocol.OfferAnswer { Decision = "declined" }, StatusCodes.Status200OK);
                    case NearbyDecision.Decline:
                        lists.RecordDecline(from);
                        return (new NearbyProtocol.OfferAnswer { Decision = "declined" }, StatusCodes.Status200OK);
                    case NearbyDecision.AcceptAlways:
                        lists.AddToWhitelist(from, name);
                        break;
                    default:
                        lists.ClearDeclines(from);
                        break;
                }
            }
            finally { Interlocked.Decrement(ref _pending); }
        }

        // Whitelisted senders skip the prompt entirely and arrive here directly.
        return (Accept(offer, name, o), StatusCodes.Status200OK);
    }

    private NearbyProtocol.OfferAnswer Accept(NearbyProtocol.Offer offer, string name, NearbyOptions options)
    {
        // When no receive folder is set, files go to a fixed subfolder of the system temp path.
        string folder = string.IsNullOrWhiteSpace(options.ReceiveFolder)
            ? Path.Combine(Path.GetTempPath(), "WELVALIO-FileSync-Received") : options.ReceiveFolder;
        Directory.CreateDirectory(folder);

        // 32 random bytes make 44 base64 characters with one '='; after the URL-safe swaps and
        // trimming, the token is 43 characters and fits a route segment.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // Partial files live under a per-session folder in .incoming; hiding .incoming is best
        // effort, and an IOException is ignored.
        string tempDir = Path.Combine(folder, ".incoming", token[..12]);
        Directory.CreateDirectory(tempDir);
        try { File.SetAttributes(Path.GetDirectoryName(tempDir)!, FileAttributes.Hidden); }
        catch (IOException) { }

        // Each slot's part file is named by its index, so sender names never touch the temp path,
        // and the expected hash is lowercased to match the computed one.
        var session = new Session
        {
            Token = token, SenderId = offer.From, SenderName = name,
            Folder = folder, TempDir = tempDir, Last = _clock(),
            Total = offer.Files.Sum(f => f.Size),
            Slots = offer.Files.Select((f, i) => new Slot
            {
                Name = NearbyProtocol.SafeFileName(f.Name, i),
                Size = f.Size, Sha = f.Sha256.ToLowerInvariant(),
                TempPath = Path.Combine(tempDir, $"{i}.part"),
            }).ToArray(),
        };
        _sessions[token] = session;

        Event?.Invoke(new NearbyReceiveEvent("accepted", token, session.SenderId, name, null, 0, session.Total, null));
        return new NearbyProtocol.OfferAnswer { Decision = "accepted", Token = token };
    }

    /// <summary>
    /// Sliding window example: at 12:00:30 with entries 11:59:20 and 12:00:10, the first is 70 s
    /// old and dropped, leaving one of six. If the increment takes pending to 4, it is undone and
    /// the prompt is refused; only granted prompts count toward the rate.
    /// </summary>
    private bool TakePromptSlot()
    {
        DateTime now = _clock();
        while (_promptTimes.TryPeek(out DateTime t) && now - t > TimeSpan.FromMinutes(1))
            _promptTimes.TryDequeue(out _);
        if (_promptTimes.Count >= MaxPromptsPerMinute) return false;

        if (Interlocked.Increment(ref _pending) > MaxPendingPrompts)
        {
            Interlocked.Decrement(ref _pending);
            return false;
        }
        _promptTimes.Enqueue(now);
        return true;
    }

    /// <summary>
    /// Cheap field checks run first, then key decoding, the id match and skew, and the signature
    /// check last.
    /// </summary>
    private bool Valid(NearbyProtocol.Offer o, out byte[] key)
    {
        key = [];
        if (o.Version != 1 || o.To != identity.Id) return false;
        // An offer must carry 1 to 1000 files and a nonce of 8 to 64 characters; each file needs a
        // non-negative size, a name of 1 to 400 characters and a 64-digit hex hash.
        if (o.Files.Count is < 1 or > 1000) return false;
        if (o.Nonce.Length is < 8 or > 64) return false;
        foreach (NearbyProtocol.OfferFile f in o.Files)
            if (f.Size < 0 || f.Name.Length is > 400 or 0 ||
                f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit)) return false;

        try { key = Convert.FromBase64String(o.Key); }
        catch (FormatException) { return false; }
        // The key must map to the claimed sender id, which ties From to the key that signed the
        // offer.
        if (key.Length == 0 || NearbyIdentity.IdOf(key) != o.From) return false;

        // Time is Unix milliseconds, and skew in either direction beyond the allowed window fails.
        TimeSpan skew = _clock() - DateTimeOffset.FromUnixTimeMilliseconds(o.Time).UtcDateTime;
        if (skew.Duration() > NearbyProtocol.OfferSkew) return false;

        byte[] sig;
        try { sig = Convert.FromBase64String(o.Sig); }
        catch (FormatException) { return false; }
        // The signature is checked over the offer's canonical form.
        return NearbyIdentity.Verify(key, o.Canonical(), sig);
    }

    // ---- receiving a file --------------------------------------------

    private bool TryFind(string token, int index, out Session? s, out Slot? slot)
    {
        slot = null;
        // A finished session is treated as unknown, so its routes answer 404.
        if (!_sessions.TryGetValue(token, out s) || s.Finished) return false;
        if (index < 0 || index >= s.Slots.Length) return false;
        slot = s.Slots[index];
        return true;
    }

    /// <summary>
    /// One offered file; Busy lets only one upload write to it at a time.
    /// </summary>
    private sealed class Slot
    {
        public string Name = "", Sha = "", TempPath = "";
        public long Size;
        public bool Complete;
        public readonly SemaphoreSlim Busy = new(1, 1);
    }

    /// <summary>
    /// One accepted offer; Done counts verified and in-flight bytes across all slots, and Last
    /// drives idle cleanup.
    /// </summary>
    private sealed class Session
    {
        public string Token = "", SenderId = "", SenderName = "", Folder = "", TempDir = "";
        public DateTime Last;
        public bool Finished;
        public Slot[] Slots = [];
        public long Done, Total;
        public DateTime LastEvent;
    }

    /// <summary>
    /// A complete slot reports its full size because its part file may already have been moved;
    /// otherwise the part file length is reported, or 0 if none exists.
    /// </summary>
    private static long Received(Slot slot) => slot.Complete
        ? slot.Size : (File.Exists(slot.TempPath) ? new FileInfo(slot.TempPath).Length : 0);

    private async Task<IResult> ReceiveAsync(HttpContext ctx, Session s, Slot slot, int index, long offset)
    {
        // A repeated upload of a finished file is answered as complete without taking the lock.
        if (slot.Complete) return Results.Json(new NearbyProtocol.FileStatus { Received = slot.Size, Complete = true });

        // The same file arriving twice at once is not something to interleave.
        if (!await slot.Busy.WaitAsync(0)) return Results.Json(new { error = "Busy." }, statusCode: 423);
        try
        {
            long at = Received(slot);
            // Example: with 1000 bytes on disk and offset 0, the reply is 409 with Received 1000,
            // telling the sender where to resume.
            if (offset != at) return Results.Json(new NearbyProtocol.FileStatus { Received = at }, statusCode: 409);

            s.Last = _clock();

            // Append mode continues the existing part file, which is valid because offset was just
            // checked against its length.
            using (var fs = new FileStream(slot.TempPath, FileMode.Append, FileAccess.Write, FileShare.Read, 81920, useAsync: true))
            {
                byte[] buffer = new byte[256 * 1024];
                long total = at;
                try
                {
                    int n;
                    while ((n = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0)
                    {
                        // This check runs before each write, so the part file never holds more
                        // than the offered size.
                        if (total + n > slot.Size) return Results.Json(new { error = "More data than offered." }, statusCode: 413);
                        await fs.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, n), ctx.RequestAborted);
                        total += n; s.Done += n;
                        DateTime now = _clock();
                        s.Last = now;
                        // Progress events are throttled to one per 250 ms per session; LastEvent
                        // starts at its default, so the first chunk always reports.
                        if ((now - s.LastEvent).TotalMilliseconds > 250)
                        {
                            s.LastEvent = now;
                            Event?.Invoke(new NearbyReceiveEvent("progress", s.Token, s.SenderId, s.SenderName, slot.Name, s.Done, s.Total, null));
                        }
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException)
                {
                    // A disconnect or I/O error answers 499 with the count written so far, and
                    // those bytes stay on disk for a resume.
                    return Results.Json(new NearbyProtocol.FileStatus { Received = total }, statusCode: 499);
                }
            }

            // A body that ends early is a normal partial upload: the reply is 200 with the count,
            // not marked complete.
            if (new FileInfo(slot.TempPath).Length < slot.Size)
                return Results.Json(new NearbyProtocol.FileStatus { Received = Received(slot) });

            // Complete means the bytes hash to what was offered.
            string actual;
            // Closed before a damaged file is deleted below.
            await using (var fs = new FileStream(slot.TempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            // On a hash mismatch the part file is deleted and its size taken back out of Done, so
            // the sender must start the file again from 0.
            if (actual != slot.Sha)
            {
                try { File.Delete(slot.TempPath); } catch (IOException) { }
                s.Done = Math.Max(0, s.Done - slot.Size);
                return Results.Json(new { error = "The file arrived damaged (checksum)." }, statusCode: 422);
            }
            slot.Complete = true;
        }
        finally { slot.Busy.Release(); }

        // This runs after the lock is released; Finish checks Finished under a lock, so two
        // uploads completing together finish the session once.
        if (s.Slots.All(x => x.Complete)) Finish(s);
        return Results.Json(new NearbyProtocol.FileStatus { Received = slot.Size, Complete = true });
    }

    /// <summary>
    /// Everything arrived and verified: only now do the files take their real names.
    /// A name taken while we were receiving is taken by the time we
    /// look, so every name is chosen here, just before it goes.
    /// </summary>
    private void Finish(Session s)
    {
        lock (s) { if (s.Finished) return; s.Finished = true; }

        var saved = new List<string>();
        foreach (Slot slot in s.Slots)
        {
            // Each destination name is chosen just before its move, so names taken during the
            // transfer are seen.
            string dest = UniquePath(s.Folder, slot.Name);
            File.Move(slot.TempPath, dest);
            saved.Add(dest);
        }
        try { Directory.Delete(s.TempDir, true); } catch (IOException) { }
        _sessions.TryRemove(s.Token, out _);
        Event?.Invoke(new NearbyReceiveEvent("completed", s.Token, s.SenderId, s.SenderName, null, s.Total, s.Total, saved));
    }

    /// <summary>"Name (2).ext" rather than overwriting.</summary>
    public static string UniquePath(string folder, string name)
    {
        // Example: if song.mp3 exists, song (2).mp3 is tried, then song (3).mp3; an existing
        // directory also counts as taken.
        string path = Path.Combine(folder, name);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int n = 2; ; n++)
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
        }
    }

    /// <summary>
    /// The same Finished guard as in Finish means a session either ends or finishes, never both,
    /// and ending deletes its partial files.
    /// </summary>
    private void End(Session s, string kind, string? why = null)
    {
        lock (s) { if (s.Finished) return; s.Finished = true; }
        _sessions.TryRemove(s.Token, out _);
        try { Directory.Delete(s.TempDir, true); } catch (IOException) { }
        Event?.Invoke(new NearbyReceiveEvent(kind, s.Token, s.SenderId, s.SenderName, why, s.Done, s.Total, null));
    }

    private async Task CleanLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancelling the token ends the delay with OperationCanceledException, which
                // leaves the loop quietly.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                DateTime now = _clock();
                foreach (Session s in _sessions.Values.Where(x => now - x.Last > SessionIdle).ToList())
                    End(s, "failed", "It stopped for too long.");
                // Nonces older than 10 minutes are forgotten, keeping the replay table bounded.
                foreach (string k in _nonces.Where(kv => now - kv.Value > TimeSpan.FromMinutes(10)).Select(kv => kv.Key).ToList())
                    _nonces.TryRemove(k, out _);
            }
        }
        catch (OperationCanceledException) { }
    }
}
