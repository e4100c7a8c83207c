using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FileSyncClient.Tests;

public class RtcHttpFallbackTests
{
    [Fact]
    public async Task AnswersASealedJobFromASelfSignedLocalServer()
    {
        // The local server stands on 127.0.0.1 with its own self-signed certificate, as LocalServer does.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert)));
        await using var app = builder.Build();
        app.MapPost("/v1/echo", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            ctx.Response.Headers["X-Seen"] = ctx.Request.Headers["X-Device"].ToString();
            return Results.Text(text.ToUpperInvariant(), ctx.Request.ContentType);
        });
        await app.StartAsync();
        var localUrl = app.Urls.First();

        // The key exchange both sides run: each derives the session key from its own private half.
        var (phonePriv, phonePub) = RtcHttpCrypto.GenerateEphemeral();
        var (pcPriv, pcPub) = RtcHttpCrypto.GenerateEphemeral();
        var pcKey = RtcHttpCrypto.DeriveSessionKey(pcPriv, phonePub);
        var phoneKey = RtcHttpCrypto.DeriveSessionKey(phonePriv, pcPub);

        string Job(long id, string path) => Convert.ToBase64String(RtcHttpCrypto.Seal(phoneKey, id, JsonSerializer.SerializeToUtf8Bytes(new
        {
            method = "POST",
            path,
            headers = new Dictionary<string, string> { ["X-Device"] = "7", ["Content-Type"] = "text/plain", ["Host"] = "evil" },
            body_b64 = Convert.ToBase64String("hello"u8.ToArray()),
        })));

        var (enc, error) = await RtcHttpFallback.AnswerAsync(41, Job(41, "/v1/echo"), pcKey, localUrl, CancellationToken.None);
        Assert.Null(error);
        using var answer = JsonDocument.Parse(RtcHttpCrypto.Open(phoneKey, 41, Convert.FromBase64String(enc!)));
        var root = answer.RootElement;
        Assert.Equal(200, root.GetProperty("status").GetInt32());
        Assert.Equal("HELLO", Encoding.UTF8.GetString(Convert.FromBase64String(root.GetProperty("body_b64").GetString()!)));
        Assert.Equal("7", root.GetProperty("headers").GetProperty("X-Seen").GetString());
        // The answer is bound to its job id.
        Assert.ThrowsAny<CryptographicException>(() => RtcHttpCrypto.Open(phoneKey, 42, Convert.FromBase64String(enc!)));

        // A job sealed for another id, and a path that would leave the local server, are refused.
        var (e1, err1) = await RtcHttpFallback.AnswerAsync(43, Job(41, "/v1/echo"), pcKey, localUrl, CancellationToken.None);
        var (e2, err2) = await RtcHttpFallback.AnswerAsync(44, Job(44, "@example.org/x"), pcKey, localUrl, CancellationToken.None);
        Assert.Equal((null, null), (e1, e2));
        Assert.StartsWith("Could not read", err1);
        Assert.NotNull(err2);
        await app.StopAsync();
    }
}
