using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>RtcTunnel carrying a phone's signed requests to LocalServer on 127.0.0.1, as RtcHost opens it.</summary>
[Collection("Network")]
public sealed class RtcTunnelTests : PhoneServer
{
    [Fact]
    public async Task CarriesRequestAndWindowedAnswerToTheLocalServer()
    {
        // A photo bigger than one window, backed up before.
        var big = RandomNumberGenerator.GetBytes(RtcTunnel.WindowSize + 300_000);
        string bigHash = await BackUp(big);

        // The phone's end of the data channel.
        var fromPc = Channel.CreateUnbounded<byte[]>();
        using var tunnel = new RtcTunnel((frame, _) => { fromPc.Writer.TryWrite(frame); return Task.CompletedTask; }, $"https://127.0.0.1:{LocalServer.Port}");
        async Task<byte[]> Next() => await fromPc.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // Signed as the phone signs.
        byte[] Head(string method, string target, string bodyHash, Dictionary<string, string>? more = null)
        {
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var headers = new Dictionary<string, string>(more ?? new())
            {
                ["X-Device"] = Anna.ToString(), ["X-Time"] = time.ToString(),
                ["X-Sig"] = Sig(_annaKey, method, target, time, bodyHash),
            };
            return JsonSerializer.SerializeToUtf8Bytes(new { method, target, body = more is not null, headers });
        }

        // Upload: the body goes only after the tunnel opens a window.
        var upload = RandomNumberGenerator.GetBytes(40_000);
        string hash = Sha(upload);
        tunnel.OnMessage(Frame(1, 3, Head("PUT", $"/v1/photos/{hash}?name=beach.jpg", hash, new()
        {
            ["X-Content-Sha256"] = hash, ["X-Total-Size"] = "40000", ["Content-Length"] = "40000",
        })));
        var win = await Next();
        Assert.Equal((8, RtcTunnel.WindowSize), (win[0], (int)BinaryPrimitives.ReadUInt32BigEndian(win.AsSpan(5))));
        tunnel.OnMessage(Frame(2, 3, upload[..25_000]));
        tunnel.OnMessage(Frame(2, 3, upload[25_000..]));
        tunnel.OnMessage(Frame(3, 3, []));
        var head = await Next();
        Assert.Equal(4, head[0]);
        Assert.Equal(201, JsonDocument.Parse(head.AsMemory(5)).RootElement.GetProperty("status").GetInt32());
        while ((await Next())[0] == 5) { }
        Assert.Equal(upload, File.ReadAllBytes(_store.PathOf(hash)!));

        // Download past one window: it stalls at the window until the phone opens more.
        tunnel.OnMessage(Frame(1, 4, Head("GET", $"/v1/photos/{bigHash}", Sha([]))));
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
        tunnel.OnMessage(Frame(1, 5, Head("GET", "@example.org/", Sha([]))));
        var bad = await Next();
        Assert.Equal(502, JsonDocument.Parse(bad.AsMemory(5)).RootElement.GetProperty("status").GetInt32());
    }
}
