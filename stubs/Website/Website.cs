// Stand-in for the program's website that the program talks to at {ApiBaseUrl}/api/*.php
// (through Services/ApiClient.cs and AppUpdate's release check). It can't be had here, so this is a
// plain ASP.NET Core app on 127.0.0.1 with one in-memory account: only the endpoints and actions the
// program calls, answered from the requests in the shapes the program reads. Sign-in with Google is
// refused. The plan is the free one unless a test sets another through the test-only endpoints
// (TestControls.cs).
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebsiteStandIn;

public static partial class Website
{
    /// <summary>
    /// Builds and starts the stand-in on http://127.0.0.1:{port} (0 picks a free port; read it back
    /// with <see cref="BaseUrl"/>). Each call has its own account. Stop it with StopAsync/DisposeAsync.
    /// </summary>
    public static async Task<WebApplication> StartAsync(int port, Account? account = null)
    {
        var app = Build(Array.Empty<string>(), account ?? new Account());
        app.Urls.Add($"http://127.0.0.1:{port}");
        await app.StartAsync();
        return app;
    }

    /// <summary>The address the program's AppSettings.ApiBaseUrl is set to, once started.</summary>
    public static string BaseUrl(WebApplication app) => app.Urls.First();

    public static WebApplication Build(string[] args, Account account)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        MapApi(app, account);
        MapTestControls(app, account);
        // Anything else is answered in JSON, as the website's own errors are.
        app.MapFallback(() => Err(404, "No such page on this stand-in."));
        return app;
    }

    public static async Task Main(string[] args)
    {
        var app = Build(args, new Account());
        // Without --urls it listens on 127.0.0.1:8088.
        if (!args.Any(a => a.StartsWith("--urls"))) app.Urls.Add("http://127.0.0.1:8088");
        await app.RunAsync();
    }

    // ---- helpers -----------------------------------------------------------------------------

    internal static IResult Err(int status, string message, string? code = null) =>
        Results.Json(new { error = message, code }, statusCode: status);

    internal static IResult Ok(object? reply = null) => Results.Json(reply ?? new { ok = true });

    internal static string? Str(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static long? Long(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;

    internal static bool True(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The items of an array field; none when it is missing or not an array.</summary>
    internal static IEnumerable<JsonElement> Items(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    internal static List<string> Strings(JsonElement b, string name) => Items(b, name).Select(x => x.GetString() ?? "").ToList();

    static async Task<JsonElement> Body(HttpContext ctx)
    {
        try { return (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// One JSON POST endpoint. A signed-in one needs the bearer device token, else 401 (which the
    /// program reads as "this device was removed"). Handlers run under the account's lock.
    /// </summary>
    static void Post(WebApplication app, Account account, string file, bool signedIn, Func<JsonElement, Device?, IResult> handler) =>
        Post(app, account, file, signedIn, (b, me, _) => handler(b, me));

    static void Post(WebApplication app, Account account, string file, bool signedIn, Func<JsonElement, Device?, HttpContext, IResult> handler) =>
        app.MapPost("/api/" + file, async (HttpContext ctx) =>
        {
            var body = await Body(ctx);
            lock (account.Lock)
            {
                Device? me = null;
                if (signedIn)
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    me = account.ByToken(auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : null);
                    if (me == null) return Err(401, "This device is not signed in to the account.");
                    me.LastSeenUtc = DateTime.UtcNow;
                }
                return handler(body, me, ctx);
            }
        });
}
