using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.Versions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WebsiteStandIn;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// "Update all" as MainWindow.17 does it, from the main PC to a copy on 127.0.0.1: the copy is a
/// small HTTPS app with the copy's own certificate that checks the main PC's signature the way
/// LocalServer does and maps /v1/replica/app and /v1/replica/update the way ReplicaRoutes does
/// (LocalServer and ReplicaRoutes come into the build with issues 4 and 6). Also the fetch of the
/// newest installer from the website (its stand-in, stubs/Website), which "Update all" pushes.
/// </summary>
public class ReplicaUpdateTests
{
    private const long MainId = 7001;

    private static async Task<(WebApplication App, int Port)> StartCopyAsync(ECDsa copyKey, ECDsa mainKey)
    {
        var request = new CertificateRequest("CN=FileSync PC", copyKey, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var cert = new X509Certificate2(made.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.Exportable);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;
            k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert));
        });
        var app = b.Build();
        app.Use(async (ctx, next) =>
        {
            var req = ctx.Request;
            var time = req.Headers["X-Time"].ToString();
            var bodyHash = req.Method == "PUT" ? req.Headers["X-Content-Sha256"].ToString().ToLowerInvariant()
                : Convert.ToHexString(SHA256.HashData([])).ToLowerInvariant();
            var material = Encoding.UTF8.GetBytes($"{req.Method}\n{ctx.Features.Get<IHttpRequestFeature>()!.RawTarget}\n{time}\n{bodyHash}");
            if (req.Headers["X-Device"] != MainId.ToString()
                || !mainKey.VerifyData(material, Convert.FromBase64String(req.Headers["X-Sig"].ToString()), HashAlgorithmName.SHA256))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            ctx.Items["device"] = MainId;
            await next(ctx);
        });
        app.MapGet("/v1/replica/app", () => Results.Json(AppUpdate.Info()));
        app.MapPut("/v1/replica/update", async (HttpContext ctx) =>
        {
            var (status, message) = await AppUpdate.ReceiveAsync(ctx.Request.Body,
                ctx.Request.Headers["X-Content-Sha256"].ToString(), ctx.RequestAborted);
            return Results.Json(new { message }, statusCode: status);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, new Uri(address).Port);
    }

    [Fact]
    public async Task UpdateAll_pushes_the_bundle_to_a_copy_and_refuses_damage_and_non_installers()
    {
        var root = Path.Combine(Path.GetTempPath(), "replica-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The copy runs 0.1 from the folder Setup installed into; Setup itself is not started here.
        var launched = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        AppUpdate.CurrentProvider = () => new Version(0, 1);
        AppUpdate.InstalledDirProvider = () => AppContext.BaseDirectory;
        AppUpdate.StagingFolder = () => Path.Combine(root, "staging");
        AppUpdate.Launcher = (setup, dir) => launched.TrySetResult(setup);

        // An installer as the release script makes one: a PE program with a version, the marker,
        // and over a megabyte.
        var installer = Path.Combine(root, "FileSync-Setup.exe");
        File.Copy(typeof(AppUpdate).Assembly.Location, installer);
        using (var f = new FileStream(installer, FileMode.Append))
        {
            f.Write("FSINSTL1"u8);
            f.Write(new byte[1_100_000]);
        }
        var offered = AppUpdate.VersionOf(installer)!;
        Assert.True(AppUpdate.LooksLikeInstaller(installer));

        using var copyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var mainKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (app, port) = await StartCopyAsync(copyKey, mainKey);
        await using var _ = app;
        var pinned = Convert.ToBase64String(copyKey.ExportSubjectPublicKeyInfo());

        // Another PC's key pinned: the copy's certificate is refused, so no host is found.
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            Assert.Null(await HttpReplicaPeer.FindAsync(MainId, mainKey,
                Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), ["127.0.0.1"], port, default));

        var bundle = UpdateBundle.Build(installer, offered.ToString());
        var sha256 = AppUpdate.HashOf(bundle);
        using var peer = await HttpReplicaPeer.FindAsync(MainId, mainKey, pinned, ["127.0.0.1"], port, default);
        Assert.NotNull(peer);
        var info = await peer.AppInfoAsync(default);
        Assert.True(info.CanUpdate, info.Reason);
        Assert.Equal("0.1", info.Version);

        long lastSent = 0, total = 0;
        var answer = await peer.PushUpdateAsync(bundle, sha256, default, (sent, of) => { lastSent = sent; total = of; });
        Assert.Equal($"Updating to {offered}. FileSync restarts by itself.", answer);
        Assert.Equal(new FileInfo(bundle).Length, total);
        Assert.Equal(total, lastSent);
        var staged = await launched.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(sha256, AppUpdate.HashOf(staged));

        // A hash that is not the file's: 400, and nothing is staged from it.
        var damaged = await Assert.ThrowsAsync<HttpRequestException>(() =>
            peer.PushUpdateAsync(bundle, new string('0', 64), default));
        Assert.Equal("The file arrived damaged. Try again.", damaged.Message);

        // Intact, but not an installer (no "MZ" start): 400.
        var notInstaller = Path.Combine(root, "notes.exe");
        File.WriteAllBytes(notInstaller, Encoding.ASCII.GetBytes("PK FSINSTL1").Concat(new byte[1_100_000]).ToArray());
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            peer.PushUpdateAsync(notInstaller, AppUpdate.HashOf(notInstaller), default));
        Assert.Equal("That file is not a FileSync installer.", refused.Message);
        Assert.False(File.Exists(Path.Combine(root, "staging", "FileSync-Setup.exe.part")));
    }

    [Fact]
    public async Task FetchLatest_downloads_the_release_the_website_names_and_gives_null_without_one()
    {
        var root = Path.Combine(Path.GetTempPath(), "replica-fetch-" + Guid.NewGuid().ToString("N"));
        AppUpdate.StagingFolder = () => Path.Combine(root, "staging");
        await using var site = await Website.StartAsync(0);
        var url = Website.BaseUrl(site);

        Assert.Null(await AppUpdate.FetchLatestAsync(url, _ => { }));

        var bytes = RandomNumberGenerator.GetBytes(300_000);
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(url + "/test/publish_release",
            new { version = "1.2.3.4", bytes_b64 = Convert.ToBase64String(bytes) })).EnsureSuccessStatusCode();
        var shown = -1;
        var latest = await AppUpdate.FetchLatestAsync(url, p => shown = p);
        Assert.NotNull(latest);
        Assert.Equal(new Version(1, 2, 3, 4), latest.Value.Version);
        Assert.Equal(bytes, File.ReadAllBytes(latest.Value.Path));
        Assert.Equal(100, shown);
    }
}
