using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

public class RtcHostTests
{
    [Fact]
    public async Task SignedOffersAreTakenBadOnesRefusedAndWithoutTheNativeLibraryTheFallbackKeyStays()
    {
        const long pcId = 900, phoneId = 17;
        using var pcKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var phoneKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\n";
        string Sig(ECDsa key, byte[] text) => Convert.ToBase64String(key.SignData(text, HashAlgorithmName.SHA256));
        var (_, kxPublic) = RtcHttpCrypto.GenerateEphemeral();
        var kx = RtcHttpCrypto.PackKx(kxPublic, phoneKey.SignData(RtcHost.OfferKxText(pcId, sdp, Convert.ToBase64String(kxPublic)), HashAlgorithmName.SHA256));

        // The website's rtc.php as the host sees it: the first poll hands three offers, the next one two jobs.
        var calls = new ConcurrentQueue<JsonElement>();
        int polls = 0;
        Task<JsonElement> Api(object body)
        {
            var call = JsonSerializer.SerializeToElement(body);
            calls.Enqueue(call);
            object reply = call.GetProperty("action").GetString() != "poll" ? new { ok = true }
                : Interlocked.Increment(ref polls) == 1 ? new
                {
                    sessions = new object[]
                    {
                        new { session = 1, phone_id = phoneId, sdp, sig = Sig(phoneKey, RtcHost.OfferText(pcId, sdp)), kx },
                        new { session = 2, phone_id = phoneId, sdp, sig = Sig(stranger, RtcHost.OfferText(pcId, sdp)) },
                        new { session = 3, phone_id = phoneId, sdp, sig = Sig(phoneKey, RtcHost.OfferText(pcId, sdp)) },
                    },
                }
                : polls == 3 ? new
                {
                    sessions = Array.Empty<object>(),
                    http_jobs = new object[]
                    {
                        new { id = 10, req_id = 5, session = 1, enc_b64 = Convert.ToBase64String(new byte[40]) },
                        new { id = 11, req_id = 6, session = 3, enc_b64 = Convert.ToBase64String(new byte[40]) },
                    },
                }
                : new { sessions = Array.Empty<object>() };
            return Task.FromResult(JsonSerializer.SerializeToElement(reply));
        }

        var host = new RtcHost(() => true, Api, pcId, pcKey, id => id == phoneId ? phoneKey : null!, "https://127.0.0.1:1")
        {
            PollInterval = TimeSpan.FromMilliseconds(300),
        };
        var log = new ConcurrentQueue<string>();
        host.Log += log.Enqueue;
        using var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);

        List<JsonElement> Of(string action) => calls.Where(c => c.GetProperty("action").GetString() == action).ToList();
        for (int i = 0; i < 600 && Of("http_result").Count < 2; i++) await Task.Delay(50);
        stop.Cancel();
        await run;

        Assert.Contains(log, m => m.Contains("refused connection request 2"));
        // No datachannel library here: sessions 1 and 3 fail to start; 3 is closed, 1 keeps its fallback key.
        Assert.Contains(log, m => m.StartsWith("connection request 1 failed") && m.Contains("datachannel"));
        Assert.Equal(new long[] { 2, 3 }, Of("close").Select(c => c.GetProperty("session").GetInt64()).Order());
        Assert.Equal(1, host.FallbackKeysHeld);
        var results = Of("http_result").ToDictionary(c => c.GetProperty("id").GetInt64(), c => c.GetProperty("error").GetString());
        Assert.StartsWith("Could not read that request", results[10]);
        Assert.StartsWith("This connection is no longer available", results[11]);
    }
}
