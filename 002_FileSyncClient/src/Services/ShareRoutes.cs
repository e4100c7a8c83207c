/*
 * Serves a paired phone's share links over HTTP: two POST endpoints create links, two GET
 * endpoints list them and show one link's items, and a DELETE endpoint revokes one. Every handler
 * reads the requesting device id from ctx.Items["device"] as a long, so it must be set before the
 * handler runs, and maps it through TrustedPhones to the account that scopes everything else.
 * Create handlers validate the body, build a ShareStore record, then register the link's id and
 * lifetime through shareApi, revoking the local record if that step fails or is refused.
 * PhotoStore ownership decides which items count as already on this PC, and DriveStore is
 * optional: without it, folder links and Drive-file items are refused and folder counts come out
 * as 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FileSyncClient.Services;

// The Drive's public links: two POSTs create them, two GETs show them to the phone that made them, and
// one DELETE removes them. Each request carries the paired phone, which decides the account; the files
// themselves never leave this PC.
public static class ShareRoutes
{
    // Around an hour at a few megabits: most phones' best videos fit, the rare 4K on the biggest of them.
    public const long MaxVideoBytes = 20L * 1024 * 1024 * 1024;

    // Up to `limit` files in a file or folder, for showing in the Drive and the web folder page.
    private static int CountFiles(string dir, int limit)
    {
        // A path that is an existing file counts as one, so single-file folder links report 1
        // without enumerating anything.
        if (File.Exists(dir))
            return 1;
        // Enumeration is lazy, so an IO or permission error can surface partway through; any such
        // error, including a missing directory, makes the whole count 0 rather than a partial
        // count. Names starting with ".filesync" in any case are skipped.
        try
        {
            // IEnumerable.Count(Take(limit)): counts files without building the whole (possibly huge)
            // list, and stops at the limit.
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => !f.Name.StartsWith(".filesync", StringComparison.OrdinalIgnoreCase))
                .Take(limit).Count();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returning 0 here lets the listing endpoint keep working when a shared folder is
            // unreadable.
            return 0;
        }
    }

    // How many files a folder link counts as.
    private static int SafeCount(DriveStore drive, ShareRecord r)
    {
        // A record with a RootPath is counted straight from that path; others go through
        // drive.Resolve on FolderPath. Both cap at 5000, so a larger folder reports 5000.
        if (r.RootPath is not null)
            return Directory.Exists(r.RootPath) ? CountFiles(r.RootPath, 5000) : 0;
        // Without a DriveStore there is nothing to resolve FolderPath against, so the count is 0.
        if (drive is null) return 0;
        // A path that no longer resolves yields 0 instead of failing the whole list of links.
        try { return CountFiles(drive.Resolve(r.FolderPath), 5000); }
        catch (DriveException) { return 0; }
    }

    // Whether the photo is indexed on this PC under the phone's own account.
    public static bool OnPc(PhotoStore store, string hash, long userId)
    {
        // A malformed hash is rejected before any index lookup.
        if (!PhotoStore.IsHash(hash)) return false;
        var owner = store.OwnerOf(hash);
        // An owner folder with no paired account maps to null, which never equals userId, so such
        // photos count as not on this PC.
        return owner is not null && TrustedPhones.UserOfFolder(owner) == userId;
    }

    /// <summary>
    /// shareApi sends an anonymous request object to the website and returns its JSON reply; drive
    /// defaults to null, in which case Drive features are refused.
    /// </summary>
    public static void Map(WebApplication app, PhotoStore store, ShareStore shares, Func<object, Task<JsonElement>> shareApi, DriveStore drive = null)
    {
        // A link to a Drive folder or a single Drive file.
        app.MapPost("/v1/shares/folder", async (HttpContext ctx) =>
        {
            FolderRequest? body;
            // A body that fails to parse gives 400; a JSON null body deserializes to null and is
            // caught below.
            try { body = await ctx.Request.ReadFromJsonAsync<FolderRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }

            // Throws if the device id is absent or not a boxed long.
            long device = (long)ctx.Items["device"]!;
            var phone = TrustedPhones.Info(device);
            if (phone is null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);

            if (drive is null || body is null) return Results.Json(new { error = "Bad request." }, statusCode: 400);
            // Minutes must be between 1 and MaxLife in whole minutes; for a 30-day MaxLife that
            // upper bound is 43200.
            if (body.Minutes < 1 || body.Minutes > (int)ShareStore.MaxLife.TotalMinutes)
                return Results.Json(new { error = "Choose a time between a minute and 30 days." }, statusCode: 400);
            // A null passcode passes this pattern; an empty one is turned into no passcode when
            // the record is made.
            if (body.Passcode is { Length: > 64 })
                return Results.Json(new { error = "The passcode is too long." }, statusCode: 400);
            // The top of the account's scope cannot itself be shared.
            if (drive.Scope.IsTop(body.Path))
                return Results.Json(new { error = "Choose a folder to share." }, statusCode: 400);

            string physical, name, host;
            try
            {
                // OwnPhysical turns the phone's path into the account's physical path; any
                // DriveException from it or from Resolve is returned with that exception's own
                // message and status.
                physical = drive.Scope.OwnPhysical(phone.UserId, phone.Owner, body.Path);
                host = drive.Resolve(physical);
                // Both directories and files are accepted, so a single Drive file can be shared
                // this way too.
                if (!Directory.Exists(host) && !File.Exists(host))
                    return Results.Json(new { error = "That folder or file does not exist." }, statusCode: 404);
                // The link is named after the last part of the path.
                var tail = physical.Replace('\\', '/').TrimEnd('/').Split('/');
                // For "Photos\Trip/" the replace gives "Photos/Trip/", the trim gives
                // "Photos/Trip", and the last split part is "Trip".
                name = tail[^1];
            }
            catch (DriveException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }

            // The record is created before registration so there is an id to send; StripLocation
            // defaults to true when the phone leaves it out.
            var (record, token) = shares.CreateFolder(phone.UserId, physical, name, TimeSpan.FromMinutes(body.Minutes),
                string.IsNullOrEmpty(body.Passcode) ? null : body.Passcode, device, phone.Device,
                body.StripLocation ?? true);
            try
            {
                // Only a reply whose "ok" is JSON false counts as a refusal; a reply without "ok"
                // is accepted. The throw sends a refusal into the catch below so the record is
                // removed.
                var reply = await shareApi(new { action = "register", share_id = record.Id, minutes = body.Minutes });
                if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) throw new InvalidOperationException("refused");
            }
            catch (DeviceRemovedException) { shares.Revoke(record.Id, phone.UserId); throw; }
            catch (Exception ex)
            {
                // Revoking keeps a local link from existing that the website never accepted; the
                // phone gets 502 and no token.
                shares.Revoke(record.Id, phone.UserId);
                AppLog.Warn("share", "Could not register a folder link with the website: " + ex.Message);
                return Results.Json(new { error = "This PC could not reach the website to set the link up. Check its internet connection." }, statusCode: 502);
            }

            AppLog.Info("share", $"Share link {record.Id[..8]} made for the folder \"{name}\", valid until {record.ExpiresUtc:u}");
            // The folder is resolved again for the count; waiting is always 0 for folder links.
            return Results.Json(new
            {
                id = record.Id, token, expires = record.ExpiresUtc.ToString("o"), count = CountFiles(drive.Resolve(physical), 5000), waiting = 0,
            });
        });

        // Builds a link from three sources: hashes already indexed here, Drive paths, and files
        // the phone lists as pending.
        app.MapPost("/v1/shares", async (HttpContext ctx) =>
        {
            CreateRequest? body;
            try { body = await ctx.Request.ReadFromJsonAsync<CreateRequest>(); }
            catch (JsonException) { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }

            long device = (long)ctx.Items["device"]!;
            long? user = TrustedPhones.Info(device)?.UserId;
            if (user is null)
            {
                // Say which phone asked, so the refusal is visible in the log.
                AppLog.Warn("share", $"Link refused: phone {device} is not in the paired-phone list.");
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            }

            // Missing lists count as empty, so a null body reaches the zero-item check below with
            // all three counts at 0.
            var hashes = body?.Hashes ?? new();
            var pending = body?.Pending ?? new();
            var driveFiles = body?.DrivePaths ?? new();
            if (hashes.Count + pending.Count + driveFiles.Count == 0)
                return Results.Json(new { error = "Choose at least one photo or video." }, statusCode: 400);
            // The limit counts raw entries before duplicates are removed, so 300 hashes plus 201
            // pending entries is refused even if some repeat.
            if (hashes.Count + pending.Count + driveFiles.Count > 500)
                return Results.Json(new { error = "A link can show up to 500 photos and videos." }, statusCode: 400);
            if (body is null) return Results.Json(new { error = "Bad JSON." }, statusCode: 400);
            if (body.Minutes < 1 || body.Minutes > (int)ShareStore.MaxLife.TotalMinutes)
                return Results.Json(new { error = "Choose a time between a minute and 30 days." }, statusCode: 400);
            if (body.Passcode is { Length: > 64 })
                return Results.Json(new { error = "The passcode is too long." }, statusCode: 400);

            // Items are gathered in order, indexed photos, then Drive files, then pending files,
            // and any bad entry ends the request before a record exists.
            var items = new List<ShareItem>();

            // The photos the phone says the PC already has: decided by this PC's own index, never the
            // phone's word, so a link cannot reach a file the account does not actually hold.
            foreach (var hash in hashes.Distinct())
            {
                if (!PhotoStore.IsHash(hash))
                    return Results.Json(new { error = "Bad photo." }, statusCode: 400);
                var owner = store.OwnerOf(hash);
                if (owner is null)
                {
                    AppLog.Warn("share", $"Link refused: file {hash[..8]} is not in this PC's index (phone {device}, account {user}). The phone thinks it is backed up; it is not here.");
                    return Results.Json(new { error = "One of the photos is not on this PC for your account." }, statusCode: 404);
                }
                // Maps the owning folder to its account; a folder with no paired phone gives null
                // and fails the comparison.
                var fileUser = TrustedPhones.UserOfFolder(owner);
                if (fileUser != user)
                {
                    // The most likely reason a link is refused: the PC knows the file, just filed under a
                    // different account than the one the phone used.
                    AppLog.Warn("share", $"Link refused: file {hash[..8]} is filed under \"{owner}\" which belongs to account {fileUser?.ToString() ?? "no paired phone"}, not account {user} (phone {device}). Folders of this account: {string.Join(", ", TrustedPhones.FoldersOfUser(user.Value))}");
                    return Results.Json(new { error = "One of the photos is not on this PC for your account." }, statusCode: 404);
                }
                // The index row supplies the name, date, type and size stored in the item.
                var row = store.Row(hash);
                if (row is null)
                {
                    AppLog.Warn("share", $"Link refused: file {hash[..8]} has an owner (\"{owner}\") but no index row (phone {device}).");
                    return Results.Json(new { error = "One of the photos is not on this PC." }, statusCode: 404);
                }
                // Only videos are size-limited; photos of any size pass.
                if (row.Type == "video" && row.Size > MaxVideoBytes)
                    return Results.Json(new { error = $"“{row.Name}” is over 20 GB, which is too large to share in a link." }, statusCode: 400);
                // The sixth argument is false for indexed photos; for pending files it is true
                // only when the PC has no owner for the hash.
                items.Add(new ShareItem(row.Hash, row.Name, row.Taken, row.Type, row.Size, false, null));
            }

            // A Drive file: the PC already has it, so the link points at it instead of taking a copy. The
            // phone's own index is never consulted: the path is the Drive's, resolved on this PC.
            foreach (var path in driveFiles.Distinct())
            {
                // Checked inside the loop, so a missing Drive only matters when Drive paths were
                // sent.
                if (drive is null) return Results.Json(new { error = "The Drive is not available." }, statusCode: 400);
                try
                {
                    var account = TrustedPhones.Info(device)!;
                    // A link is for the account's own files alone (Scope enforces it).
                    var driveRel = drive.Scope.OwnPhysical(account.UserId, account.Owner, path);
                    var file = drive.Resolve(driveRel);
                    // A directory fails this check, so folders cannot be added as items here.
                    if (!File.Exists(file))
                        return Results.Json(new { error = "That file is not in the Drive any more." }, statusCode: 404);
                    var name = Path.GetFileName(file);
                    // Videos are recognised by name alone; anything else must be thumbnailable to
                    // count as a photo, or it is refused.
                    var type = Thumbnails.IsVideoName(name) ? "video" : Thumbnails.CanThumbnailDriveFile(file) ? "photo" : null;
                    if (type is null)
                        return Results.Json(new { error = $"“{name}” is not a photo or a video." }, statusCode: 400);
                    var info = new FileInfo(file);
                    if (type == "video" && info.Length > MaxVideoBytes)
                        return Results.Json(new { error = $"“{name}” is over 20 GB, which is too large to share in a link." }, statusCode: 400);
                    // Stable id for a Drive file, from its Drive path.
                    var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes("drive:" + driveRel.ToLowerInvariant()))).ToLowerInvariant();
                    // The file's last write time stands in as the taken date, and the Drive path
                    // is kept on the item.
                    items.Add(new ShareItem(hash, name, info.LastWriteTimeUtc.ToString("o"), type, info.Length, false, driveRel));
                }
                catch (DriveException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
            }

            // Pending files are deduplicated by hash, keeping the first entry of each.
            foreach (var f in pending.DistinctBy(p => p.Hash))
            {
                if (f.Hash is null || !PhotoStore.IsHash(f.Hash))
                    return Results.Json(new { error = "Bad file." }, statusCode: 400);
                // A hash already added from the indexed or Drive lists is skipped, so it appears
                // only once in the link.
                if (items.Any(i => i.Hash == f.Hash)) continue;

                // Only the exact strings "video" and "photo" are accepted.
                var type = f.Type == "video" ? "video" : f.Type == "photo" ? "photo" : null;
                if (type is null)
                    return Results.Json(new { error = "Bad file type." }, statusCode: 400);
                // A blank name falls back to the type word before cleaning.
                var name = DriveStore.CleanName(string.IsNullOrWhiteSpace(f.Name) ? type : f.Name);
                // Keeps the last 120 characters so the extension survives; a 150-character name
                // loses its first 30.
                if (name.Length > 120) name = name[^120..];
                // Negative sizes are refused; a size of zero is allowed.
                if (f.Size < 0)
                    return Results.Json(new { error = "Bad file size." }, statusCode: 400);
                if (type == "video" && f.Size > MaxVideoBytes)
                    return Results.Json(new { error = $"“{name}” is over 20 GB, which is too large to share in a link." }, statusCode: 400);

                // A file the PC already has must belong to this account: otherwise a phone could point
                // any hash it liked at a picture of its own.
                var ownerFolder = store.OwnerOf(f.Hash);
                // A hash unknown to the index is allowed as pending; a known one must belong to
                // this account.
                if (ownerFolder is not null && TrustedPhones.UserOfFolder(ownerFolder) != user)
                {
                    var owner = ownerFolder;
                    AppLog.Warn("share", $"Link refused: file {f.Hash[..8]} is filed under \"{owner}\", not under account {user} (phone {device}).");
                    return Results.Json(new { error = "That file is not on this PC for your account." }, statusCode: 404);
                }
                // An unparseable or missing date becomes the current time; a string without an
                // offset parses as unspecified and is treated as local time when converted to UTC.
                var taken = DateTime.TryParse(f.Taken, null, System.Globalization.DateTimeStyles.RoundtripKind, out var tk)
                    ? tk.ToUniversalTime() : DateTime.UtcNow;
                items.Add(new ShareItem(f.Hash, name, taken.ToString("o"), type, f.Size, ownerFolder is null, null));
            }

            // The creating device's name falls back to an empty string if the phone has no name on
            // record.
            var (record, token) = shares.Create(
                user.Value, items,
                TimeSpan.FromMinutes(body.Minutes),
                body.AllowDownload,
                body.StripLocation ?? true,
                string.IsNullOrEmpty(body.Passcode) ? null : body.Passcode,
                device, TrustedPhones.Info(device)?.Device ?? "");

            // The website is told only the link's id and lifetime; the photos themselves stay on this PC.
            try
            {
                // Same registration as for folder links: a reply with "ok" set to false is treated
                // as a refusal.
                var reply = await shareApi(new { action = "register", share_id = record.Id, minutes = body.Minutes });
                if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) throw new InvalidOperationException("refused");
            }
            catch (DeviceRemovedException) { shares.Revoke(record.Id, user.Value); throw; }
            catch (Exception ex)
            {
                // The link is removed here so it cannot outlive a failed registration.
                shares.Revoke(record.Id, user.Value);
                AppLog.Warn("share", "Could not register a share link with the website: " + ex.Message);
                return Results.Json(new { error = "This PC could not reach the website to set the link up. Check its internet connection." }, statusCode: 502);
            }

            AppLog.Info("share", $"Share link {record.Id[..8]} made for {items.Count} photo(s), valid until {record.ExpiresUtc:u}");
            // Drive items are never counted as waiting, since they are resolved from the Drive
            // rather than from the index.
            return Results.Json(new
            {
                id = record.Id,
                token,
                expires = record.ExpiresUtc.ToString("o"),
                count = items.Count,
                // Files not yet on this PC.
                waiting = items.Count(i => i.DrivePath is null && !OnPc(store, i.Hash, user.Value)),
            });
        });

        // The links this phone's account made (with ?expired=1, the expired ones too).
        app.MapGet("/v1/shares", (HttpContext ctx) =>
        {
            // Lists the account's links; only ?expired=1 exactly includes expired ones.
            long? user = TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;
            if (user is null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            var list = ctx.Request.Query["expired"] == "1" ? shares.ListAllFor(user.Value) : shares.ListFor(user.Value);
            // expired is worked out at request time, so a link can show as expired before the
            // store drops it. created_by prefers the device's current paired name over the name
            // stored with the link, and mine compares the creating device with the caller's.
            return Results.Json(new
            {
                links = list.Select(r => new
                {
                    id = r.Id,
                    expired = r.ExpiresUtc <= DateTime.UtcNow,
                    created = r.CreatedUtc.ToString("o"),
                    expires = r.ExpiresUtc.ToString("o"),
                    allow_download = r.AllowDownload,
                    strip_location = r.StripLocation,
                    has_passcode = r.HasPasscode,
                    views = r.Views,
                    last_view = r.LastViewUtc?.ToString("o"),
                    count = r.IsFolder ? SafeCount(drive, r) : r.Items.Count,
                    kind = r.Kind,
                    folder = r.FolderName,
                    token = shares.RevealToken(r),
                    created_by = TrustedPhones.Info(r.CreatedByDevice)?.Device ?? r.CreatedByName,
                    mine = r.CreatedByDevice == (long)ctx.Items["device"]!,
                    waiting = r.Items.Count(i => i.DrivePath is null && !OnPc(store, i.Hash, user.Value)),
                    waiting_files = r.Items
                        .Where(i => i.DrivePath is null && !OnPc(store, i.Hash, user.Value))
                        .Take(30)
                        .Select(i => new { name = i.Name, size = i.Size, type = i.Type }),
                    first = r.Items
                        .Where(i => i.DrivePath is null && OnPc(store, i.Hash, user.Value))
                        .Take(4)
                        .Select(i => i.Hash),
                }),
            });
        });

        // One link's items, for the phone that made it.
        app.MapGet("/v1/shares/{id}", (HttpContext ctx, string id) =>
        {
            // Shows one link's items to any phone of the account that owns it.
            long? user = TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;
            if (user is null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            // ListAllFor is used so expired links can still be opened; an id not among this
            // account's links gives 404.
            var r = shares.ListAllFor(user.Value).FirstOrDefault(x => x.Id == id);
            if (r is null)
                return Results.Json(new { error = "No such link." }, statusCode: 404);
            // pending is true for non-Drive items whose hash is not indexed under this account.
            return Results.Json(new
            {
                kind = r.Kind,
                folder = r.FolderName,
                items = r.Items.Select(i => new
                {
                    hash = i.Hash, name = i.Name, type = i.Type, size = i.Size, taken = i.Taken,
                    pending = i.DrivePath is null && !OnPc(store, i.Hash, user.Value),
                }),
            });
        });

        // Removes a link locally first, then tells the website.
        app.MapDelete("/v1/shares/{id}", async (HttpContext ctx, string id) =>
        {
            long? user = TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;
            if (user is null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            // A false result, meaning no matching link was revoked, gives 404 without contacting
            // the website.
            if (!shares.Revoke(id, user.Value))
                return Results.Json(new { error = "No such link." }, statusCode: 404);
            try
            {
                // A failure here is only logged; the reply still says the link was removed, except
                // that DeviceRemovedException propagates.
                await shareApi(new { action = "revoke", share_id = id });
            }
            catch (DeviceRemovedException) { throw; }
            catch (Exception ex)
            {
                AppLog.Warn("share", "The website was not told a link was removed (it stops working here at once anyway): " + ex.Message);
            }
            // Math.Min keeps an id shorter than eight characters from throwing when shortened for
            // the log.
            AppLog.Info("share", "Share link " + id[..Math.Min(8, id.Length)] + " removed");
            return Results.Json(new { removed = true });
        });
    }

    /// <summary>
    /// A file the phone wants in a link that may not be indexed here; Taken is a date string parsed
    /// when the item is built.
    /// </summary>
    public sealed record PendingFile(string Hash, string Name, long Size, string Type, string Taken);

    /// <summary>
    /// An omitted Minutes arrives as 0 and fails the range check; an omitted StripLocation stays
    /// null and is treated as true.
    /// </summary>
    public sealed record CreateRequest(
        List<string> Hashes,
        List<PendingFile> Pending,
        [property: JsonPropertyName("drive_paths")] List<string> DrivePaths,
        int Minutes,
        [property: JsonPropertyName("allow_download")] bool AllowDownload,
        [property: JsonPropertyName("strip_location")] bool? StripLocation,
        string Passcode);

    /// <summary>
    /// Path is the phone's path inside the Drive; StripLocation defaults to null, which the handler
    /// treats as true.
    /// </summary>
    public sealed record FolderRequest(
        string Path,
        int Minutes,
        string Passcode,
        [property: JsonPropertyName("strip_location")] bool? StripLocation = null);
}
