using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FileSyncClient.Tests;

public class RtcTunnelTests
{
    static byte[] Frame(byte type, int id, byte[] payload)
    {
        var f = new byte[5 + payload.Length];
        f[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), id);
        payload.CopyTo(f, 5);
        return f;
    }

    [Fact]
    public async Task CarriesRequestAndWindowedAnswerToTheLocalServer()
    {
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var big = RandomNumberGenerator.GetBytes(RtcTunnel.WindowSize + 300_000);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert)));
        await using var app = builder.Build();
        app.MapPost("/v1/upload", async (HttpContext ctx) =>
        {
            var copy = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(copy);
            return Results.Text($"{ctx.Request.Headers["X-Sig"]} {copy.Length} {Convert.ToHexString(SHA256.HashData(copy.ToArray()))}");
        });
        app.MapGet("/v1/big", () => Results.Bytes(big, "application/octet-stream"));
        await app.StartAsync();

        // The phone's end of the data channel.
        var fromPc = Channel.CreateUnbounded<byte[]>();
        using var tunnel = new RtcTunnel((frame, _) => { fromPc.Writer.TryWrite(frame); return Task.CompletedTask; }, app.Urls.First());
        async Task<byte[]> Next() => await fromPc.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        byte[] Head(string method, string target, bool body) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            method, target, body,
            headers = new Dictionary<string, string> { ["X-Sig"] = "signed", ["Content-Length"] = "40000" },
        });

        // Upload: the body goes only after the tunnel opens a window.
        var upload = RandomNumberGenerator.GetBytes(40_000);
        tunnel.OnMessage(Frame(1, 3, Head("POST", "/v1/upload", true)));
        var win = await Next();
        Assert.Equal((8, RtcTunnel.WindowSize), (win[0], (int)BinaryPrimitives.ReadUInt32BigEndian(win.AsSpan(5))));
        tunnel.OnMessage(Frame(2, 3, upload[..25_000]));
        tunnel.OnMessage(Frame(2, 3, upload[25_000..]));
        tunnel.OnMessage(Frame(3, 3, []));
        var head = await Next();
        Assert.Equal(4, head[0]);
        Assert.Equal(200, JsonDocument.Parse(head.AsMemory(5)).RootElement.GetProperty("status").GetInt32());
        var text = new StringBuilder();
        for (byte[] f; (f = await Next())[0] == 5;) text.Append(Encoding.UTF8.GetString(f, 5, f.Length - 5));
        Assert.Equal($"signed 40000 {Convert.ToHexString(SHA256.HashData(upload))}", text.ToString());

        // Download past one window: it stalls at the window until the phone opens more.
        tunnel.OnMessage(Frame(1, 4, Head("GET", "/v1/big", false)));
        Assert.Equal(4, (await Next())[0]);
        var got = new MemoryStream();
        while (got.Length < RtcTunnel.WindowSize) { var f = await Next(); Assert.Equal(5, f[0]); got.Write(f, 5, f.Length - 5); }
        Assert.Equal(RtcTunnel.WindowSize, got.Length);
        await Task.Delay(200);
        Assert.False(fromPc.Reader.TryPeek(out _));
        tunnel.OnMessage(Frame(9, 4, [0, 0x10, 0, 0]));
        for (byte[] f; (f = await Next())[0] == 5;) got.Write(f, 5, f.Length - 5);
        Assert.Equal(big, got.ToArray());

        // A target that is not a path on the local server answers 502.
        tunnel.OnMessage(Frame(1, 5, Head("GET", "@example.org/", false)));
        var bad = await Next();
        Assert.Equal(502, JsonDocument.Parse(bad.AsMemory(5)).RootElement.GetProperty("status").GetInt32());
        await app.StopAsync();
    }
}
