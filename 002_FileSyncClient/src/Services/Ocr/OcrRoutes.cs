using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Text.Json;

namespace FileSyncClient.Services.Ocr;

/// <summary>
/// The text-search endpoints, answered on the phone's own port like the rest of the photo
/// surface.
/// </summary>
public static class OcrRoutes
{
    /// <summary>
    /// Expects `ctx.Items["device"]` to hold a boxed long; gives null when TrustedPhones has no
    /// info for that device.
    /// </summary>
    private static long? User(HttpContext ctx) =>
        TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    /// <summary>
    /// A photo counts as the account's through its folder.
    /// </summary>
    private static bool Mine(PhotoStore store, string hash, long user)
    {
        // A photo with no owning folder belongs to no account.
        var folder = store.OwnerOf(hash);
        return folder is { } f && TrustedPhones.UserOfFolder(f) == user;
    }

    public static void Map(WebApplication app, PhotoStore store, OcrStore ocr, OcrScanner scanner)
    {
        // The words found in a photo, with its size and language
        app.MapGet("/v1/photos/{hash}/text", (HttpContext ctx, string hash) =>
        {
            if (!PhotoStore.IsHash(hash))
                return Results.Json(new { error = "Bad hash." }, statusCode: 400);
            var user = User(ctx);
            // Another account's photo gets the same 404 as an unknown one.
            if (user == null || !Mine(store, hash, user.Value))
                return Results.Json(new { error = "Not found." }, statusCode: 404);
            try
            {
                var photo = ocr.Get(hash);
                // "none" is an answer rather than "not there yet": a photo with no words in it
                // is still worth marking as done
                if (photo == null)
                    return Results.Json(new { state = "pending" });
                if (photo.Text.Length == 0)
                    return Results.Json(new { state = "none" });
                // 86400 seconds is one day, kept only in the phone's own cache.
                ctx.Response.Headers.CacheControl = "private, max-age=86400";
                // `Lines` goes into the body as it stands, so it has to be JSON already; `Lang` is
                // serialized to quote it.
                return Results.Text("{\"state\":\"ready\",\"w\":" + photo.Width +
                    ",\"h\":" + photo.Height + ",\"lang\":" + JsonSerializer.Serialize(photo.Lang) +
                    ",\"lines\":" + photo.Lines + "}", "application/json");
            }
            catch (StoreLockedException)
            {
                return Results.Json(new { error = "The PC's data is locked until your phone provides the key." },
                    statusCode: 423);
            }
        });

        // Every photo whose text has those words: the account's own photos
        app.MapGet("/v1/photos/text_search", (HttpContext ctx, string? q, int? limit) =>
        {
            var u = User(ctx);
            if (u == null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            // An empty or over-long query is answered with no results rather than an error.
            if (string.IsNullOrWhiteSpace(q) || q.Length > 200)
                return Results.Json(new { hashes = Array.Empty<string>() });
            try
            {
                // A missing limit gives 200, and anything outside 1 to 500 is pulled into that
                // range.
                var n = Math.Clamp(limit ?? 200, 1, 500);
                // More are fetched than returned, because those of other accounts are skipped
                var found = ocr.Search(q, n * 3).Where(h => Mine(store, h, u.Value)).Take(n).ToList();
                return Results.Json(new { hashes = found });
            }
            catch (StoreLockedException)
            {
                return Results.Json(new { error = "The PC's data is locked until your phone provides the key." },
                    statusCode: 423);
            }
        });

        // How far the PC's reading has got, for the phone's progress line
        app.MapGet("/v1/photos/text_status", (HttpContext ctx) =>
        {
            if (User(ctx) == null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
            try
            {
                var (done, total) = scanner.Progress();
                var (all, summarised) = ocr.Counts();
                return Results.Json(new
                {
                    scanning = scanner.IsScanning,
                    photos_total = total,
                    photos_left = total - done,
                    read = all,
                    with_text = summarised,
                });
            }
            catch (StoreLockedException)
            {
                // 423 while the store stays locked, the same answer as the other two routes.
                return Results.Json(new { error = "The PC's data is locked until your phone provides the key." },
                    statusCode: 423);
            }
        });
    }
}
