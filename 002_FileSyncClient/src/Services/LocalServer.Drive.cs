/*
 * Serves the Drive and its Bin to paired phones over the signed HTTPS API. Every route first turns
 * the device id left in ctx.Items["device"] by RequireSignedRequest into an account and owner
 * folder through Who, has DriveScope map the phone's path to a physical one, then calls
 * DriveStore. Synchronous routes run inside Guard and async ones inside GuardAsync, so
 * DriveException, IO and access errors come back as JSON errors. Uploads resume: HEAD part reports
 * the bytes already held, PUT file continues from X-Offset, and both upload-state routes share the
 * TransferProgress key "from:" plus the lowercase hash.
 */
using FileSyncClient.Services.Plan;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
namespace FileSyncClient.Services;

partial class LocalServer {
    /// <summary>
    /// JSON body of POST upload-state; the handler accepts only "paused", "cancelled" or "resumed"
    /// as State and a valid hash.
    /// </summary>
    sealed record UploadStateBody(
        [property: JsonPropertyName("hash")] string Hash,
        [property: JsonPropertyName("state")] string State);

    /// <summary>
    /// Body of POST grants: shares one of the caller's own folders with another account on this PC,
    /// read-only or with CanEdit.
    /// </summary>
    sealed record GrantRequest(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("user_id")] long UserId,
        [property: JsonPropertyName("can_edit")] bool CanEdit);

    /// <summary>
    /// Body of POST zip: Paths must hold 1 to 500 entries, To is the folder that receives the
    /// archive, and Name is handed to DriveStore.Zip unchanged.
    /// </summary>
    sealed record ZipRequest(
        [property: JsonPropertyName("paths")] List<string> Paths,
        [property: JsonPropertyName("to")] string To,
        [property: JsonPropertyName("name")] string Name);

    /// <summary>
    /// Base64 key sent by a phone; MapUnlockRoute decodes it before it reaches EncryptionManager.
    /// </summary>
    sealed record UnlockRequest([property: JsonPropertyName("key")] string Key);

    // Who the phone is signed in as, and the folder its Drive lives in.
    static (long userId, string owner)? Who(HttpContext ctx) {
        // Returns null when TrustedPhones has no record for the signed device, and handlers answer
        // that with NotAPhone's 403.
        var info = TrustedPhones.Info((long)ctx.Items["device"]);
        if (info is null) return null;
        return (info.UserId, info.Owner);
    }
    /// <summary>
    /// Shared 403 reply for a signed device that has no account record.
    /// </summary>
    static IResult NotAPhone() => Failed("Only a paired phone can use the Drive.", 403);
    /// <summary>
    /// scope is read once here, and every handler below closes over the same drive, scope and
    /// encryption instances.
    /// </summary>
    static void MapDriveRoutes(WebApplication app, DriveStore drive, EncryptionManager encryption, PhotoStore store) {
        DriveScope scope = drive.Scope;
        // The phone reports that it paused, cancelled or resumed an upload.
        app.MapPost("/v1/drive/upload-state", async (HttpContext ctx) => {
            // Deconstructs the nullable tuple; a null from Who fails the pattern and ends the
            // request with 403.
            if (Who(ctx) is not (var userId, _)) return NotAPhone();
            UploadStateBody body;
            try { body = await ctx.Request.ReadFromJsonAsync<UploadStateBody>(); }
            catch (JsonException) { return Failed("Bad JSON.", 400); }
            // A null hash is tested as "" so IsHash rejects it instead of throwing, and any other
            // state string is a 400.
            if (body is null || !PhotoStore.IsHash(body.Hash ?? "")
                || body.State is not ("paused" or "cancelled" or "resumed")) return Failed("Bad request.", 400);
            long device = (long)ctx.Items["device"];
            // Lowercasing makes "ABC…" and "abc…" the same key, matching the key the PUT file
            // route builds and GET upload-state looks up.
            string hash = body.Hash.ToLowerInvariant(), key = "from:" + hash;
            // Ensure is called with zero total and offset before PhoneReported, so there is an
            // entry under this key for the state to land on.
            TransferProgress.Ensure(TransferKind.FromPhone, key, "File", TrustedPhones.Info(device)?.Device ?? "", userId, 0, 0, device);
            TransferProgress.PhoneReported(key, body.State);
            // Only a cancel discards the partial bytes; after a pause or resume they stay, so HEAD
            // part still reports them as the point to continue from.
            if (body.State == "cancelled") drive.DiscardPartial(hash);
            return Results.Json(new { ok = true });
        });
        app.MapGet("/v1/drive/upload-state", (HttpContext ctx, string hash) => {
            if (Who(ctx) is null) return NotAPhone();
            if (!PhotoStore.IsHash(hash ?? "")) return Failed("Bad request.", 400);
            // Looks only among active transfers; with no match both fields come back as empty
            // strings rather than as an error.
            var transfer = TransferProgress.Active().FirstOrDefault(t => t.Key == "from:" + hash.ToLowerInvariant());
            return Results.Json(new { state = transfer?.State ?? "", by = transfer?.StateBy ?? "" });
        });
        // Modified times go out through DriveStore.Iso so every Drive listing uses the same
        // format.
        app.MapGet("/v1/drive", (HttpContext ctx, string path) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            var entries = scope.List(userId, owner, path);
            return Results.Json(entries.Select(e =>
                new { name = e.Name, is_dir = e.IsDir, size = e.Size, modified = DriveStore.Iso(e.ModifiedUtc) }));
        }));
        // How much of an upload the PC has already received.
        app.MapMethods("/v1/drive/part/{hash}", new[] { "HEAD" }, (HttpContext ctx, string hash) => {
            // The phone sends the X-Received value it reads here back as X-Offset on its next PUT.
            if (!PhotoStore.IsHash(hash)) return Results.BadRequest();
            ctx.Response.Headers["X-Received"] = drive.PartialLength(hash).ToString();
            return Results.Ok();
        });

        app.MapPut("/v1/drive/file", async (HttpContext ctx, string path) => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            return await GuardAsync(async () => {
                // The path is resolved before any header check, so a path this account cannot
                // write fails through GuardAsync before the body is read.
                string full = scope.PhysicalWrite(userId, owner, path);
                string hash = ctx.Request.Headers["X-Hash"].ToString().ToLowerInvariant();
                if (!PhotoStore.IsHash(hash)) return Failed("Send the file's SHA-256 in X-Hash.", 400);
                // Zero is allowed here, unlike the photo upload, so an empty file can be stored.
                if (!long.TryParse(ctx.Request.Headers["X-Total-Size"], out long total) || total < 0)
                    return Failed("X-Total-Size is required.", 400);
                // A missing or unreadable X-Offset leaves offset at 0, which starts the upload
                // from the beginning.
                long.TryParse(ctx.Request.Headers["X-Offset"], out long offset);
                // Only the bytes still to come must fit: total 100 MB with offset 60 MB needs 40
                // MB free, otherwise 507.
                if (total - offset > drive.FreeBytes())
                    return Failed("Not enough free space on the PC.", 507);
                long device = (long)ctx.Items["device"];
                // Join registers the transfer with its total and starting offset; the key it
                // returns is used by ProgressReadStream and by End.
                string key = TransferProgress.Join(TransferKind.FromPhone, "from:" + hash, Path.GetFileName(path ?? ""),
                    TrustedPhones.Info(device)?.Device ?? "", userId, total, offset, device);
                // Wrapping the request body lets TransferProgress count bytes as ReceiveAsync
                // reads them; the using disposes the wrapper when the handler returns.
                using var body = new ProgressReadStream(ctx.Request.Body, key);
                // DriveStore takes no encrypt or locked option: a new file is protected by its TransformIncoming.
                var result = await drive.ReceiveAsync(full, hash, offset, total, body, ctx.RequestAborted);
                // A partial, mismatched or locked result leaves the transfer registered, so a
                // resumed PUT continues the same entry.
                if (result.Status is ReceiveStatus.Complete or ReceiveStatus.AlreadyHave) TransferProgress.End(key);
                // Sent with every outcome, including 409, so the phone always learns where to
                // resume.
                ctx.Response.Headers["X-Received"] = result.Received.ToString();
                AppLog.Info("drive", $"Upload from device {ctx.Items["device"]}: {result.Status} - {scope.Label(owner, path)}");
                // Any status not named here, such as a hash mismatch, falls to 422 and the phone
                // has to restart from zero. Locked splits on DriveLocked: a locked Drive means
                // this PC cannot unlock it, otherwise the account's own key is gone.
                return result.Status switch {
                    ReceiveStatus.Complete => Results.Json(new { result = "stored" }, statusCode: 201),
                    ReceiveStatus.AlreadyHave => Results.Json(new { result = "already_have" }),
                    ReceiveStatus.OffsetMismatch => Results.Json(new { error = "Wrong offset.", received = result.Received }, statusCode: 409),
                    ReceiveStatus.Partial => Results.Json(new { result = "partial", received = result.Received }, statusCode: 202),
                    ReceiveStatus.Locked => encryption.DriveLocked()
                        ? Results.Json(new { error = "The Drive cannot be unlocked here. Encrypt or unlock it on the phone that started it.", code = "pc_locked" }, statusCode: 423)
                        : Failed("Your phone lost access to this encryption password, so nothing stored locked was accepted. Sign out and back in with your username and password.", 423),
                    _ => Results.Json(new { error = "Hash mismatch. Upload it again from the start." }, statusCode: 422)
                };
            });
        });
        // A picture's small preview for the Drive grid, so browsing ten thousand of them does
        // not try to open ten thousand full-size files.
        var driveThumbs = new Thumbnails(store);
        // Not wrapped in Guard, so it catches DriveException itself and also treats cancellation
        // as a silent empty reply.
        app.MapGet("/v1/drive/thumb", async (HttpContext ctx, string path, int? size) => {
            try {
                if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
                string full = drive.Resolve(scope.Physical(userId, owner, path));
                // Only files the PC itself can decode. Anything else is an ordinary file icon.
                if (!File.Exists(full) || !Thumbnails.CanThumbnailDriveFile(full))
                    return Failed("No preview for this file.", 404);
                // With no size given the preview is 128 pixels; a null result means no preview
                // could be made.
                byte[] bytes = await driveThumbs.ForDriveFileAsync(full, encryption.Resolver, size ?? 128, ctx.RequestAborted);
                if (bytes is null) return Failed("No preview for this file.", 404);
                // Cached privately for an hour, so scrolling back through the grid does not ask
                // again.
                ctx.Response.Headers.CacheControl = "private, max-age=3600";
                return Results.File(bytes, "image/jpeg", enableRangeProcessing: false);
            } catch (OperationCanceledException) {
                // The phone scrolled away before the photo was ready. Saying a Drive error
                // happened instead leaves phones to give up and show every remaining preview
                // as a hole.
                return Results.Empty;
            } catch (DriveException ex) {
                // Keeps the status the Drive chose, so a bad path is not reported as a server
                // fault.
                return Failed(ex.Message, ex.Status);
            }
        });
        // Opened records the download before the stream is opened, so an attempt is logged even
        // when decryption then fails with 503.
        app.MapGet("/v1/drive/file", (HttpContext ctx, string path) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            string full = drive.Resolve(scope.Physical(userId, owner, path));
            if (!File.Exists(full)) return Failed("Not found.", 404);
            Opened(ctx, "drive:" + full, Path.GetFileName(full), new FileInfo(full).Length);
            try {
                // The content type comes from the file extension, falling back to
                // application/octet-stream when it is unknown.
                new FileExtensionContentTypeProvider().TryGetContentType(full, out string t);
                // Opened through EncryptedFile so an encrypted file is decrypted on the way out.
                return Results.File(EncryptedFile.Open(full, encryption.Resolver), t ?? "application/octet-stream", enableRangeProcessing: true);
            }
            catch (System.Security.Cryptography.CryptographicException) {
                // EncryptedFile.Open raises CryptographicException when the key is missing; 503
                // tells the phone to try again later.
                return Failed("This file is encrypted and its key is not on the PC yet. Try again in a minute.", 503);
            }
        }));
        // IsFixed catches a path that names the Drive or Shared root itself, which leaves no new
        // name to create.
        app.MapPost("/v1/drive/folder", (HttpContext ctx, string path) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            if (scope.IsFixed(path)) throw new DriveException("Enter a folder name.", 400);
            drive.CreateFolder(scope.PhysicalWrite(userId, owner, path));
            return Results.Json(new { status = "created" }, statusCode: 201);
        }));
        // Rebase runs after the rename so anything DriveScope keeps under the old physical path
        // follows the item to its new one.
        app.MapPost("/v1/drive/rename", (HttpContext ctx, string path, string name) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            if (scope.IsFixed(path)) throw new DriveException("The Drive and the Shared folder cannot be renamed.", 400);
            string full = scope.PhysicalWrite(userId, owner, path);
            drive.Rename(full, name ?? "");
            // The new path is the old parent joined with the cleaned name: ".../Docs/old.txt"
            // renamed to "new.txt" becomes ".../Docs/new.txt".
            scope.Rebase(full, DriveStore.Join(DriveStore.Parent(full), DriveStore.CleanName(name)));
            return Results.Json(new { status = "renamed" });
        }));
        // Each path arrives as a repeated "path" query value; a null value is kept as "" and left
        // to DriveScope to reject.
        app.MapGet("/v1/drive/zip", async (HttpContext ctx) => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            var paths = ctx.Request.Query["path"].Select(p => p ?? "").ToList();
            if (paths.Count == 0 || paths.Count > 500) return Failed("Choose what to zip.", 400);
            try {
                if (paths.Any(scope.IsFixed)) return Failed("The Drive and the Shared folder cannot be zipped.", 400);
                // Read-only resolution is enough because nothing is written into the Drive;
                // ZipToTemp returns a temporary file that the stream below opens with
                // DeleteOnClose, so it is removed once the response has finished sending it.
                var rels = paths.Select(p => scope.Physical(userId, owner, p)).ToList();
                // Built on this PC so that encrypted files are decrypted here before they go
                // into the zip.
                var zip = new FileStream(
                    await Task.Run(() => drive.ZipToTemp(rels, full => EncryptedFile.Open(full, encryption.Resolver)), ctx.RequestAborted),
                    FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
                // Names the download: one path "Docs/Trip/" gives "Trip.zip", several paths give
                // "Archive.zip", and a blank last segment also falls back to "Archive".
                string first = paths[0].Replace('\\', '/').TrimEnd('/');
                string baseName = paths.Count == 1 ? first[(first.LastIndexOf('/') + 1)..] : "Archive";
                return Results.File(zip, "application/zip",
                    (string.IsNullOrWhiteSpace(baseName) ? "Archive" : baseName) + ".zip");
            }
            catch (DriveException ex) { return Failed(ex.Message, ex.Status); }
            catch (System.Security.Cryptography.CryptographicException) {
                return Failed("A file is encrypted and its key is not on the PC yet. Try again in a minute.", 503);
            }
            catch (OperationCanceledException) { return Results.Empty; }
        });
        // Unlike GET zip, this writes the archive into the Drive at To and returns only the name
        // DriveStore.Zip chose.
        app.MapPost("/v1/drive/zip", async (HttpContext ctx) => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            ZipRequest body;
            try { body = await ctx.Request.ReadFromJsonAsync<ZipRequest>(); }
            catch (JsonException) { return Failed("Bad JSON.", 400); }
            // The property pattern rejects a null body, a null list and a count outside 1 to 500
            // in one test.
            if (body?.Paths is not { Count: > 0 and <= 500 }) return Failed("Choose what to zip.", 400);
            try {
                if (body.Paths.Any(scope.IsFixed)) return Failed("The Drive and the Shared folder cannot be zipped.", 400);
                var rels = body.Paths.Select(p => scope.Physical(userId, owner, p)).ToList();
                // The destination needs write access, while the sources above need only read
                // access.
                string dest = scope.PhysicalWrite(userId, owner, body.To);
                string name = await Task.Run(() => drive.Zip(rels, dest, body.Name, full => EncryptedFile.Open(full, encryption.Resolver)), ctx.RequestAborted);
                return Results.Json(new { status = "zipped", name });
            }
            catch (DriveException ex) { return Failed(ex.Message, ex.Status); }
            catch (System.Security.Cryptography.CryptographicException) {
                return Failed("A file is encrypted and its key is not on the PC yet. Try again in a minute.", 503);
            }
            catch (OperationCanceledException) { return Results.Empty; }
        });
        // Moves and copies refuse the fixed folders.
        app.MapPost("/v1/drive/move", (HttpContext ctx, string path, string to) => Guard(() => {
            // Move returns the name actually used at the destination, which Rebase needs to build
            // the new path.
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            if (scope.IsFixed(path)) throw new DriveException("The Drive and the Shared folder cannot be moved.", 400);
            string from = scope.PhysicalWrite(userId, owner, path);
            string dest = scope.PhysicalWrite(userId, owner, to);
            string name = drive.Move(from, dest);
            scope.Rebase(from, DriveStore.Join(dest, name));
            return Results.Json(new { status = "moved", name });
        }));
        // The source is resolved for reading and the destination for writing; no Rebase, since the
        // original stays where it was.
        app.MapPost("/v1/drive/copy", (HttpContext ctx, string path, string to) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            if (scope.IsFixed(path)) throw new DriveException("The Drive and the Shared folder cannot be copied.", 400);
            string dest = drive.Copy(scope.Physical(userId, owner, path), scope.PhysicalWrite(userId, owner, to));
            return Results.Json(new { status = "copied", name = dest });
        }));
        // Forget runs after Delete so DriveScope drops what it held for a path that no longer
        // exists in the Drive.
        app.MapDelete("/v1/drive/file", (HttpContext ctx, string path) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            if (scope.IsFixed(path)) throw new DriveException("The Drive and the Shared folder cannot be deleted.", 400);
            // Nothing leaves the Drive straight away: it moves to the Bin
            string full = scope.PhysicalWrite(userId, owner, path);
            drive.Delete(full);
            scope.Forget(full);
            return Results.Json(new { status = "binned" });
        }));

        // The other people on this PC, who a folder can be shared with
        app.MapGet("/v1/drive/people", (HttpContext ctx) => Guard(() => {
            // The caller is left out, so a folder cannot be shared with its own account.
            if (Who(ctx) is not (var userId, _)) return NotAPhone();
            return Results.Json(TrustedPhones.People().Where(p => p.UserId != userId)
                .Select(p => new { user_id = p.UserId, name = p.Name }));
        }));

        // Who else may see one of this account's folders
        app.MapGet("/v1/drive/grants", (HttpContext ctx, string path) => Guard(() => {
            // OwnPhysical limits both listing and granting to folders this account owns, not ones
            // shared with it.
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            string full = scope.OwnPhysical(userId, owner, path);
            return Results.Json(scope.GrantsOn(userId, full).Select(g => new { id = g.Id, user_id = g.GranteeId, can_edit = g.CanEdit }));
        }));
        // Written as a plain request delegate, so the IResult built inside GuardAsync has to be
        // executed against the context by hand.
        app.MapPost("/v1/drive/grants", async ctx => {
            var result = await GuardAsync(async () => {
                if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
                GrantRequest body;
                try { body = await ctx.Request.ReadFromJsonAsync<GrantRequest>(); }
                catch (JsonException) { return Failed("Bad JSON.", 400); }
                // A null body, or a path naming the Drive or Shared root, is refused before any
                // lookup.
                if (body is null || scope.IsFixed(body.Path)) return Failed("Choose one of your folders.", 400);
                // Only people already on this PC, so a grant can never name a stranger
                if (!TrustedPhones.People().Any(p => p.UserId == body.UserId)) return Failed("That person is not on this PC.", 404);
                string path = scope.OwnPhysical(userId, owner, body.Path);
                var grant = scope.Grant(userId, owner, path, body.UserId, body.CanEdit);
                return Results.Json(new { id = grant.Id, user_id = grant.GranteeId, can_edit = grant.CanEdit });
            });
            await result.ExecuteAsync(ctx);
        });
        // Revoke gets the caller's id along with the share id, and false becomes 404.
        app.MapDelete("/v1/drive/grants", (HttpContext ctx, string id) => Guard(() => {
            if (Who(ctx) is not (var userId, _)) return NotAPhone();
            return scope.Revoke(id ?? "", userId)
                ? Results.Json(new { status = "removed" })
                : Failed("No such share.", 404);
        }));

        // What this account has deleted from the Drive.
        app.MapGet("/v1/bin", (HttpContext ctx) => Guard(() => {
            // Each entry carries when it was deleted and when it expires, both through
            // DriveStore.Iso.
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            return Results.Json(scope.Bin(userId, owner).Select(b => new {
                id = b.Id, name = b.Name, is_dir = b.IsDir, size = b.Size,
                from = b.From, deleted = DriveStore.Iso(b.DeletedUtc), expires = DriveStore.Iso(b.ExpiresUtc)
            }));
        }));
        // CheckBinItem runs before Restore so only this account's own Bin entries can be brought
        // back. The restored physical path is turned back into the phone's path, or sent as is
        // when Virtual returns null.
        app.MapPost("/v1/bin/restore", (HttpContext ctx, string id) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            scope.CheckBinItem(userId, owner, id ?? "");
            string now = drive.Restore(id ?? "");
            return Results.Json(new { status = "restored", path = scope.Virtual(userId, owner, now) ?? now });
        }));
        // The same ownership check as restore, before the permanent delete.
        app.MapDelete("/v1/bin/item", (HttpContext ctx, string id) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            scope.CheckBinItem(userId, owner, id ?? "");
            drive.DeleteForever(id ?? "");
            return Results.Json(new { status = "deleted" });
        }));
        // Replies with how many entries EmptyBin removed for this account.
        app.MapPost("/v1/bin/empty", (HttpContext ctx) => Guard(() => {
            if (Who(ctx) is not (var userId, var owner)) return NotAPhone();
            return Results.Json(new { status = "emptied", count = scope.EmptyBin(userId, owner) });
        }));
    }
}
