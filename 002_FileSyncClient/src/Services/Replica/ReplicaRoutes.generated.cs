using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FileSyncClient.Services.Replica;

/// <summary>
/// What one PC of a duplicate pair shows the other, and hands it over with.
/// Only a device trusted as the other PC of the pair may ask for any of it.
/// </summary>
public static class ReplicaRoutes
{
    /// <summary>
    /// Every route first checks the caller with FromPeer, or IsMainPeer for the update, and answers
    /// a refused caller with the same 403 before it touches the provider.
    /// </summary>
    public static void Map(WebApplication app, ReplicaProvider provider)
    {
        app.MapGet("/v1/replica/info", (HttpContext ctx) =>
            FromPeer(ctx) ? Results.Json(provider.Info()) : Refused());

        app.MapGet("/v1/replica/app", (HttpContext ctx) =>
            FromPeer(ctx) ? Results.Json(AppUpdate.Info()) : Refused());

        // Only the main PC of the pair may hand over an update of this app.
        app.MapPut("/v1/replica/update", async (HttpContext ctx) =>
        {
            // Being a peer is not enough here: the device must be the main PC of the pair. A
            // request with no device id on the context is refused as well.
            if (ctx.Items["device"] is not long device || !TrustedPhones.IsMainPeer(device)) return Refused();
            // A missing X-Content-Sha256 header arrives as an empty string. ReceiveAsync decides
            // both the status code and the message.
            var (status, message) = await AppUpdate.ReceiveAsync(ctx.Request.Body,
                ctx.Request.Headers["X-Content-Sha256"].ToString(), ctx.RequestAborted);
            return Results.Json(new { message }, statusCode: status);
        });

        // What the other PC has, a page at a time — hash + size + name only.
        app.MapGet("/v1/replica/photos", (HttpContext ctx, string? after, int? limit) =>
            FromPeer(ctx)
                ? Results.Json(provider.Photos(string.IsNullOrEmpty(after) ? null : after,
                    limit ?? 500))
                : Refused());

        // What the drives hold, a page at a time.
        app.MapGet("/v1/replica/drive", (HttpContext ctx, string? after, int? limit) =>
            FromPeer(ctx)
                ? Results.Json(provider.DriveFiles(string.IsNullOrEmpty(after) ? null : after,
                    limit ?? 1000))
                : Refused());

        // The share links this PC holds.
        app.MapGet("/v1/replica/shares", (HttpContext ctx) =>
            FromPeer(ctx) ? Results.Json(provider.Shares()) : Refused());

        // Everything this PC has named about one user's people.
        app.MapGet("/v1/replica/faces/{user:long}", (HttpContext ctx, long user) =>
        {
            if (!FromPeer(ctx)) return Refused();
            // A null snapshot means there is nothing for this user, which is answered with 404.
            var snapshot = provider.FaceData(user);
            return snapshot is null ? Results.Json(new { error = "Not found." }, statusCode: 404)
                                    : Results.Json(snapshot);
        });

        // Fetch one photo by content hash.
        app.MapGet("/v1/replica/photo/{hash}", (HttpContext ctx, string hash) =>
        {
            if (!FromPeer(ctx)) return Refused();
            try
            {
                // Range processing lets the peer resume a partly fetched photo. A null stream
                // means no photo has this hash.
                var stream = provider.OpenPhoto(hash);
                return stream is null
                    ? Results.Json(new { error = "Not found." }, statusCode: 404)
                    : Results.File(stream, "application/octet-stream", enableRangeProcessing: true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A photo encrypted under a key this PC does not have yet.
                return Results.Json(new { error = "This photo is encrypted and its key is not on this PC yet." }, statusCode: 503);
            }
            catch (IOException) { return Results.Json(new { error = "Not found." }, statusCode: 404); }
        });

        // Fetch one drive file, by path.
        app.MapGet("/v1/replica/drive/file", (HttpContext ctx, string? path) =>
        {
            if (!FromPeer(ctx)) return Refused();
            // An empty path is rejected with 400 before the provider is asked.
            if (string.IsNullOrEmpty(path)) return Results.Json(new { error = "Give a path." }, statusCode: 400);
            try
            {
                var stream = provider.OpenDriveFile(path);
                return stream is null
                    ? Results.Json(new { error = "Not found." }, statusCode: 404)
                    : Results.File(stream, "application/octet-stream", enableRangeProcessing: true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // 503 tells the peer to try again later, unlike 404, which means the file is not
                // there. An IOException, such as a file that vanished after it was listed, also
                // counts as not found.
                return Results.Json(new { error = "This file is encrypted and its key is not on this PC yet." }, statusCode: 503);
            }
            catch (IOException) { return Results.Json(new { error = "Not found." }, statusCode: 404); }
        });
    }

    /// <summary>
    /// True only when an earlier step stored the caller's device id as a long and that device is a
    /// trusted peer.
    /// </summary>
    internal static bool FromPeer(HttpContext ctx) =>
        ctx.Items["device"] is long device && TrustedPhones.IsPeer(device);

    static IResult Refused() =>
        Results.Json(new { error = "Only the other PC of this duplicate pair may ask for this." },
            statusCode: 403);
}
