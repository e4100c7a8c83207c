using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>RtcHost polling the website stand-in's rtc.php as MainWindow.SendToPhone starts it, with a paired phone's offers and requests.</summary>
[Collection("Network")]
public class RtcHostTests
{
    [Fact]
    public async Task SignedOffersAreTakenBadOnesRefusedAndWithoutTheNativeLibraryTheFallbackKeyStays()
    {
        await using var site = await Site.StartAsync();
        var (settings, api) = await site.SignedInPc();
        var (code, _) = await api.CreatePairingCodeAsync();
        long pcId = settings.DeviceId, phoneId = (await site.Control("pair_phone", new { code })).GetProperty("phone_id").GetInt64();
        using var phoneKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\n";
        var (_, kxPublic) = RtcHttpCrypto.GenerateEphemeral();
        var kx = RtcHttpCrypto.PackKx(kxPublic, phoneKey.SignData(RtcHost.OfferKxText(pcId, sdp, Convert.ToBase64String(kxPublic)), HashAlgorithmName.SHA256));

        // The phone offers three sessions: signed with a fallback key exchange, signed by a stranger, signed without one.
        async Task<long> Offer(ECDsa key, string? kx) => (await site.Control("rtc_offer", new { phone_id = phoneId, pc_id = pcId, sdp, kx,
            sig = Convert.ToBase64String(key.SignData(RtcHost.OfferText(pcId, sdp), HashAlgorithmName.SHA256)) })).GetProperty("session").GetInt64();
        long withKx = await Offer(phoneKey, kx), strange = await Offer(stranger, null), plain = await Offer(phoneKey, null);

        var identity = ECDsa.Create();
        identity.ImportPkcs8PrivateKey(settings.PrivateKeyBytes, out _);
        RtcHost Host() => new(() => true, body => api.RtcAsync(body), pcId, identity, id => id == phoneId ? phoneKey : null!, "https://127.0.0.1:1")
            { PollInterval = TimeSpan.FromMilliseconds(300) };
        var host = Host();
        var log = new ConcurrentQueue<string>();
        host.Log += log.Enqueue;
        var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);
        bool Closed(JsonElement s) => s.GetProperty("closed").GetBoolean();
        foreach (var session in new[] { strange, plain }) Assert.True(Closed(await site.Until("rtc_state", new { session }, Closed)));

        // The phone's requests sealed for the session kept open reach the PC as http_jobs; its results come back.
        async Task<string?> Request()
        {
            var id = (await site.Control("rtc_request", new { session = withKx, req_id = 5, enc_b64 = Convert.ToBase64String(new byte[40]) })).GetProperty("id").GetInt64();
            return (await site.Until("rtc_result", new { id }, r => r.GetProperty("error").ValueKind == JsonValueKind.String)).GetProperty("error").GetString();
        }
        Assert.StartsWith("Could not read that request", await Request());
        Assert.Contains(log, m => m.Contains($"refused connection request {strange}"));
        // No datachannel library here: the first session fails to start but keeps its fallback key.
        Assert.Contains(log, m => m.StartsWith($"connection request {withKx} failed") && m.Contains("datachannel"));
        Assert.False(Closed(await site.Control("rtc_state", new { session = withKx })));
        Assert.Equal(1, host.FallbackKeysHeld);
        stop.Cancel();
        await run;

        // After a restart the PC holds no fallback key: the phone is told to reconnect.
        stop = new CancellationTokenSource();
        run = Host().RunAsync(stop.Token);
        Assert.StartsWith("This connection is no longer available", await Request());
        stop.Cancel();
        await run;
    }
}
