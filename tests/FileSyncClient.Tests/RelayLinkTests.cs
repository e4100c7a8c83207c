/*
 * Runs a local HTTPS relay on a self-signed certificate and checks what RtcHost does with relays
 * assigned through the signed-in PC flow. The host hands them to its RelayLink, which waits on the
 * pinned relay: the first 200 raises Wake once, and later 204 answers raise nothing. The
 * assignment pinned to another certificate's key is counted but never becomes alive.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FileSyncClient.Services;
using FileSyncClient.Services.Relays;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FileSyncClient.Tests;

[Collection("Network")]
public class RelayLinkTests
{
    [Fact]
    public async Task WakesOn200QuietOn204AndRefusesAnotherCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=relay", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The pin is the base64 SHA-256 of the certificate's SubjectPublicKeyInfo, and only the
        // first assignment carries it.
        var pin = Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));

        // The relay: the first wait is answered 200 ("something happened"), later ones 204.
        int waits = 0;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert)));
        await using var app = builder.Build();
        app.MapGet("/v1/wait", async (HttpContext ctx) =>
        {
            if (ctx.Request.Query["t"] != "tok") return Results.StatusCode(400);
            // Interlocked, because waits may overlap; exactly one of them gets 200.
            if (Interlocked.Increment(ref waits) == 1) return Results.Ok();
            await Task.Delay(30);
            return Results.NoContent();
        });
        await app.StartAsync();
        int port = new Uri(app.Urls.First()).Port;

        // The owner assigns this PC the relay twice over, once with another certificate's pin; RtcHost's poll
        // hands the assignment to its relay link, as MainWindow.SendToPhone joins them.
        await using var site = await Site.StartAsync();
        var (settings, api) = await site.SignedInPc();
        // Two assignments on the same host and port, differing in pin and token.
        await site.Control("assign_relays", new { pc_id = settings.DeviceId, relays = new[] {
            new { host = "127.0.0.1", port, pin, token = "tok" }, new { host = "127.0.0.1", port, pin = Convert.ToBase64String(new byte[32]), token = "other" } } });
        using var link = new RelayLink { WakeGap = TimeSpan.Zero };
        int wakes = 0;
        link.Wake += () => Interlocked.Increment(ref wakes);
        var host = new RtcHost(() => true, body => api.RtcAsync(body), settings.DeviceId, ECDsa.Create(), _ => null!, "https://127.0.0.1:1")
            { Relays = link, UseRelays = () => true };
        using var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);
        // Polls every 50 ms for up to 600 rounds, about 30 seconds, until six waits have arrived.
        for (int i = 0; i < 600 && Volatile.Read(ref waits) < 6; i++) await Task.Delay(50);
        stop.Cancel();
        await run;

        Assert.True(waits >= 6);
        // Only the single 200 raised Wake, although six or more waits were answered.
        Assert.Equal(1, wakes);
        // Both assigned relays are counted; only the correctly pinned one is alive.
        Assert.Equal((2, 1), (link.Count, link.Alive));
        await app.StopAsync();
    }
}
