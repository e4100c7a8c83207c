using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;

namespace FileSyncClient.Services.Apps;

/// <summary>
/// What apps call to use the private drive.
///
/// Three rules hold all the way through, so they stay together:
///   1. An app only ever works on its own folder: nothing outside Apps/{folder} can
///      be named by a request, whatever the path says.
///   2. The request names no user. The user is whoever the grant on the context
///      belongs to, so forging a body gets an app nothing.
///   3. While the files need the account key and this PC does not have it, an app is
///      refused with 423 "locked" rather than being let through with files that
///      would read as noise.
///
/// Services pair here too: one asks on /v1/app-ask, carrying the public key it
/// generated, and gets a six-digit code back; a paired phone answers with that code,
/// or grants the public key directly. Only the public key ever reaches the PC.
/// </summary>
public static class AppRoutes
{
    /// <summary>
    /// One body shape for every failure, so apps do not learn a second decoder for
    /// the unhappy path: { "error": "...", "code": "quota|expired|disk_full" }.
    /// </summary>
    private static IResult Failed(string message, int status, string? code = null) =>
        Results.Json(new { error = message, code }, statusCode: status);

    /// <summary>Who is calling. Only here when AppAuth has run, so the cast is the contract.</summary>
    private static AppGrant Who(HttpContext ctx) => (AppGrant)ctx.Items["app"]!;

    /// <summary>
    /// The PC holds files it cannot open right now - they need the account key, which is
    /// not on this PC. Apps get 423 with a retry hint instead of being let through to see
    /// noise that looks like corrupt files.
    /// </summary>
    private static IResult Locked() => Results.Json(
        new { error = "This PC is locked: the files need the account key, which is not on the PC yet.", code = "locked", retry_after = 30 },
        statusCode: 423);

    /// <summary>
    /// Every drive action runs through here, so a DriveException comes back with its
    /// own status for the app to react to, a missing account key as 423 and a failing
    /// disk as 500.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        // The await sits inside the try, so a fault raised after the action's first await still
        // reaches the catches below.
        try { return await action(); }
        catch (DriveException e)
        {
            // The DriveException keeps its own status, so the app sees 400, 404, 409 and so on as
            // the drive meant them.
            AppLog.Warn("apps", $"{e.Status}: {e.Message}");
            return Failed(e.Message, e.Status);
        }
        // The account key is the only one that decrypts the files: the app is told the
        // PC is locked, not shown files that only read as noise.
        catch (System.Security.Cryptography.CryptographicException) { return Locked(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only disk and permission failures become 500. Any other exception is not caught
            // here.
            AppLog.Error("apps", "A service's request could not be done", e);
            return Failed("The PC could not do that: " + e.Message, 500);
        }
    }

    /// <summary>
    /// action() is called inside the lambda, so whatever it throws is raised inside Run's try and
    /// meets the same catches as the async routes. The task is already complete when awaited, so
    /// GetResult returns at once rather than waiting.
    /// </summary>
    private static IResult Run(Func<IResult> action) => Run(() => Task.FromResult(action())).GetAwaiter().GetResult();

    /// <summary>
    /// The size of a path whatever is in it: a file's length, or the whole of a
    /// folder's. A folder brings what is in it with it, so that is what a quota of
    /// it means too.
    /// </summary>
    private static long SizeOf(string full)
    {
        try
        {
            if (File.Exists(full)) return new FileInfo(full).Length;
            // A path that is neither a file nor a folder counts as 0 bytes. A folder holding files
            // of 10, 20 and 30 bytes counts as 60.
            return Directory.Exists(full) ? new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }
        // A file gone between the existence check and the read counts as nothing.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Every route here reads the grant from ctx.Items["app"], so these routes must only be reached
    /// after AppAuth.
    /// </summary>
    public static void MapService(WebApplication app, DriveStore drive, EncryptionManager encryption)
    {
        // Locking is about the files, not about the service: the user's files or the
        // whole drive being locked both lock the app out.
        bool IsLocked(AppGrant g) => encryption.IsLocked(g.UserId) || encryption.DriveLocked();

        // ---------------------------------------------------------------- discover

        app.MapGet("/v1/app/info", (HttpContext ctx) =>
        {
            AppGrant me = Who(ctx);
            return Results.Json(new
            {
                versions = AppAuth.Supported.Where(v => AppAuth.StateOf(v) != AppVersionState.Blocked),
                version = 1,
                locked = IsLocked(me),
                name = me.Name,
                key_id = me.KeyId,
            });
        });

        app.MapGet("/v1/app/space", (HttpContext ctx) => Run(() =>
        {
            AppGrant me = Who(ctx);
            // Used is measured afresh on each call, so a lowered quota can leave used above quota.
            // For example, a 100 MB quota with 120 MB used reports left 0, not -20.
            long used = AppJail.Used(drive, me);
            return Results.Json(new
            {
                quota = me.QuotaBytes,
                used,
                left = Math.Max(0, me.QuotaBytes - used),
                // What is actually free on the drive, so an app can refuse a transfer
                // that would not fit before starting, not after.
                disk_free = drive.FreeBytes(),
            });
        }));

        // --------------------------------------------------------------- browsing

        app.MapGet("/v1/app/drive", (HttpContext ctx, string? path) => Run(() =>
        {
            AppGrant me = Who(ctx);
            AppJail.Home(drive, me);
            return Results.Json(drive.List(AppJail.Rel(drive, me, path)).Select(e => new
            {
                name = e.Name,
                is_dir = e.IsDir,
                size = e.Size,
                modified = DriveStore.Iso(e.ModifiedUtc),
            }));
        }));

        // ------------------------------------------------------------ transfers

        /// How many bytes already sit in the partial for this checksum, so an
        /// interrupted job resumes instead of starting over.
        app.MapMethods("/v1/app/drive/part/{hash}", ["HEAD"], (HttpContext ctx, string hash) =>
        {
            // Only a value PhotoStore.IsHash accepts reaches the drive as a partial's name.
            if (!PhotoStore.IsHash(hash)) return Results.BadRequest();
            ctx.Response.Headers["X-Received"] = drive.PartialLength(hash).ToString();
            return Results.Ok();
        });

        // PUT /v1/app/drive/file?path=…  -  resumable transfer (sha256-hex / total-size /
        // offset), addressed into the app's own folder. The quota is refused *before*
        // the body is read, and a locked drive refuses the upload altogether.
        app.MapPut("/v1/app/drive/file", (HttpContext ctx, string? path) => Run(async () =>
        {
            AppGrant me = Who(ctx);
            // The checksum is lowercased, so the same hex digest sent in either case names the
            // same partial.
            string hash = ctx.Request.Headers["X-Content-Sha256"].ToString().ToLowerInvariant();
            if (!PhotoStore.IsHash(hash))
                return Failed("X-Content-Sha256 is required.", 400);
            if (!long.TryParse(ctx.Request.Headers["X-Total-Size"], out long total) || total < 0)
                return Failed("X-Total-Size is required.", 400);
            // A missing or unparsable X-Offset leaves offset at 0, which asks for the transfer
            // from the start. A wrong offset comes back as 409 from the drive, not here.
            long.TryParse(ctx.Request.Headers["X-Offset"], out long offset);

            // The lock is checked before the quota and before the body is touched, so a locked PC
            // reads nothing from the request.
            if (IsLocked(me)) return Locked();
            AppJail.Home(drive, me);
            string rel = AppJail.Rel(drive, me, path);
            // A path that resolves to the app's folder itself has no file name to store under, so
            // it is refused before any quota or body work.
            if (rel.Equals(AppRoutes.Home(me), StringComparison.OrdinalIgnoreCase))
                return Failed("Give the file a name.", 400);

            // What the whole transfer will need: a body that would end over quota is
            // refused now, so the first over-quota byte never lands in storage the app
            // cannot use. "Used" is recomputed per request - overwrite and delete put the
            // space back for the next one.
            if (total > Math.Max(0, me.QuotaBytes - AppJail.Used(drive, me)))
                return Failed("Not enough space left for this service.", 507, "quota");
            // RequestAborted is passed on so a dropped connection ends the write instead of
            // leaving it waiting on the body.
            DriveReceiveResult result = await drive.ReceiveAsync(
                rel, hash, offset, total,
                ctx.Request.Body, ctx.RequestAborted);
            // X-Received is set on every outcome, mismatches included, so the app always learns
            // where to resume or that it must restart.
            ctx.Response.Headers["X-Received"] = result.Received.ToString();

            // The default arm covers a hash mismatch and any other status the drive returns. All
            // of them mean starting over.
            return result.Status switch
            {
                ReceiveStatus.Complete => Results.Json(new { status = "stored", name = result.Name }, statusCode: 201),
                ReceiveStatus.Partial => Results.Json(new { status = "partial", received = result.Received }, statusCode: 202),
                ReceiveStatus.OffsetMismatch => Failed("Wrong offset.", 409),
                ReceiveStatus.NoSpace => Failed("Not enough free space on the PC.", 507, "disk_full"),
                _ => Failed("Hash mismatch. Upload again from the start.", 422),
            };
        }));

        // GET /v1/app/drive/file?path=…  -  range requests, HEAD included, decrypted
        // on the way out.
        app.MapGet("/v1/app/drive/file", (HttpContext ctx, string? path) => Run(() =>
        {
            AppGrant me = Who(ctx);
            string full = drive.Resolve(AppJail.Rel(drive, me, path));
            // File.Exists is false for a folder, so asking to download a folder gives 404.
            if (!File.Exists(full)) return Failed("Not found.", 404);
            // The type is guessed from the extension only. An unknown extension is served as
            // application/octet-stream.
            new FileExtensionContentTypeProvider().TryGetContentType(full, out string? type);
            return Results.File(EncryptedFile.Open(full, encryption.Resolver),
                type ?? "application/octet-stream", enableRangeProcessing: true);
        }));

        // ------------------------------------------------------------ manage

        /// A service makes folders for its results inside its own folder.
        app.MapPost("/v1/app/drive/folder", (HttpContext ctx, string? path) => Run(() =>
        {
            AppGrant me = Who(ctx);
            AppJail.Home(drive, me);
            string rel = AppJail.Rel(drive, me, path);
            // The app's own folder already exists; asking for it is asking for no name.
            if (rel.Equals("Apps/" + me.Folder, StringComparison.OrdinalIgnoreCase))
                throw new DriveException("Enter a folder name.", 400);
            drive.CreateFolder(rel);
            return Results.Json(new { status = "created" }, statusCode: 201);
        }));

        app.MapPost("/v1/app/drive/rename", (HttpContext ctx, string? path, string? name) => Run(() =>
        {
            AppGrant me = Who(ctx);
            string rel = AppJail.Rel(drive, me, path);
            if (AppRoutes.Home(me) == rel) throw new DriveException("Your folder itself cannot be renamed.", 400);
            drive.Rename(rel, name ?? "");
            return Results.Json(new { status = "renamed" });
        }));

        app.MapPost("/v1/app/drive/move", (HttpContext ctx, string? path, string? to) => Run(() =>
        {
            AppGrant me = Who(ctx);
            string rel = AppJail.Rel(drive, me, path);
            if (AppRoutes.Home(me) == rel) throw new DriveException("Your folder itself cannot be moved.", 400);
            string name = drive.Move(rel, AppJail.Rel(drive, me, to));
            return Results.Json(new { status = "moved", name });
        }));

        /// A copy spends quota, so it gets measured first.
        app.MapPost("/v1/app/drive/copy", (HttpContext ctx, string? path, string? to) => Run(() =>
        {
            AppGrant me = Who(ctx);
            string rel = AppJail.Rel(drive, me, path);
            if (AppRoutes.Home(me) == rel) throw new DriveException("Your folder itself cannot be copied.", 400);
            // Same rule as an upload, with the copy's full size as the total. For example, with a
            // 1024 MB quota, 900 MB used and a 200 MB folder to copy, 200 > 124, so the copy is
            // refused.
            if (SizeOf(drive.Resolve(rel)) > Math.Max(0, me.QuotaBytes - AppJail.Used(drive, me)))
                return Failed("Not enough space left for this service.", 507, "quota");
            string name = drive.Copy(rel, AppJail.Rel(drive, me, to));
            return Results.Json(new { status = "copied", name });
        }));

        app.MapDelete("/v1/app/drive/file", (HttpContext ctx, string? path) => Run(() =>
        {
            AppGrant me = Who(ctx);
            string rel = AppJail.Rel(drive, me, path);
            if (AppRoutes.Home(me) == rel) throw new DriveException("Your folder itself cannot be deleted.", 400);
            string full = drive.Resolve(rel);
            // A folder is deleted with everything in it. The freed space counts on the next quota
            // check because used is recomputed.
            if (Directory.Exists(full)) Directory.Delete(full, true);
            else if (File.Exists(full)) File.Delete(full);
            else return Failed("Not found.", 404);
            return Results.Json(new { status = "deleted" });
        }));
    }

    /// <summary>The app's own folder, relative to the drive.</summary>
    private static string Home(AppGrant g) => "Apps/" + g.Folder;

    // ----------------------------------------------------------------- pairing

    public static void MapPhone(WebApplication app, AppGrantStore grants, DriveStore drive, AppSettings settings, AppRequests requests)
    {
        app.MapPost("/v1/app-ask", async (HttpContext ctx) =>
        {
            // A missing Content-Length is refused along with a large one, so the JSON read below
            // never takes more than 4096 bytes from an unknown-length body.
            if (ctx.Request.ContentLength is null or > 4096) return Failed("Body too large.", 413);
            AskRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<AskRequest>(); }
            catch (System.Text.Json.JsonException) { return Failed("Bad JSON.", 400); }
            // A body of the JSON literal null parses without error to null, so it needs its own
            // check.
            if (req is null) return Failed("Bad JSON.", 400);

            try
            {
                // Missing fields are passed on as empty strings. Whether they are acceptable is
                // left to Create, which reports through AppGrantException.
                AppRequests.Request r = requests.Create(req.PublicKey ?? "", req.Name ?? "", req.Domain);
                return Results.Json(new { id = r.Id, code = r.Code, expires_in = (int)AppRequests.Lifetime.TotalSeconds }, statusCode: 201);
            }
            catch (AppGrantException e) { return Failed(e.Message, e.Status); }
        });

        // The service polls this while the request waits for an answer.
        app.MapGet("/v1/app-ask/{id}", (string id) =>
        {
            AppRequests.Request? r = requests.Find(id);
            // An unknown id and an expired one answer alike, so a polling service treats both as
            // "ask again".
            if (r is null) return Failed("This request has expired.", 404, "expired");

            return r.State switch
            {
                AppRequests.State.Allowed => Results.Json(new { state = "allowed", key_id = r.KeyId, folder = r.Folder, pc_key = settings.PublicKey }),
                AppRequests.State.Denied => Results.Json(new { state = "denied" }),
                _ => Results.Json(new { state = "pending", code = r.Code }),
            };
        });

        app.MapGet("/v1/app-requests", (HttpContext ctx) =>
        {
            if (Phone(ctx) is null) return Failed("Only a paired phone can do that.", 403);
            DateTime now = DateTime.UtcNow;
            return Results.Json(requests.Waiting().Select(r => new
            {
                code = r.Code,
                name = r.Name,
                domain = r.Domain,
                key_id = r.KeyId[..12],
                expires_in = Math.Max(0, (int)(AppRequests.Lifetime - (now - r.Created)).TotalSeconds),
            }));
        });

        // A phone that allowed too much can take it back here.
        app.MapDelete("/v1/app-grants", (HttpContext ctx, string? key_id) =>
        {
            if (Phone(ctx) is null) return Failed("Only a paired phone can do that.", 403);
            // The removal is asked for under the calling phone's own user id.
            return grants.Remove(key_id ?? "", Phone(ctx)!.UserId)
                ? Results.Json(new { status = "removed" })
                : Failed("No such service.", 404);
        });

        app.MapPost("/v1/app-requests/answer", async (HttpContext ctx) =>
        {
            PhoneInfo? phone = Phone(ctx);
            if (phone is null) return Failed("Only a paired phone can do that.", 403);

            AnswerRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<AnswerRequest>(); }
            catch (System.Text.Json.JsonException) { return Failed("Bad JSON.", 400); }
            if (req is null) return Failed("Bad JSON.", 400);

            try
            {
                // A missing, zero or negative quota_mb gives the default of 5 GiB, which is
                // 5,368,709,120 bytes. For example, 250 becomes 262,144,000 bytes.
                long quota = req.QuotaMb is > 0 ? req.QuotaMb.Value * 1024 * 1024 : 5L * 1024 * 1024 * 1024;
                AppRequests.Request? r = requests.Answer(req.Code ?? "", req.Allow, phone.UserId, quota);
                if (r is null) return Failed("That request is gone (it may have expired).", 404);

                // Only an allowed answer gets the app's folder prepared. A denial touches the
                // drive not at all.
                if (r.State == AppRequests.State.Allowed) AppJail.Home(drive, grants.Get(r.KeyId!));
                return Results.Json(new { status = r.State == AppRequests.State.Allowed ? "allowed" : "denied", folder = r.Folder });
            }
            catch (AppGrantException e) { return Failed(e.Message, e.Status); }
        });

        /// A phone grants a service directly with the public key the service generated,
        /// no code to read out, or swaps a granted service's key for a new one.
        app.MapPost("/v1/app-grants", async (HttpContext ctx) =>
        {
            PhoneInfo? phone = Phone(ctx);
            if (phone is null) return Failed("Only a paired phone can do that.", 403);

            GrantRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<GrantRequest>(); }
            catch (System.Text.Json.JsonException) { return Failed("Bad JSON.", 400); }
            if (req is null) return Failed("Bad JSON.", 400);

            try
            {
                // Same quota rule as answering a code. On a key swap the computed quota is not
                // passed on, so quota_mb only counts for a new grant.
                long quota = req.QuotaMb is > 0 ? req.QuotaMb.Value * 1024 * 1024 : 5L * 1024 * 1024 * 1024;
                // With no replace_key_id a new grant is added. With one, that grant's key is
                // swapped under the phone's user.
                AppGrant g = string.IsNullOrEmpty(req.ReplaceKeyId)
                    ? grants.Add(req.PublicKey ?? "", req.Name ?? "", req.Domain, phone!.UserId, quota, 1)
                    : grants.Replace(req.ReplaceKeyId, req.PublicKey ?? "", req.Name ?? "", req.Domain, phone!.UserId);
                AppJail.Home(drive, g);
                return Results.Json(new { key_id = g.KeyId, folder = g.Folder, pc_key = settings.PublicKey, revision = g.Revision }, statusCode: 201);
            }
            catch (AppGrantException e) { return Failed(e.Message, e.Status); }
            catch (DriveException e) { return Failed(e.Message, e.Status); }
        });

        app.MapGet("/v1/app-grants", (HttpContext ctx) =>
        {
            PhoneInfo? phone = Phone(ctx);
            if (phone is null) return Failed("Only a paired phone can do that.", 403);

            // Each row's used bytes are measured on the drive for this call, not stored with the
            // grant.
            return Results.Json(new { revision = grants.Revision, grants = grants.ListFor(phone.UserId).Select(g => Describe(g, drive)) });
        });

        /// Change how much a service may store.
        app.MapPost("/v1/app-grants/quota", (HttpContext ctx, string? key_id, long? megabytes) =>
        {
            PhoneInfo? phone = Phone(ctx);
            if (phone is null) return Failed("Only a paired phone can do that.", 403);
            // Zero is accepted here, unlike quota_mb on a grant, where it means the default. A
            // zero quota still lets a 0-byte upload through, because the check is total > 0.
            if (megabytes is null or < 0) return Failed("Give the size in megabytes.", 400);

            return grants.SetQuota(key_id ?? "", megabytes.Value * 1024 * 1024, phone.UserId)
                ? Results.Json(new { status = "changed" })
                : Failed("No such service.", 404);
        });
    }

    // ------------------------------------------------- details for the phone's screen

    private static PhoneInfo? Phone(HttpContext ctx) => TrustedPhones.Info((long)ctx.Items["device"]!);

    /// Everything the phone needs to draw an app's row, computed here where the drive
    /// is: name, allowance, how much the app put on disk so far.
    private static object Describe(AppGrant g, DriveStore drive) => new
    {
        key_id = g.KeyId,
        name = g.Name,
        domain = g.Domain,
        version = g.Version,
        quota = g.QuotaBytes,
        used = AppJail.Used(drive, g),
        revision = g.Revision,
    };

    // ------------------------------------------------------- request bodies

    /// One type per endpoint, with the snake_case wire names spelled out.
    private sealed record AskRequest(
        [property: JsonPropertyName("public_key")] string? PublicKey,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("domain")] string? Domain);

    private sealed record AnswerRequest(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("allow")] bool Allow,
        [property: JsonPropertyName("quota_mb")] long? QuotaMb);

    /// <summary>
    /// ReplaceKeyId defaults to null, so a body without replace_key_id is read as a new grant.
    /// </summary>
    private sealed record GrantRequest(
        [property: JsonPropertyName("public_key")] string? PublicKey,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("domain")] string? Domain,
        [property: JsonPropertyName("quota_mb")] long? QuotaMb,
        [property: JsonPropertyName("replace_key_id")] string? ReplaceKeyId = null);
}
