/*
 * Maps the phone-facing HTTP endpoints of the Locked folder. Each request is tied to an account
 * through the trusted phone that sent it. The POST routes all read the same JSON body and run
 * their work through Handle, which turns a LockedException into a JSON error with its status. List
 * and remove check the PIN through LockedStore before using PhotoStore. Add first makes sure
 * EncryptionManager holds the account's key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace FileSyncClient.Services;

public static class LockedRoutes
{
    /// <summary>
    /// One body shape serves every POST route, and any fields a route does not use stay null.
    /// </summary>
    private sealed record Body(
        [property: JsonPropertyName("pin")] string? Pin,
        [property: JsonPropertyName("old_pin")] string? OldPin,
        [property: JsonPropertyName("new_pin")] string? NewPin,
        [property: JsonPropertyName("hashes")] List<string>? Hashes);

    /// <summary>
    /// Expects a long under "device" in ctx.Items and returns null when TrustedPhones has no entry
    /// for that phone.
    /// </summary>
    private static long? User(HttpContext ctx) =>
        TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    /// <summary>
    /// Some work for one account: figures out who it belongs to, reads the body, reports a bad PIN
    /// or malformed JSON back to the phone in plain words.
    /// </summary>
    private static async Task<IResult> Handle(HttpContext ctx, Func<long, Body, Task<object>> work)
    {
        // The account is checked before the body is read, so an unknown phone gets 400 whatever it
        // sent.
        var user = User(ctx);
        if (user == null) return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
        Body? b;
        try
        {
            b = await ctx.Request.ReadFromJsonAsync<Body>();
        }
        catch (JsonException)
        {
            return Results.Json(new { error = "Bad JSON." }, statusCode: 400);
        }
        // A body of literal JSON null gets the same 400 as malformed JSON.
        if (b == null) return Results.Json(new { error = "Bad JSON." }, statusCode: 400);
        try
        {
            return Results.Json(await work(user.Value, b));
        }
        catch (LockedException e)
        {
            // retry_after is only set for the 429 lockout, and is null for every other error.
            // Exceptions other than LockedException are not caught here.
            return Results.Json(new { error = e.Message, retry_after = e.RetryAfter }, statusCode: e.Status);
        }
    }

    /// <summary>
    /// Wraps the work in an HttpContext handler, so every POST route shares Handle's checks.
    /// </summary>
    private static Delegate Route(Func<long, Body, Task<object>> work) => (HttpContext ctx) => Handle(ctx, work);

    public static void Map(Microsoft.AspNetCore.Builder.WebApplication app, PhotoStore store, EncryptionManager encryption,
        Func<Task> encryptionSyncNow)
    {
        // Reads no body, so it is not routed through Handle.
        app.MapGet("/v1/locked/status", (HttpContext ctx) =>
        {
            var user = User(ctx);
            return user == null
                ? Results.Json(new { error = "Unknown phone." }, statusCode: 400)
                : Results.Json(new { has_pin = LockedStore.HasPin(user.Value) });
        });
        // Every error comes back to the phone in plain words, like the status above.
        app.MapPost("/v1/locked/setup", Route((user, b) => { LockedStore.Setup(user, b.Pin); return Task.FromResult<object>(new { ok = true }); }));
        app.MapPost("/v1/locked/verify", Route((user, b) => { LockedStore.Verify(user, b.Pin); return Task.FromResult<object>(new { ok = true }); }));
        app.MapPost("/v1/locked/change", Route((user, b) =>
        {
            LockedStore.Change(user, b.OldPin, b.NewPin);
            return Task.FromResult<object>(new { ok = true });
        }));
        // The Locked folder's own list: the PIN has to be right to ask for it.
        app.MapPost("/v1/locked/list", Route((user, b) =>
        {
            // Verify runs first, so a wrong PIN returns 403 or 429 before any item is listed, and
            // it counts toward the lockout.
            LockedStore.Verify(user, b.Pin);
            return Task.FromResult<object>(new
            {
                items = store.ListLocked(TrustedPhones.FoldersOfUser(user))
                             .Select(p => new { hash = p.Hash, name = p.Name, taken = p.Taken, size = p.Size, type = p.Type })
            });
        }));
        app.MapPost("/v1/locked/add", Route(async (user, b) =>
        {
            // A missing list or one longer than 1000 is refused with 400.
            if (b.Hashes == null || b.Hashes.Count > 1000) throw new LockedException("Send up to 1000 hashes.");
            // Encrypting the thumbnails needs this account's key: fetch it now rather than wait for the timer.
            if (!encryption.HasKeyFor(user)) await encryptionSyncNow();
            // Checked again after the sync, and the request is refused with 409 if the key still
            // has not arrived.
            if (!encryption.HasKeyFor(user))
            {
                throw new LockedException("This PC does not have your encryption key yet. Try again in a minute.", 409);
            }
            // Only photos in this account's folders are changed. n is the count that actually
            // changed.
            var n = store.SetLocked(b.Hashes, true, TrustedPhones.FoldersOfUser(user));
            // Runs the sync again without awaiting it, so the reply does not wait for it.
            encryptionSyncNow();
            AppLog.Info("locked", $"Account {user}: {n} photo(s) moved into the Locked folder");
            return new { changed = n };
        }));
        app.MapPost("/v1/locked/remove", Route((user, b) =>
        {
            // The PIN is checked before the hash list, so a wrong PIN is reported even when the
            // list is invalid.
            LockedStore.Verify(user, b.Pin);
            if (b.Hashes == null || b.Hashes.Count > 1000) throw new LockedException("Send up to 1000 hashes.");
            var n = store.SetLocked(b.Hashes, false, TrustedPhones.FoldersOfUser(user));
            AppLog.Info("locked", $"Account {user}: {n} photo(s) taken out of the Locked folder");
            return Task.FromResult<object>(new { changed = n });
        }));
    }
}
