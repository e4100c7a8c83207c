/*
 * Exposes the collection store over HTTP, resolving each request's phone to a user before any
 * store call. POST routes go through Route and Handle, which parse one shared JSON body and turn
 * an unknown phone or unreadable body into a 400, and a CollectionException into its own message
 * and status. The GET list reads no body and returns only the rev when the client's rev is
 * current.
 */
using System.Text.Json.Serialization;
using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace FileSyncClient.Services
{
    /// <summary>Collections on the phone: favourites and named albums.</summary>
    public static class CollectionRoutes
    {
        /// <summary>
        /// Null when TrustedPhones.Info finds no entry for the phone; the unboxing cast throws
        /// instead if "device" is missing or holds a non-long.
        /// </summary>
        private static long? User(HttpContext ctx)
            => TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

        private static async Task<IResult> Handle(HttpContext ctx,
            Func<long, Body, object> work)
        {
            var user = User(ctx);
            if (user is null)
                return Results.Json(new { error = "Unknown phone." }, statusCode: 400);

            Body? b;
            // A body of literal null deserializes to null rather than throwing, so the check below
            // gives it the same "Bad JSON." answer.
            try { b = await ctx.Request.ReadFromJsonAsync<Body>(); }
            catch (System.Text.Json.JsonException)
            { return Results.Json(new { error = "Bad JSON." }, statusCode: 400); }
            if (b == null)
                return Results.Json(new { error = "Bad JSON." }, statusCode: 400);

            // Only CollectionException is mapped to a response here; the work delegate's result is
            // serialized as-is.
            try { return Results.Json(work(user.Value, b)); }
            catch (CollectionException e)
            { return Results.Json(new { error = e.Message }, statusCode: e.Status); }
        }

        /// <summary>
        /// Wrapping in a lambda with an explicit HttpContext parameter lets minimal APIs bind the
        /// context instead of trying to bind work's parameters.
        /// </summary>
        private static Delegate Route(Func<long, Body, object> work)
            => (HttpContext ctx) => Handle(ctx, work);

        public static void Map(WebApplication app)
        {
            // The whole list. Send the rev we already hold and we get only the
            // rev back; anything went stale, we get everything — a collection is
            // small.
            app.MapGet("/v1/collections", (HttpContext ctx, long? rev) =>
            {
                var user = User(ctx);
                if (user is null)
                    return Results.Json(new { error = "Unknown phone." }, statusCode: 400);
                // A null list means rev matched the stored rev, for example client rev 7 against
                // stored rev 7.
                var (cur, list) = CollectionStore.List(user.Value, rev);
                return list is null ? Results.Json(new { rev = cur, unchanged = true })
                    : Results.Json(new
                    {
                        rev = cur,
                        collections = list.Select(c => new { id = c.Id, name = c.Name, created = c.Created, items = c.Items }),
                    });
            });

            app.MapPost("/v1/collections/create", Route((user, b) =>
                new { id = CollectionStore.Create(user, b.Name) }));
            app.MapPost("/v1/collections/rename", Route((user, b) =>
                { CollectionStore.Rename(user, b.Id, b.Name); return new { ok = true }; }));
            app.MapPost("/v1/collections/delete", Route((user, b) =>
                { CollectionStore.Delete(user, b.Id); return new { ok = true }; }));
            app.MapPost("/v1/collections/add", Route((user, b) =>
                new { added = CollectionStore.Add(user, b.Id, b.Hashes) }));
            // Malformed hashes are dropped by the store, so the counts cover only hashes actually
            // added or removed.
            app.MapPost("/v1/collections/remove", Route((user, b) =>
                new { removed = CollectionStore.Remove(user, b.Id, b.Hashes) }));
        }

        /// <summary>
        /// One shape for every POST route; each route reads only the fields it needs.
        /// </summary>
        private sealed record Body(
            [property: JsonPropertyName("id")] string? Id,
            [property: JsonPropertyName("name")] string? Name,
            [property: JsonPropertyName("hashes")] List<string>? Hashes);
    }
}
