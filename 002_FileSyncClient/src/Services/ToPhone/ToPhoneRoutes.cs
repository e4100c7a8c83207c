using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services.ToPhone;

public static class ToPhoneRoutes
{
    /// <summary>
    /// The phone sends "id" and "result". A result outside the known three is still accepted and
    /// recorded as dismissed.
    /// </summary>
    private sealed record AckBody([property: JsonPropertyName("id")] long Id, [property: JsonPropertyName("result")] string Result);

    /// <summary>
    /// Only "paused", "cancelled" and "resumed" pass the check in the state route; any other state
    /// is answered as bad JSON.
    /// </summary>
    private sealed record StateBody([property: JsonPropertyName("id")] long Id, [property: JsonPropertyName("state")] string State);

    // A Test connection in flight, in the shape the phone needs to take it.
    private static object? SpeedRequestFor(long deviceId)
    {
        var pending = SpeedTests.Pending(deviceId);
        return pending == null
            ? null
            : new { id = pending.Value.Item1, seconds = pending.Value.Item2 };
    }

    // What the PC is telling this phone to do. They ride on the `wait` and
    // `pending` answers the phone already polls.
    private static object CommandsFor(long deviceId) =>
        TransferProgress.CommandsFor(deviceId).Select(c => new { key = c.Item1, cmd = c.Item2 }).ToList();

    /// <summary>
    /// The status defaults to 400, and every failure has the same body shape, { error }.
    /// </summary>
    private static IResult Fail(string message, int status = 400) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// created uses the round-trip "o" format. thumb is true only if the picture file exists at the
    /// moment this answer is built.
    /// </summary>
    private static object ItemJson(ToPhoneStore store, ToPhoneItem i) => new
    {
        id = i.Id,
        kind = i.Kind,
        text = i.Text,
        title = i.Title,
        name = i.Name,
        size = i.Size,
        from = i.From,
        created = i.CreatedUtc.ToString("o"),
        thumb = HasThumb(store, i)
    };

    // The thumbnails live with each staged file, as "thumb.img".
    private static string? ThumbPath(ToPhoneStore store, ToPhoneItem i)
    {
        // Text and links have no staged folder, so they never have a picture.
        if (i.Kind != "file")
        {
            return null;
        }

        // A path the store cannot resolve counts as no picture.
        var full = store.FullPath(i.StagedPath);
        var folder = full == null ? null : Path.GetDirectoryName(full);
        return folder == null ? null : Path.Combine(folder, "thumb.img");
    }

    private static bool HasThumb(ToPhoneStore store, ToPhoneItem i)
    {
        var p = ThumbPath(store, i);
        return p != null && File.Exists(p);
    }

    public static void Map(WebApplication app, ToPhoneStore store, EncryptionManager encryption)
    {
        // A Test connection and transfer commands both wake a phone that is
        // waiting for work.
        SpeedTests.Wake = store.Nudge;
        TransferProgress.Nudge = store.Nudge;

        // Everything waiting for this phone, answered at once.
        app.MapGet("/v1/to-phone/pending", (HttpContext ctx) =>
        {
            // The cast throws if "device" is missing from the request items or does not hold a
            // long.
            var id = (long)ctx.Items["device"]!;
            try
            {
                var items = store.PendingFor(id);
                return Results.Json(new { items = items.Select(i => ItemJson(store, i)), speed_test = SpeedRequestFor(id), commands = CommandsFor(id) });
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
        });

        // The picture of a staged file, decrypted and sent back as a JPEG.
        app.MapGet("/v1/to-phone/thumb", (HttpContext ctx, long id) =>
        {
            var userId = (long)ctx.Items["device"]!;
            try
            {
                var item = store.Get(id, userId);
                var path = item == null ? null : ThumbPath(store, item);
                if (path == null || !File.Exists(path))
                {
                    return Fail("No picture.", 404);
                }

                // A .img like the file, so it opens with the same key and
                // comes back as the JPEG it was made as.
                using var plain = EncryptedFile.Open(path, encryption.Resolver);
                // The whole picture is decrypted into memory before anything is sent. A key or
                // read failure therefore lands in the catches below and never cuts off a half-sent
                // response.
                using var ms = new MemoryStream();
                plain.CopyTo(ms);
                // The phone may keep the picture for a day (86400 seconds), and shared caches may
                // not keep it at all.
                ctx.Response.Headers.CacheControl = "private, max-age=86400";
                return Results.File(ms.ToArray(), "image/jpeg");
            }
            catch (CryptographicException)
            {
                // A key that cannot open the file is reported as the PC being locked.
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
            catch (IOException)
            {
                return Fail("No picture.", 404);
            }
        });

        // The phone's long wait for new items, up to 30 seconds.
        app.MapGet("/v1/to-phone/wait", async (HttpContext ctx, int? seconds) =>
        {
            var deviceId = (long)ctx.Items["device"]!;
            try
            {
                // A pending Test connection is answered right away rather
                // than after the wait.
                if (SpeedTests.Pending(deviceId) == null)
                {
                    // Disposing the handle ends the listening state once the wait returns, however
                    // it returns.
                    using var _ = PhoneActivity.BeginListening(deviceId);
                    // No seconds given waits 25; 0 becomes 1; 90 becomes 30.
                    await store.WaitForNewAsync(deviceId, TimeSpan.FromSeconds(Math.Clamp(seconds ?? 25, 1, 30)), ctx.RequestAborted);
                }

                // The phone has gone, so nothing is built for it.
                if (ctx.RequestAborted.IsCancellationRequested)
                {
                    return Results.Empty;
                }

                // Read after the wait, so items added during the wait are included.
                var items = store.PendingFor(deviceId);
                return Results.Json(new { items = items.Select(i => ItemJson(store, i)), speed_test = SpeedRequestFor(deviceId), commands = CommandsFor(deviceId) });
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
        });

        // One staged file's bytes, streamed with its real name and with range
        // requests allowed. X-FS-Base is where the phone's read starts.
        app.MapGet("/v1/to-phone/file", (HttpContext ctx, long id) =>
        {
            var userId = (long)ctx.Items["device"]!;
            try
            {
                var item = store.Get(id, userId);
                if (item == null || item.Kind != "file")
                {
                    return Fail("No such file.", 404);
                }

                var path = store.FullPath(item.StagedPath);
                if (path == null || !File.Exists(path))
                {
                    return Fail("That file is no longer on the PC.", 404);
                }

                // What the operator asked for, looked at before any byte is
                // read, so a paused or cancelled transfer comes back as that
                // rather than as a file.
                var command = TransferProgress.CommandOf($"to:{item.Id}");
                if (command is "pause" or "cancel")
                {
                    ctx.Response.Headers["X-FS-Command"] = command;
                    return Fail("Stopped on the PC.", 409);
                }

                var source = EncryptedFile.Open(path, encryption.Resolver);
                // A missing or unparsable header leaves the base at 0.
                long.TryParse(ctx.Request.Headers["X-FS-Base"].ToString(), out var baseOffset);

                // One transfer bill for the whole file, named as "to:<id>".
                var key = TransferProgress.Join(TransferKind.ToPhone, $"to:{item.Id}", item.Name ?? "File", TrustedPhones.Info(userId)?.Device ?? item.PhoneName, TrustedPhones.Info(userId)?.UserId ?? 0, item.Size, baseOffset, userId);

                // How many connections the transfer wants, and its hint.
                var split = TransferProgress.Wanted(key);
                // The headers are sent only when the transfer has an answer.
                if (split is { } many)
                {
                    ctx.Response.Headers["X-FS-Connections"] = many.Item1.ToString();
                    ctx.Response.Headers["X-FS-Hint"] = many.Item2.ToString();
                }

                var stream = new ProgressReadStream(source, key);
                // Range processing lets the phone resume or split the download. The name is
                // offered as the download's file name.
                return Results.Stream(stream, "application/octet-stream", item.Name, enableRangeProcessing: true);
            }
            catch (CryptographicException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
            catch (IOException ex)
            {
                return Fail("The PC could not read the file: " + ex.Message, 500);
            }
        });

        // The phone reporting that it paused, cancelled or resumed a download.
        app.MapPost("/v1/to-phone/state", async (HttpContext ctx) =>
        {
            var deviceId = (long)ctx.Items["device"]!;
            StateBody? body;
            try { body = await ctx.Request.ReadFromJsonAsync<StateBody>(); }
            catch (JsonException) { return Fail("Bad JSON."); }
            // An unknown state is refused here, unlike an ack, where an unknown result is coerced.
            if (body == null || body.State is not ("paused" or "cancelled" or "resumed"))
            {
                return Fail("Bad JSON.");
            }

            try
            {
                // Only this phone's own items are found here.
                var item = store.Get(body.Id, deviceId);
                if (item == null || item.Kind != "file")
                {
                    return Fail("No such file.", 404);
                }

                var key = $"to:{item.Id}";
                // The base offset is 0 here because a report carries no position.
                TransferProgress.Ensure(TransferKind.ToPhone, key, item.Name ?? "File", TrustedPhones.Info(deviceId)?.Device ?? item.PhoneName, TrustedPhones.Info(deviceId)?.UserId ?? 0, item.Size, 0, deviceId);
                TransferProgress.PhoneReported(key, body.State);
                return Results.Json(new { ok = true });
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
        });

        // The phone reporting what it did with a download.
        app.MapPost("/v1/to-phone/ack", async (HttpContext ctx) =>
        {
            var deviceId = (long)ctx.Items["device"]!;
            AckBody? body;
            try { body = await ctx.Request.ReadFromJsonAsync<AckBody>(); }
            catch (JsonException) { return Fail("Bad JSON."); }
            if (body == null)
            {
                return Fail("Bad JSON.");
            }

            // Any result but the known ones counts as dismissed.
            var result = body.Result is "opened" or "saved" or "dismissed" ? body.Result : "dismissed";
            try
            {
                // An id that Done does not accept for this device is answered as not found.
                return store.Done(body.Id, deviceId, result) ? Results.Json(new { ok = true }) : Fail("No such item.", 404);
            }
            catch (StoreLockedException)
            {
                return Fail("The PC is locked until your phone provides the key.", 423);
            }
        });
    }
}
