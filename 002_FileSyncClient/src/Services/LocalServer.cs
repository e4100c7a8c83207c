/*
 * Runs the PC's HTTPS server for paired phones on a fixed port, using a self-signed certificate
 * built from the stored private key. StartAsync chains LogProblems, AllowBrowserServices,
 * RequireSignedRequest, RefuseWhatThePlanStops and RefuseUploadsWhileLocked before the routes, and
 * RequireSignedRequest is the only place that stores ctx.Items["device"], which later middleware
 * and handlers read. StartLockedAsync builds a reduced server that allows only unlocking, leaving,
 * status and info, and answers everything else with 423. The static CurrentPlan and AppService are
 * shared with the middleware, and _app allows one running server at a time until StopAsync clears
 * it.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
namespace FileSyncClient.Services;
public sealed partial class LocalServer {
    /// <summary>
    /// A request within 300 seconds of the PC clock passes the time check; outside that window it
    /// is also compared with the device's newest accepted time.
    /// </summary>
    const int MaxClockSkewSeconds = 300;
    /// <summary>
    /// POST bodies are read into memory to be hashed, so they are capped at 1,000,000 bytes.
    /// </summary>
    const long MaxJsonBodyBytes = 1_000_000;
    /// <summary>
    /// Newest X-Time accepted from each device; it only moves forward, through Math.Max.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<long, long> NewestRequest = new();
    /// <summary>
    /// Set by StartAsync; while it is null, RefuseWhatThePlanStops lets everything through and
    /// /v1/app is not held back by a plan.
    /// </summary>
    internal static Plan.PlanState CurrentPlan;
    /// <summary>
    /// Null while the locked server runs or when StartAsync got no app store; RequireSignedRequest
    /// then answers /v1/app with 423.
    /// </summary>
    internal static Apps.AppAuth AppService;

    /// <summary>
    /// The same port is used by both the full and the locked server.
    /// </summary>
    static int ResolvePort() => 47800;
    public static readonly int Port = ResolvePort();
    WebApplication _app;
    /// <summary>
    /// A second call while a server is running returns at once; the optional stores only add their
    /// routes when they are supplied.
    /// </summary>
    public async Task StartAsync(AppSettings settings, PhotoStore store, DriveStore drive, ChatService chat,
        EncryptionManager encryption, Func<Task> encryptionSyncNow, ShareStore shares = null,
        Func<object, Task<JsonElement>> shareApi = null, Faces.FaceStore faces = null, Faces.FaceScanner faceScanner = null,
        FromPhone.FromPhoneStore fromPhone = null, ToPhone.ToPhoneStore toPhone = null, Replica.ReplicaProvider replica = null, Plan.PlanState plan = null,
        Apps.AppGrantStore apps = null, Ocr.OcrStore ocr = null, Ocr.OcrScanner ocrScanner = null) {
        if (_app is not null) return;
        CurrentPlan = plan;
        // AppAuth reads time through a delegate, so it uses the plan's trusted clock once one
        // exists and falls back to UtcNow otherwise.
        AppService = apps is null ? null : new Apps.AppAuth(apps, () => CurrentPlan?.TrustedNow() ?? DateTime.UtcNow);
        var b = WebApplication.CreateSlimBuilder();
        // Framework logging is switched off; LogProblems writes crashes and refused requests to
        // AppLog instead.
        b.Logging.ClearProviders();
        var cert = MakeCertificate(settings);
        b.WebHost.ConfigureKestrel(k => {
            // No Kestrel body limit, so large uploads can stream through; POST bodies are capped
            // separately in RequireSignedRequest.
            k.Limits.MaxRequestBodySize = null;
            // Listens on every interface so phones on the local network can connect.
            k.ListenAnyIP(Port, o => o.UseHttps(cert));
        });
        var app = b.Build();
        // Order matters: LogProblems is outermost so it sees every exception and final status;
        // AllowBrowserServices answers preflights before any signature is needed;
        // RequireSignedRequest sets the device that the plan and lock checks read.
        app.Use(LogProblems);
        app.Use(AllowBrowserServices);
        app.Use(RequireSignedRequest);
        app.Use(RefuseWhatThePlanStops);
        // Encrypted storage is checked globally so a newly added upload route cannot miss it.
        app.Use(RefuseUploadsWhileLocked(encryption));
        MapRoutes(app, settings, store, encryption, encryptionSyncNow, drive, chat);
        MapDriveRoutes(app, drive, encryption, store);
        // Both app route sets depend on the app grant store, so they are mapped only when one is
        // given.
        if (apps is not null) {
            Apps.AppRoutes.MapService(app, drive, encryption);
            Apps.AppRoutes.MapPhone(app, apps, drive, settings, new Apps.AppRequests(apps, () => CurrentPlan?.TrustedNow() ?? DateTime.UtcNow));
        }
        if (replica is not null) Replica.ReplicaRoutes.Map(app, replica);
        ChatRoutes.Map(app, chat, encryption);
        // Sharing needs its own routes only when the add-on is active. Passing null keeps a
        // basic build exactly as it was.
        if (shares is not null && shareApi is not null) ShareRoutes.Map(app, store, shares, shareApi, drive);
        CollectionRoutes.Map(app);
        if (faces is not null && faceScanner is not null)
            Faces.FaceRoutes.Map(app, store, faces, faceScanner);
        if (ocr is not null && ocrScanner is not null)
            Ocr.OcrRoutes.Map(app, store, ocr, ocrScanner);
        if (fromPhone is not null) FromPhone.FromPhoneRoutes.Map(app, fromPhone, drive);
        if (toPhone is not null) ToPhone.ToPhoneRoutes.Map(app, toPhone, encryption);
        PhoneSettingsRoutes.Map(app);
        LockedRoutes.Map(app, store, encryption, encryptionSyncNow);
        // _app is set only after the server has started, so if StartAsync throws a later call can
        // try again.
        await app.StartAsync();
        _app = app;
    }
    public async Task StopAsync() {
        // Does nothing when no server is running; clearing _app afterwards lets either start
        // method run again.
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
    /// <summary>
    /// The key comes from settings, so the certificate keeps the same public key across restarts
    /// even though it is rebuilt each time. It is valid from a day back to tolerate clock
    /// differences and is re-imported from PFX, so the returned certificate holds its own private
    /// key after key and cert are disposed.
    /// </summary>
    static X509Certificate2 MakeCertificate(AppSettings settings) {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(settings.PrivateKeyBytes, out _);
        var req = new CertificateRequest("CN=FileSync PC", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        return new X509Certificate2(cert.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable);
    }

    // A phone hands over its key so this PC can unlock its encrypted files.
    static void MapUnlockRoute(WebApplication app, EncryptionManager encryption, Func<Task> encryptionSyncNow) {
        // Shared by the full and the locked server, so a phone can unlock in either state.
        app.MapPost("/v1/encryption/unlock", async (HttpContext ctx) => {
            UnlockRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<UnlockRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }

            // The device must map to an account; otherwise the key has no owner and the request is
            // refused with 400.
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            if (user is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);

            byte[] key;
            // A null body or key decodes as "", giving an empty array; only malformed base64 is
            // refused here.
            try { key = Convert.FromBase64String(body?.Key ?? ""); }
            catch (FormatException) { return Results.Json(new { error = "That is not a valid key." }, statusCode: 400); }
            // If the PC does not yet know this account uses phone unlock, it waits for a sync
            // first so UnlockFromPhone sees current settings.
            if (!encryption.UsesPhoneUnlock(user.Value)) await encryptionSyncNow();
            string error = encryption.UnlockFromPhone(user.Value, key);
            // A non-null error string means the key was refused.
            if (error is not null) return Results.Json(new { error }, statusCode: 403);
            // After a successful unlock the sync runs without being awaited, so the reply is not
            // held up by it.
            _ = encryptionSyncNow();
            return Results.Json(new { ok = true, expires_in_seconds = (int)EncryptionManager.PhoneUnlockTtl.TotalSeconds });
        });
    }

    // A small server for a locked PC: only what a phone needs to unlock it or leave.
    public async Task StartLockedAsync(AppSettings settings, EncryptionManager encryption, Func<Task> encryptionSyncNow) {
        // Clearing AppService makes /v1/app answer 423, since there is no account layer while
        // locked.
        if (_app is not null) return;
        AppService = null;
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        var cert = MakeCertificate(settings);
        b.WebHost.ConfigureKestrel(k => {
            k.Limits.MaxRequestBodySize = null;
            k.ListenAnyIP(Port, o => o.UseHttps(cert));
        });
        var app = b.Build();
        app.Use(LogProblems);
        // Only logging and signature checks run here; plan and upload-lock middleware are left out
        // because nothing can be stored anyway.
        app.Use(RequireSignedRequest);

        MapUnlockRoute(app, encryption, encryptionSyncNow);

        // Leaving must reach a PC the phone cannot talk to over HTTPS any more. Without it the
        // phone unpairs itself locally and the PC keeps the name a second time, refusing a fresh
        // pairing until this one is forgotten by hand.
        app.MapPost("/v1/pairing/leave", (HttpContext ctx) => {
            // Drop takes the signed device id, so only a phone can remove its own pairing.
            PairingGuard.Drop((long)ctx.Items["device"]);
            return Results.Json(new { ok = true });
        });
        app.MapPost("/v1/encryption/nudge", async () => { await encryptionSyncNow(); return Results.Json(new { ok = true }); });
        // Reports locked as true with zero progress counts, since no conversion can run while the
        // PC is locked.
        app.MapGet("/v1/encryption/status", (HttpContext ctx) => {
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            if (user is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            return Results.Json(new {
                enabled = encryption.IsEnabledFor(user.Value), has_key = encryption.HasKeyFor(user.Value),
                locked = true, phone_unlock = encryption.UsesPhoneUnlock(user.Value),
                converting = false, total = 0, done = 0, failed = 0,
                to_encrypted = encryption.IsEnabledFor(user.Value), pending = 0
            });
        });
        // A locked PC is still found on the network, so the phone can tell the user why nothing
        // is moving instead of silently sitting offline.
        app.MapGet("/v1/info", (HttpContext ctx) => {
            // Sizes and counts are zero and locked is true; phone_unlock is false for an unknown
            // device.
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            return Results.Json(new { locked = true,
                phone_unlock = user.HasValue && encryption.UsesPhoneUnlock(user.Value),
                name = settings.DeviceName, library_id = settings.LibraryId,
                total_bytes = 0, free_bytes = 0, app_bytes = 0, photo_count = 0, version = 1 });
        });
        // Everything else is refused outright rather than answered as empty, so a locked PC can
        // never look like one with nothing on it and be left for days.
        app.MapFallback(() => Results.Json(new {
            error = "This PC is locked: it is waiting for your phone or your account to provide the key.",
            code = "pc_locked"}, statusCode: 423));
        await app.StartAsync();
        _app = app;
    }

    // Checked globally so a newly added upload route cannot miss it.
    internal static Func<HttpContext, RequestDelegate, Task> RefuseUploadsWhileLocked(EncryptionManager encryption) =>
        async (ctx, next) => {
            // Only PUTs to photo, Drive file and chat upload paths are checked; other requests,
            // and requests with no device in Items such as /v1/app, go straight on.
            string path = ctx.Request.Path.Value ?? "";
            bool upload = ctx.Request.Method == "PUT" &&
                (path.StartsWith("/v1/photos/") || path == "/v1/drive/file" || path == "/v1/chat/upload");
            // The type pattern skips the check when RequireSignedRequest stored no device, which
            // happens on the /v1/app branch.
            if (upload && ctx.Items["device"] is long device) {
                long? user = TrustedPhones.Info(device)?.UserId;
                // Matches the encrypt and locked query flags that the photo PUT passes on to
                // PhotoStore.
                bool newEncrypted = ctx.Request.Query["encrypt"] == "1" || ctx.Request.Query["locked"] == "1";
                // This account's PC files need its key, so uploads wait rather than storing in the clear
                bool locked = user.HasValue &&
                    (encryption.IsLocked(user.Value) || (newEncrypted && encryption.KeyForUser(user) is null));
                // A locked Drive blocks Drive uploads for every account. For example, a PUT
                // /v1/photos/{hash}?encrypt=1 from an account without a key gets 423, while the
                // same PUT without the flag passes unless the account is locked.
                if (path == "/v1/drive/file" && encryption.DriveLocked()) locked = true;
                if (locked) {
                    // The 423 reply is written here and the chain stops, so the upload body is
                    // never read.
                    ctx.Response.StatusCode = 423;
                    await ctx.Response.WriteAsJsonAsync(new { error = "This PC is locked: your encrypted files need your phone to unlock it.", code = "pc_locked" });
                    return;
                }
            }
            await next(ctx);
        };



    /// <summary>
    /// Checks that a request comes from a paired phone and then stores its device id in ctx.Items
    /// for every later step. Steps run in this order: path filter, app branch, headers, key lookup,
    /// body hash, signature, clock check, pairing check, then the load meter around the rest of the
    /// chain.
    /// </summary>
    static async Task RequireSignedRequest(HttpContext ctx, RequestDelegate next) {
        var req = ctx.Request;
        // Anything outside /v1 is 404 before authentication, so no other path reaches a handler.
        if (!req.Path.StartsWithSegments("/v1")) {
            await Reject(ctx, StatusCodes.Status404NotFound, "Not found."); return;
        }
        // Browser-facing routes authenticate on their own, since a browser cannot sign
        // requests the way a phone does.
        if (req.Path.StartsWithSegments("/v1/app-ask")) { await next(ctx); return; }
        // StartsWithSegments matches whole segments, so "/v1/app-ask" does not fall into this
        // branch and is handled by the line above.
        if (req.Path.StartsWithSegments("/v1/app")) {
            // Compared with false so a null plan counts as allowing the Drive feature.
            if (AppService is null || CurrentPlan?.Allows(Plan.PlanState.Drive) == false) {
                // Locked or on a basic plan: there is no account layer to authenticate against.
                ctx.Response.StatusCode = StatusCodes.Status423Locked;
                await ctx.Response.WriteAsJsonAsync(new { error = "This PC is locked or not ready yet.", code = "locked", retry_after = 30 });
                return;
            }
            // AppService authenticates the browser request itself and continues the chain;
            // ctx.Items["device"] is not set on this path.
            await AppService.Handle(ctx, _ => next(ctx));
            return;
        }
        // Both headers must parse as whole numbers; a missing one gives 401 before any key lookup.
        if (!long.TryParse(req.Headers["X-Device"], out long deviceId)
            || !long.TryParse(req.Headers["X-Time"], out long time)) {
            await Reject(ctx, 401, "Missing X-Device or X-Time."); return;
        }

        // Worked out early but applied only after the signature passes; a skewed time is not on
        // its own a reason to refuse.
        bool skewed = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time) > MaxClockSkewSeconds;
        var key = TrustedPhones.Get(deviceId);
        if (key is null) {
            await Reject(ctx, 401, "This device is not paired."); return;
        }

        string bodyHash;
        // For PUT the hash is taken from X-Content-Sha256 as sent rather than computed here, so
        // large uploads stream without being buffered; the signature covers the hash the phone
        // sent.
        if (req.Method == "PUT") {
            bodyHash = req.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
        } else if (req.Method == "POST") {
            // A POST without Content-Length is refused with 413 just as an oversized one is, since
            // the body is read whole to be hashed.
            if (req.ContentLength is null or > MaxJsonBodyBytes) {
                await Reject(ctx, StatusCodes.Status413PayloadTooLarge, "Body too large."); return;
            }
            // Buffering lets the body be read twice; resetting Position to 0 lets the handler's
            // ReadFromJsonAsync read it again from the start.
            req.EnableBuffering();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            req.Body.Position = 0;
            bodyHash = Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant();
        } else {
            // GET, DELETE, HEAD and other methods sign the SHA-256 of zero bytes as their body
            // hash.
            bodyHash = Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant();
        }
        // RawTarget is the path and query exactly as sent, so the query string is covered by the
        // signature and no normalisation can change it.
        string canonicalPath = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
        // The signed text is method, target, time and body hash on separate lines, such as "GET",
        // "/v1/drive?path=Docs", the X-Time value and the hex hash joined by newlines.
        byte[] material = Encoding.UTF8.GetBytes($"{req.Method}\n{canonicalPath}\n{time}\n{bodyHash}");
        byte[] signature;
        // Bad base64 gets the same 401 as a wrong signature.
        try { signature = Convert.FromBase64String(req.Headers["X-Sig"].ToString()); }
        catch (FormatException) { await Reject(ctx, 401, "Bad signature."); return; }
        if (!key.VerifyData(material, signature, HashAlgorithmName.SHA256)) {
            await Reject(ctx, 401, "Bad signature."); return;
        }

        // The first request from a device finds 0, so it passes this check whatever its clock
        // says.
        long newest = NewestRequest.GetOrAdd(deviceId, 0);
        // Refused only when the time is both outside 300 s of the PC clock and more than 5 s older
        // than the newest accepted time. With PC time 10000 and newest 9990, a time of 9000 is
        // refused, while 9988 passes even though it is skewed.
        if (skewed && time < newest - 5) {
            await Reject(ctx, 401, "Clock difference too large."); return;
        }
        // Keeps the larger of the old and new times, so an older request that passed never pulls
        // the mark back.
        NewestRequest.AddOrUpdate(deviceId, time, (_, old) => Math.Max(old, time));
        // The plan gets each signed phone time, a clock source that has passed the signature
        // check.
        CurrentPlan?.ObservePhoneTime(time);
        {
            var ip = ctx.Connection.RemoteIpAddress;
            // Marks the device as seen, whether it came over loopback, and whether the request
            // counts as active rather than passive.
            PhoneActivity.Seen(deviceId, ip is not null && IPAddress.IsLoopback(ip),
                !PhoneActivity.IsPassive(req.Method, req.Path.Value ?? ""));
        }
        // An earlier unpair must not be followed by a signed upload on the old TCP connection
        if (!await PairingGuard.StillPaired(deviceId)) {
            await Reject(ctx, 401, "This device is not paired."); return;
        }

        // This is the only place the device id is stored; later middleware and handlers read it
        // from here.
        ctx.Items["device"] = deviceId;
        // Upload and download work counts, so a PC busy with several phones can say so.
        // Checks and small requests do not.
        var meter = LoadMeter.Current;
        // Only requests LoadMeter counts as transfers are metered, and the finally below ends them
        // even when a handler throws or is cancelled.
        bool transfer = meter is not null && LoadMeter.IsTransfer(req.Method, req.Path.Value ?? "");
        if (transfer) meter.BeginTransfer(deviceId);
        try { await next(ctx); }
        finally { if (transfer) meter.EndTransfer(deviceId); }
    }

    static async Task RefuseWhatThePlanStops(HttpContext ctx, RequestDelegate next) {
        // FeatureFor returns null for routes no plan feature covers, and those always pass.
        string feature = Plan.PlanGate.FeatureFor(ctx.Request.Method, ctx.Request.Path.Value ?? "");
        // Skipped with no plan or no device, which leaves the /v1/app branch to its own checks.
        if (feature is not null && CurrentPlan is not null && ctx.Items["device"] is long device
            && !CurrentPlan.Allows(feature, device)) {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            // The reply names the feature, so the phone can say which part of the plan is missing.
            await ctx.Response.WriteAsJsonAsync(new { error = Plan.PlanGate.Message(feature), code = "plan_locked", feature });
            return;
        }
        await next(ctx);
    }

    // What the plan allows this phone, and until when.
    static object PlanFor(long device) =>
        CurrentPlan?.ForPhone(device) is { } plan ? new { features = plan.Item1, ends_at = plan.Item2?.ToString("o") } : null;

    /// <summary>
    /// Writes the status and an error object, then returns; callers must not call next after it.
    /// </summary>
    static async Task Reject(HttpContext ctx, int status, string message) {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { error = message });
    }
    static void MapRoutes(WebApplication app, AppSettings settings, PhotoStore store,
            EncryptionManager encryption, Func<Task> encryptionSyncNow, DriveStore drive, ChatService chat) {
        // One Thumbnails instance serves every gallery thumbnail request.
        var thumbs = new Thumbnails(store);

        app.MapPost("/v1/netbench/prepare", async () => Results.Json(await NetBenchHost.PrepareAsync()));
        app.MapPost("/v1/netbench/run", async (HttpContext ctx) => {
            NetBenchRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<NetBenchRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            // A null body gives a null result and a 400; a null Id or Peer is passed as "".
            var result = body is null ? null : NetBenchHost.Run(body.Id ?? "", body.Peer ?? "");
            return result is null ? Results.Json(new { error = "Unknown test or address." }, statusCode: 400) : Results.Json(result);
        });
        app.MapPost("/v1/netbench/fsu", async (HttpContext ctx) => {
            NetBenchRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<NetBenchRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            var result = body is null ? null : NetBenchHost.RunFsu(body.Id ?? "", body.Peer ?? "");
            // Same checks as /run, sent to NetBenchHost.RunFsu instead.
            return result is null ? Results.Json(new { error = "Unknown test or address." }, statusCode: 400) : Results.Json(result);
        });

        app.MapGet("/v1/netbench/result", (HttpContext ctx) => {
            // Polling for the number. Kept separate from /run so a dropped reply cannot abandon it.
            var result = NetBenchHost.Result(ctx.Request.Query["id"].ToString());
            return result is null ? Results.Json(new { error = "No such test." }, statusCode: 404) : Results.Json(result);
        });


        app.MapPost("/v1/encryption/nudge", async () => { await encryptionSyncNow(); return Results.Json(new { ok = true }); });
        // Enabling needs the account's key: when it is missing, a sync runs and the key is checked
        // again, and 409 follows if it is still absent. Disabling needs no key.
        app.MapPost("/v1/encryption/folder", async (HttpContext ctx) => {
            FolderEncryptionRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<FolderEncryptionRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            // An unknown device, a missing list or more than 1000 hashes all get the same 400.
            if (user is null || body?.Hashes is null || body.Hashes.Count > 1000)
                return Results.Json(new { error = "Send up to 1000 hashes." }, statusCode: 400);
            if (body.Enabled && !encryption.HasKeyFor(user.Value)) await encryptionSyncNow();
            if (body.Enabled && !encryption.HasKeyFor(user.Value))
                return Results.Json(new { error = "This PC does not have your encryption key yet. Try again in a minute." }, statusCode: 409);
            // Runs off the request thread and only touches photos in this account's folders.
            int changed = await Task.Run(() => store.SetFolderEncrypted(body.Hashes, body.Enabled, TrustedPhones.FoldersOfUser(user.Value)));
            // The sync that applies the change runs without being awaited.
            _ = encryptionSyncNow();
            AppLog.Info("encryption", $"Account {user}: {changed} photo(s) {(body.Enabled ? "now belong to an encrypted folder" : "no longer belong to an encrypted folder")}");
            return Results.Json(new { changed });
        });
        MapUnlockRoute(app, encryption, encryptionSyncNow);
        // Turning offline mode on first makes sure the key has synced; SetOffline returns a
        // non-null error when it refuses, and that becomes 409.
        app.MapPost("/v1/encryption/offline", async (HttpContext ctx) => {
            OfflineRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<OfflineRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            if (user is null || body is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            if (body.On && !encryption.HasKeyFor(user.Value)) await encryptionSyncNow();
            string error = encryption.SetOffline(user.Value, body.On);
            if (error is not null) return Results.Json(new { error }, statusCode: 409);
            AppLog.Info("encryption", $"Account {user}: offline mode {(body.On ? "on (" + (encryption.OfflineProtection(user.Value) ?? "no key stored") + ")" : "off")}");
            return Results.Json(new { ok = true, offline = body.On, offline_protection = encryption.OfflineProtection(user.Value) });
        });
        // While a conversion is running, total and done come from it; otherwise total is the
        // pending count and done is 0, so 12 pending gives total 12, done 0.
        app.MapGet("/v1/encryption/status", (HttpContext ctx) => {
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            if (user is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            bool enabled = encryption.IsEnabledFor(user.Value);
            var c = encryption.StatusOf(user.Value);
            int pending = encryption.PendingFor(user.Value, store);
            return Results.Json(new { enabled, has_key = encryption.HasKeyFor(user.Value), locked = encryption.IsLocked(user.Value),
                phone_unlock = encryption.UsesPhoneUnlock(user.Value),
                offline = encryption.IsOffline(user.Value), offline_protection = encryption.OfflineProtection(user.Value),
                converting = c?.Running ?? false, total = c is { Running: true } ? c.Total : pending, done = c is { Running: true } ? c.Done : 0,
                failed = c?.Failed ?? 0, to_encrypted = c?.ToEncrypted ?? enabled, pending });
        });
        // Per-account flags read false for an unknown device, while the store and size figures
        // cover the whole PC.
        app.MapGet("/v1/info", (HttpContext ctx) => {
            var s = store.Summary();
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            return Results.Json(new {
                locked = user is not null && encryption.IsLocked(user.Value),
                phone_unlock = user is not null && encryption.UsesPhoneUnlock(user.Value),
                offline = user is not null && encryption.IsOffline(user.Value),
                plan = PlanFor((long)ctx.Items["device"]),
                name = settings.DeviceName, library_id = settings.LibraryId,
                total_bytes = s.TotalBytes, free_bytes = s.FreeBytes, app_bytes = s.AppBytes, photo_count = s.Count,
                drive_bytes = drive.UsedBytes(), chat_bytes = FolderSize.Of(chat.ChatFolder),
                warning = settings.BackupSameDriveWarning(), version = 1 });
        });

        // Speed tests between the phone and this PC.
        app.MapGet("/v1/speed/ping", () => Results.NoContent());
        // Writes the shared chunk until the time limit passes or the phone disconnects; the
        // cancellation is swallowed so EndTransfer always records the average.
        app.MapGet("/v1/speed/down", async (HttpContext ctx, long id, int? seconds) => {
            long device = (long)ctx.Items["device"];
            if (!SpeedTests.BeginTransfer(device, id, "down"))
                return Results.Json(new { error = "No such test." }, statusCode: 404);
            // Limited to 1 to 15 seconds: 60 becomes 15 and 0 becomes 1; with no value,
            // PhaseSeconds is used.
            int limit = Math.Clamp(seconds ?? SpeedTests.PhaseSeconds, 1, 15);
            var meter = new SpeedTests.Meter();
            ctx.Response.ContentType = "application/octet-stream";
            byte[] chunk = SpeedTests.Chunk;
            try {
                while (meter.Seconds < limit && !ctx.RequestAborted.IsCancellationRequested) {
                    await ctx.Response.Body.WriteAsync(chunk, ctx.RequestAborted);
                    meter.Add(chunk.Length);
                    // Tick returns a sample only now and then, and each one is stored against this
                    // device, test and direction.
                    if (meter.Tick() is { } sample) SpeedTests.AddSample(device, id, "down", sample.Item1, sample.Item2);
                }
            }
            catch (OperationCanceledException) { }
            SpeedTests.EndTransfer(device, id, "down", meter.AverageMbps());
            return Results.Empty;
        });
        // Reads until the body ends or the request is cancelled; mine counts only this request's
        // bytes and is sent back to the phone.
        app.MapPut("/v1/speed/up", async (HttpContext ctx, long id) => {
            long device = (long)ctx.Items["device"];
            if (!SpeedTests.BeginTransfer(device, id, "up"))
                return Results.Json(new { error = "No such test." }, statusCode: 404);
            var meter = SpeedTests.UploadMeter(device, id);
            byte[] buffer = new byte[81920];
            long mine = 0;
            try {
                int read;
                while ((read = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0) {
                    mine += read;
                    meter.Add(read);
                    if (meter.Tick() is { } sample) SpeedTests.AddSample(device, id, "up", sample.Item1, sample.Item2);
                }
            }
            catch (OperationCanceledException) { }
            return Results.Json(new { bytes = mine });
        });
        app.MapPost("/v1/speed/start", async (HttpContext ctx) => {
            SpeedStartRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<SpeedStartRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            // Refused with 404 when the body is null or SpeedTests.Start does not recognise the
            // test id for this device.
            return body is not null && SpeedTests.Start((long)ctx.Items["device"], body.Id, body.PingMs)
                ? Results.Json(new { ok = true })
                : Results.Json(new { error = "No such test." }, statusCode: 404);
        });
        app.MapPost("/v1/speed/result", async (HttpContext ctx) => {
            SpeedResultRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<SpeedResultRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            if (body is null) return Results.Json(new { error = "Bad JSON." }, statusCode: 400);
            long device = (long)ctx.Items["device"];
            // A blank Error finishes the test on the given route; otherwise it fails with the
            // message cut to at most 200 characters.
            bool done = string.IsNullOrWhiteSpace(body.Error)
                ? SpeedTests.Finish(device, body.Id, body.Route)
                : SpeedTests.Fail(device, body.Id, body.Error.Length > 200 ? body.Error.Substring(0, 200) : body.Error);
            return done ? Results.Json(new { ok = true }) : Results.Json(new { error = "No such test." }, statusCode: 404);
        });

        app.MapPost("/v1/photos/missing", async (HttpContext ctx) => {
            MissingRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<MissingRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            // At most 5000 hashes per request; the reply lists the ones the store does not have.
            if (body?.Hashes is null || body.Hashes.Count > 5000)
                return Results.Json(new { error = "Send up to 5000 hashes." }, statusCode: 400);
            return Results.Json(new { missing = store.Missing(body.Hashes) });
        });
        // Paging happens before the owner filter, so a page can hold fewer than limit items, and
        // with an unknown device it is always empty.
        app.MapGet("/v1/photos", (HttpContext ctx, int? offset, int? limit) => {
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            // Kept for older clients. New ones use /v1/gallery.
            return Results.Json(store.List(offset ?? 0, limit ?? 200)
                .Where(p => user is not null && p.Owner is string o && TrustedPhones.UserOfFolder(o) == user)
                .Select(p => new { hash = p.Hash, name = p.Name, taken = p.Taken, size = p.Size, type = p.Type }));
        });

        // Only the requesting phone's own files, not the whole room. Paging is keyed on the
        // change counter rather than the total, so an upload or a deletion in the middle of a
        // scroll can never skip, repeat, or shift what is already on screen.
        app.MapGet("/v1/gallery", (HttpContext ctx, long? after, int? limit) => {
            // A device with no account gets 400 rather than an empty gallery.
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            if (user is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            var owners = TrustedPhones.FoldersOfUser(user.Value);
            var rows = store.ListForOwners(owners, after ?? 0, limit ?? 500);
            // The names field is a short fingerprint of the device label on each folder: SHA-1 of
            // "folder=device" pairs sorted without regard to case and joined by "|", cut to 12 hex
            // characters. It changes whenever a folder's label changes.
            string revision = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
                string.Join("|", owners.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => f + "=" + TrustedPhones.DeviceOfFolder(f, user.Value)))))).Substring(0, 12);
            // last stays at after when nothing came back, so the next call asks from the same
            // point; more is true when the row count reaches the limit clamped to 1 to 1000, so
            // 500 rows at limit 500 asks for another page.
            return Results.Json(new {
                names = revision,
                items = rows.Select(p => new { seq = p.Seq, hash = p.Hash, name = p.Name, taken = p.Taken,
                    size = p.Size, type = p.Type, album = p.Album, device = TrustedPhones.DeviceOfFolder(p.Owner, user.Value) }),
                last = rows.Count == 0 ? after ?? 0 : rows[^1].Seq,
                more = rows.Count >= Math.Clamp(limit ?? 500, 1, 1000)
            });
        });

        // A small JPEG for the gallery grid, only for photos that belong to the asking account.
        app.MapGet("/v1/photos/{hash}/thumb", async (HttpContext ctx, string hash, int? size) => {
            // A photo of another account gets the same 404 as a missing one.
            if (!PhotoStore.IsHash(hash)) return Results.Json(new { error = "Bad hash." }, statusCode: 400);
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            string owner = store.OwnerOf(hash);
            if (user is null || owner is null || TrustedPhones.UserOfFolder(owner) != user)
                return Results.Json(new { error = "Not found." }, statusCode: 404);
            string path;
            // A cancelled thumbnail returns an empty reply instead of an error.
            try { path = await thumbs.GetAsync(hash, size ?? 256, ctx.RequestAborted); }
            catch (OperationCanceledException) { return Results.Empty; }
            if (path is null) return Results.Json(new { error = "No preview for this file." }, statusCode: 404);
            // Cached as immutable for a year, since the URL names the photo by its hash.
            ctx.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            return Results.File(thumbs.OpenRead(path), "image/jpeg");
        });

        // X-Complete marks a photo already stored; otherwise X-Received gives the partial length
        // to resume from.
        app.MapMethods("/v1/photos/{hash}", new[] { "HEAD" }, (HttpContext ctx, string hash) => {
            if (!PhotoStore.IsHash(hash)) return Results.BadRequest();
            if (store.Has(hash)) {
                ctx.Response.Headers["X-Complete"] = "1";
                return Results.Ok();
            }
            ctx.Response.Headers["X-Received"] = store.PartialLength(hash).ToString();
            return Results.Ok();
        });
        app.MapPut("/v1/photos/{hash}", async (HttpContext ctx, string hash,
            string? name, string? taken, string? album, string? space, string? encrypt, string? locked) => {
            if (!PhotoStore.IsHash(hash)) return Results.Json(new { error = "Bad hash." }, statusCode: 400);
            // Unlike a Drive upload, a photo must have at least one byte.
            if (!long.TryParse(ctx.Request.Headers["X-Total-Size"], out long total) || total <= 0)
                return Results.Json(new { error = "X-Total-Size is required." }, statusCode: 400);
            long.TryParse(ctx.Request.Headers["X-Offset"], out long offset);
            // Refusing up front avoids accepting a large upload only to discard it
            if (total - offset > store.FreeBytes())
                return Results.Json(new { error = "Not enough free space on the PC." }, statusCode: 507);
            // Stored in its own space only when space=1 and the album is non-blank and at most 200
            // characters.
            bool inSpace = space == "1" && !string.IsNullOrWhiteSpace(album) && album.Length <= 200;
            // Recorded with the photo so each phone's files stay apart
            string deviceFolder = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            // The encrypt and locked flags here are the ones RefuseUploadsWhileLocked checked
            // before the handler ran.
            var result = await store.ReceiveAsync(hash, name ?? hash, taken, offset, total, ctx.Request.Body, ctx.RequestAborted, album?.Trim(), inSpace, deviceFolder,
                encrypt == "1", locked == "1");
            ctx.Response.Headers["X-Received"] = result.Received.ToString();
            // Only a newly stored photo counts as backup progress, and partial chunks are not
            // logged.
            if (result.Status == ReceiveStatus.Complete) PhoneActivity.BackupDone((long)ctx.Items["device"]);
            if (result.Status != ReceiveStatus.Partial)
                AppLog.Info("photos", $"Upload from device {ctx.Items["device"]} ({deviceFolder}): {result.Status} - {name} ({total / 1024} KB)");
            return result.Status switch {
                ReceiveStatus.Complete => Results.Json(new { status = "stored" }, statusCode: 201),
                ReceiveStatus.AlreadyHave => Results.Json(new { status = "already_have" }),
                ReceiveStatus.Partial => Results.Json(new { status = "partial", received = result.Received }, statusCode: 202),
                ReceiveStatus.OffsetMismatch => Results.Json(new { error = "Wrong offset.", received = result.Received }, statusCode: 409),
                ReceiveStatus.NoSpace => Results.Json(new { error = "Not enough free space on the PC." }, statusCode: 507),
                ReceiveStatus.Locked => Results.Json(new { error = "This PC is locked: your encrypted files need your phone to unlock it.", code = "pc_locked" }, statusCode: 423),
                _ => Results.Json(new { error = "Hash mismatch. Upload again from the start." }, statusCode: 422)
            };
        });
        // Each PC keeps its own library, so forgetting a room wipes only this one's files
        app.MapDelete("/v1/photos", async (HttpContext ctx) => {
            // Deletes every photo recorded under this device's folder.
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            if (owner is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            int deleted = await Task.Run(() => store.DeleteAllOf(owner));
            return Results.Json(new { deleted });
        });

        // The phone reports how far its backup has got.
        app.MapPost("/v1/backup/progress", async (HttpContext ctx) => {
            // Any exception while reading the body is treated as bad JSON.
            ProgressRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<ProgressRequest>(); }
            catch (Exception) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            if (body is null) return Results.Json(new { error = "Bad JSON." }, statusCode: 400);
            long device = (long)ctx.Items["device"];
            var info = TrustedPhones.Info(device);
            BackupActivity.Report(device, info?.Device ?? info?.Person ?? "Phone", body.Total, body.Processed, body.Active);
            // The backup counts as done when the phone reports it inactive with processed at or
            // above total.
            if (!body.Active && body.Processed >= body.Total) PhoneActivity.BackupDone(device);
            return Results.Json(new { ok = true });
        });

        // Moves this phone's photos between its general folder and a folder of its own, without
        // deleting anything.
        app.MapPost("/v1/photos/move-space", async (HttpContext ctx) => {
            MoveSpaceRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<MoveSpaceRequest>(); }
            catch (Exception) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            // The album must be 1 to 200 characters and the list at most 1000 hashes.
            if (owner is null || body?.Album is not { Length: > 0 and <= 200 } || body.Hashes is null || body.Hashes.Count > 1000)
                return Results.Json(new { error = "Send an album and up to 1000 hashes." }, statusCode: 400);
            var (moved, skipped, failed) = await Task.Run(() => store.MoveToSpace(body.Hashes, owner, body.Album.Trim(), body.Space));
            // Backups sync in the background only when something actually moved.
            if (moved > 0) _ = Task.Run(() => store.SyncBackups());
            AppLog.Info("photos", $"Device {ctx.Items["device"]}: folder \"{body.Album}\" {(body.Space ? "now has its own folder" : "goes back to the general folder")}: {moved} moved, {skipped} skipped, {failed} failed");
            return Results.Json(new { moved, skipped, failed });
        });

        // Only this phone's own Bin, newest first, with the time at which each entry goes.
        app.MapGet("/v1/photo-bin", (HttpContext ctx) => {
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            var items = store.ListBin(owner).Select(b => new {
                id = b.Id, name = b.Name, type = b.Type, size = b.Size,
                taken = b.TakenIso, deleted = b.DeletedUtc.ToString("o"),
                expires = b.ExpiresUtc.ToString("o"),
            });
            // The 30-day figure in the reply is fixed here.
            return Results.Json(new { days = 30, items });
        });

        app.MapGet("/v1/photo-bin/{id}/file", (HttpContext ctx, string id) => {
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            try {
                // OpenBinned returns the stream and the file name, or null when the entry is not
                // in this owner's Bin; the name picks the content type.
                var opened = store.OpenBinned(id, owner);
                if (opened is null) return Results.Json(new { error = "Not found." }, statusCode: 404);
                new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(opened.Value.Item2, out string t);
                return Results.File(opened.Value.Item1, t ?? "application/octet-stream", enableRangeProcessing: true);
            } catch (System.Security.Cryptography.CryptographicException) {
                return Results.Json(new { error = "This photo is encrypted and its key is not on the PC yet." }, statusCode: 503);
            }
        });

        // Brings back only the entries the caller asks for, and only if they belong to this phone.
        app.MapPost("/v1/photo-bin/restore", async (HttpContext ctx) => {
            BinIdRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<BinIdRequest>(); }
            catch (Exception) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            try {
            // An IOException from the restore becomes 507 carrying its message.
            bool done = await Task.Run(() => store.RestoreFromBin(body?.Id ?? "", owner));
            // Restored photos are backed up again, the same as deleted ones are dropped off it.
            if (done) _ = Task.Run(() => store.SyncBackups());
            return done ? Results.Json(new { ok = true })
                        : Results.Json(new { error = "That photo is no longer in the Bin." }, statusCode: 404);
            } catch (IOException ex) { return Results.Json(new { error = ex.Message }, statusCode: 507); }
        });

        app.MapDelete("/v1/photo-bin/{id}", async (HttpContext ctx, string id) => {
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            // Removes the entry only if it belongs to this device's folder; false becomes 404.
            bool done = await Task.Run(() => store.DeleteFromBin(id, owner));
            return done ? Results.Json(new { ok = true })
                        : Results.Json(new { error = "That photo is no longer in the Bin." }, statusCode: 404);
        });

        app.MapPost("/v1/photo-bin/empty", async (HttpContext ctx) => {
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            // Replies with how many entries were removed.
            int gone = await Task.Run(() => store.EmptyBin(owner));
            return Results.Json(new { deleted = gone });
        });

        // Moving to the Bin is reversible; deleting all above is the permanent one.
        app.MapDelete("/v1/photos/{hash}", async (HttpContext ctx, string hash) => {
            // Replies with whatever MoveToBin returns for this hash and owner.
            string owner = TrustedPhones.Info((long)ctx.Items["device"])?.Folder;
            return Results.Json(new { moved = await Task.Run(() => store.MoveToBin(hash, owner)) });
        });

        app.MapGet("/v1/photos/{hash}", (HttpContext ctx, string hash) => {
            // A malformed hash is treated like a missing file; ownership is checked afterwards,
            // and both cases give the same 404.
            string path = PhotoStore.IsHash(hash) ? store.PathOf(hash) : null;
            if (path is null || !File.Exists(path))
                return Results.Json(new { error = "Not found." }, statusCode: 404);
            long? user = TrustedPhones.Info((long)ctx.Items["device"])?.UserId;
            string owner = store.OwnerOf(hash);
            if (user is null || owner is null || TrustedPhones.UserOfFolder(owner) != user)
                return Results.Json(new { error = "Not found." }, statusCode: 404);
            // Recorded before the stream is opened, so a download that then fails still shows in
            // the activity feed.
            Opened(ctx, "photo:" + hash, Path.GetFileName(path), new FileInfo(path).Length);
            try {
                Stream s = store.OpenRead(hash);
                if (s is null) return Results.Json(new { error = "Not found." }, statusCode: 404);
                new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(path, out string t);
                return Results.File(s, t ?? "application/octet-stream", enableRangeProcessing: true);
            }
            catch (System.Security.Cryptography.CryptographicException) {
                return Results.Json(new { error = "This photo is encrypted and its key is not on the PC yet. Try again in a minute." }, statusCode: 503);
            }
            // Happens if the photo is deleted from the PC while it is being copied out
            catch (IOException) { return Results.Json(new { error = "Not found." }, statusCode: 404); }
        });
    }
    // Records that a phone downloaded this file.
    static void Opened(HttpContext ctx, string key, string name, long size) {
        // Does nothing when no device is set, such as on the /v1/app branch.
        if (ctx.Items["device"] is not long device) return;
        var info = TrustedPhones.Info(device);
        ActivityFeed.Opened(device, info?.Device ?? info?.Person ?? "Phone", key, name, size);
    }
    // Anything from the Drive that cannot be done is a plain message rather than a crash, so a
    // phone asking for a name already in use gets told the truth instead of "disk error".
    static IResult Failed(string message, int status) => Results.Json(new { error = message }, statusCode: status);
    /// <summary>
    /// DriveException keeps its own status and is logged as a warning; IO and access errors become
    /// 500 and are logged as errors; anything else reaches LogProblems.
    /// </summary>
    static IResult Guard(Func<IResult> action) {
        try { return action(); }
        catch (DriveException ex) { AppLog.Warn("drive", $"{ex.Status}: {ex.Message}"); return Failed(ex.Message, ex.Status); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            AppLog.Error("drive", "The PC could not do a Drive action", ex);
            return Failed("The PC could not do that: " + ex.Message, 500);
        }
    }
    /// <summary>
    /// The same mapping as Guard, for handlers that await.
    /// </summary>
    static async Task<IResult> GuardAsync(Func<Task<IResult>> action) {
        try { return await action(); }
        catch (DriveException ex) { AppLog.Warn("drive", $"{ex.Status}: {ex.Message}"); return Failed(ex.Message, ex.Status); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            AppLog.Error("drive", "The PC could not do a Drive action", ex);
            return Failed("The PC could not do that: " + ex.Message, 500);
        }
    }
    // Browser pages may call the app routes from another origin, so those get CORS headers.
    static async Task AllowBrowserServices(HttpContext ctx, Func<Task> next) {
        // Both prefixes are tested because segment matching keeps "/v1/app-ask" apart from
        // "/v1/app".
        var path = ctx.Request.Path;
        if (!path.StartsWithSegments("/v1/app") && !path.StartsWithSegments("/v1/app-ask")) {
            await next();
            return;
        }
        var headers = ctx.Response.Headers;
        headers["Access-Control-Allow-Origin"] = "*";
        headers["Access-Control-Expose-Headers"] = "X-Received, Warning";
        // Preflight requests get a 204 here and never reach the signature check or any route;
        // browsers may cache the answer for 600 seconds.
        if (HttpMethods.IsOptions(ctx.Request.Method)) {
            headers["Access-Control-Allow-Methods"] = "GET, PUT, POST, DELETE, HEAD, OPTIONS";
            headers["Access-Control-Allow-Headers"] = "Content-Type, X-FS-Version, X-Key, X-Time, X-Nonce, X-Sig, X-Content-Sha256, X-Total-Size, X-Offset";
            headers["Access-Control-Allow-Private-Network"] = "true";
            headers["Access-Control-Max-Age"] = "600";
            ctx.Response.StatusCode = 204;
            return;
        }
        await next();
    }
    // Crashes and refused requests go to the log; a HEAD that finds nothing is routine.
    static async Task LogProblems(HttpContext ctx, Func<Task> next) {
        // The elapsed time is included in the warnings below.
        var watch = Stopwatch.StartNew();
        try { await next(); }
        catch (Exception ex) when (ex is not OperationCanceledException) {
            AppLog.Error("server", $"{ctx.Request.Method} {ctx.Request.Path} crashed (device {ctx.Items["device"] ?? "unknown"})", ex);
            throw;
        }
        int status = ctx.Response.StatusCode;
        // Every reply of 400 or above is logged except a HEAD that finds nothing.
        if (status >= 400 && (status != 404 || ctx.Request.Method != "HEAD"))
            AppLog.Warn("server", $"{ctx.Request.Method} {ctx.Request.Path} -> {status} in {watch.ElapsedMilliseconds} ms (device {ctx.Items["device"] ?? "not identified"})");
    }

    sealed record SpeedStartRequest(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("ping_ms")] double PingMs);

    sealed record SpeedResultRequest(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("route")] string Route,
        [property: JsonPropertyName("error")] string Error);

    sealed record OfflineRequest([property: JsonPropertyName("on")] bool On);

    /// <summary>
    /// Has no JSON names; ReadFromJsonAsync matches "id" and "peer" because its default options
    /// ignore case.
    /// </summary>
    record NetBenchRequest(string Id, string Peer);

    sealed record FolderEncryptionRequest(
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("hashes")] List<string> Hashes);

    sealed record MissingRequest([property: JsonPropertyName("hashes")] List<string> Hashes);

    sealed record MoveSpaceRequest(
        [property: JsonPropertyName("album")] string Album,
        [property: JsonPropertyName("space")] bool Space,
        [property: JsonPropertyName("hashes")] List<string> Hashes);

    sealed record BinIdRequest([property: JsonPropertyName("id")] string Id);

    /// <summary>
    /// Total and processed are plain counts; with active false and processed at least total, the
    /// backup is marked done.
    /// </summary>
    sealed record ProgressRequest(
        [property: JsonPropertyName("total")] int Total,
        [property: JsonPropertyName("processed")] int Processed,
        [property: JsonPropertyName("active")] bool Active);
}
