using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileSyncClient.Services.Faces;

// Tidying up faces on the PC. All the people work is done by the PC — it has
// the pictures — so these routes mostly read results. The photo, question and
// crop reads leave out everything locked, like the gallery does.
public static class FaceRoutes
{
    // The phone behind the request (see TrustedPhones). All face data answers
    // per account.
    private static long? User(HttpContext ctx)
        => TrustedPhones.Info((long)ctx.Items["device"]!)?.UserId;

    private static IResult Fail(string message, int status = 400) =>
        Results.Json(new { error = message }, statusCode: status);

    private static HashSet<string> LockedOf(PhotoStore store, long user) =>
        store.ListLocked(TrustedPhones.FoldersOfUser(user)).Select(r => r.Hash).ToHashSet();

    // A request body, or null when it isn't valid JSON.
    private static async Task<T?> Body<T>(HttpContext ctx) where T : class
    {
        // A body of the JSON literal null also comes back as null here.
        try { return await ctx.Request.ReadFromJsonAsync<T>(); }
        catch (JsonException) { return null; }
    }

    public static void Map(WebApplication app, PhotoStore store, FaceStore faces, FaceScanner scanner)
    {
        // Every route finishes the same way: find the signed-in account, run
        // the query, and turn "this PC's data is locked" into a clean answer
        // the phone shows as its enter-your-key page.
        Delegate Guarded(Func<HttpContext, long, Task<IResult>> work)
        {
            return new Func<HttpContext, Task<IResult>>(async ctx =>
            {
                var user = User(ctx);
                // A phone that no longer maps to an account gets 400 before any store is touched.
                if (user is null) return Fail("Unknown phone.");
                try { return await work(ctx, user.Value); }
                catch (StoreLockedException) { return Fail("The PC's data is locked until your phone provides the key.", 423); }
            });
        }

        // The phone can only ever ask about itself, so it's a model check:
        // the switch and the counts.
        app.MapGet("/v1/faces/status", Guarded((ctx, user) =>
        {
            var s = faces.Settings(user);
            var t = faces.Totals(user);
            var (done, total) = scanner.Progress(user);
            return Task.FromResult(Results.Json(new
            {
                enabled = s.Enabled,
                ask_level = s.AskLevel,
                rev = s.Rev,
                scanning = s.Enabled && scanner.IsScanning(user),
                photos_total = total, photos_left = total - done,
                people = t.People, questions = t.Questions, faces = t.Faces,
            }));
        }));

        app.MapPost("/v1/faces/settings", Guarded(async (ctx, user) =>
        {
            var body = await Body<SettingsBody>(ctx);
            if (body is null) return Fail("Bad JSON.");
            // Each field is applied only when present, so an empty object changes nothing and
            // still answers ok.
            if (body.Enabled is { } e) faces.SetEnabled(user, e);
            if (body.AskLevel is { } l) faces.SetAskLevel(user, l);
            // Only switching on wakes the scanner; switching off or changing only the ask level
            // waits for the tick.
            if (body.Enabled == true) scanner.Nudge(); // don't make them wait for the tick
            AppLog.Info("faces", $"Account {user}: find people is {(faces.Settings(user).Enabled ? "on" : "off")}, ask level {faces.Settings(user).AskLevel}");
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/v1/faces/delete_all", Guarded((ctx, user) =>
        {
            faces.DeleteAll(user);
            AppLog.Info("faces", $"Account {user}: all face data was deleted");
            return Task.FromResult(Results.Json(new { ok = true }));
        }));

        // ── People ───────────────────────────────────────────────────

        app.MapGet("/v1/faces/people", Guarded((ctx, user) =>
        {
            var people = faces.People(user).Select(p => new
            {
                id = p.Id, name = p.Name, photos = p.Photos, cover = p.CoverFace,
            });
            return Task.FromResult(Results.Json(new { rev = faces.Settings(user).Rev, people }));
        }));

        app.MapGet("/v1/faces/people/{id:long}/photos", Guarded((ctx, user) =>
        {
            // The {id:long} route constraint means this parse only runs on a valid long.
            var id = long.Parse((string)ctx.Request.RouteValues["id"]!);
            // Locked photos are removed before the existence check, and both filters keep the
            // person's photo order.
            var locked = LockedOf(store, user);
            var hashes = faces.PersonPhotos(user, id)
                .Where(h => !locked.Contains(h)).ToList();
            var exists = store.ExistingHashes(hashes, false);
            return Task.FromResult(Results.Json(new { hashes = hashes.Where(exists.Contains) }));
        }));

        app.MapPost("/v1/faces/people/rename", Guarded(async (ctx, user) =>
        {
            var body = await Body<RenameBody>(ctx);
            if (body is null) return Fail("Bad JSON.");
            // A missing name counts as length 0 and is passed on as null. The 80 limit counts
            // UTF-16 characters.
            if ((body.Name?.Length ?? 0) > 80) return Fail("Names can be up to 80 characters.");
            return faces.Rename(user, body.Id, body.Name)
                ? Results.Json(new { ok = true })
                : Fail("No such person.", 404);
        }));

        app.MapPost("/v1/faces/people/merge", Guarded(async (ctx, user) =>
        {
            var body = await Body<MergeBody>(ctx);
            if (body is null) return Fail("Bad JSON.");
            return faces.Merge(user, body.From, body.Into)
                ? Results.Json(new { ok = true })
                : Fail("Those two people were not found.", 404);
        }));

        // ── Questions ────────────────────────────────────────────────
        app.MapGet("/v1/faces/questions", Guarded((ctx, user) =>
        {
            var locked = LockedOf(store, user);
            // Unparseable or missing limits become 5, and every limit lands in 1..50. Three times
            // the limit is fetched because locked photos are dropped afterwards; a limit of 5 asks
            // for 15 so that up to 10 locked ones can fall away and still leave 5.
            var limit = Math.Clamp(int.TryParse((string)ctx.Request.Query["limit"], out var n) ? n : 5, 1, 50);
            var qs = faces.Questions(user, limit * 3).Where(q => !locked.Contains(q.Hash)).Take(limit)
                .Select(q => new { face_id = q.FaceId, hash = q.Hash, person_id = q.PersonId, person_name = q.PersonName, person_cover = q.PersonCover });
            return Task.FromResult(Results.Json(new { questions = qs }));
        }));

        app.MapPost("/v1/faces/answer", Guarded(async (ctx, user) =>
        {
            var body = await Body<AnswerBody>(ctx);
            if (body is null) return Fail("Bad JSON.");
            // A missing answer is passed on as an empty string rather than null.
            return faces.Answer(user, body.FaceId, body.Answer ?? "")
                ? Results.Json(new { ok = true })
                : Fail("That question is gone.", 404);
        }));

        // The box's picture, cut out on demand. Not available while the
        // folder is locked, the same as every other read of it.
        app.MapGet("/v1/faces/{id:long}/crop", Guarded(async (ctx, user) =>
        {
            var face = faces.Box(user, long.Parse((string)ctx.Request.RouteValues["id"]!));
            // A face in a locked photo gets the same 404 as a face that doesn't exist, so the two
            // can't be told apart.
            if (face is null || LockedOf(store, user).Contains(face.Hash)) return Fail("No such face.", 404);
            // Only a parsed size is clamped to 64..512 (1000 gives 512, 10 gives 64); a missing or
            // unparseable size uses 160.
            var size = int.TryParse((string)ctx.Request.Query["size"], out var n) ? Math.Clamp(n, 64, 512) : 160;
            var jpg = await scanner.CropAsync(face, size, ctx.RequestAborted);
            return jpg is null ? Fail("No picture.", 404) : Results.Bytes(jpg, "image/jpeg");
        }));
    }

    // Request bodies are declared records so that the names they use on the
    // wire are the names here — a camelCase policy would quietly turn
    // `face_id` into `faceId` and every answer would look missing.
    private sealed record SettingsBody([property: JsonPropertyName("enabled")] bool? Enabled, [property: JsonPropertyName("ask_level")] int? AskLevel);
    private sealed record RenameBody([property: JsonPropertyName("id")] long Id, [property: JsonPropertyName("name")] string Name);
    private sealed record MergeBody([property: JsonPropertyName("from")] long From, [property: JsonPropertyName("into")] long Into);
    private sealed record AnswerBody([property: JsonPropertyName("face_id")] long FaceId, [property: JsonPropertyName("answer")] string? Answer);
}
