using System.Security.Cryptography;
using System.Text.Json;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// An http_jobs entry as RtcHost hands it to RtcHttpFallback: a phone's signed request sealed with
/// the fallback key, answered from the LocalServer on the address MainWindow.SendToPhone gives RtcHost.
/// </summary>
[Collection("Network")]
public sealed class RtcHttpFallbackTests : PhoneServer
{
    [Fact]
    public async Task AnswersASealedJobFromASelfSignedLocalServer()
    {
        var localUrl = $"https://127.0.0.1:{LocalServer.Port}";
        string kept = await BackUp(RandomNumberGenerator.GetBytes(2000));
        string absent = Sha(RandomNumberGenerator.GetBytes(2000));

        // The key exchange both sides run: each derives the session key from its own private half.
        var (phonePriv, phonePub) = RtcHttpCrypto.GenerateEphemeral();
        var (pcPriv, pcPub) = RtcHttpCrypto.GenerateEphemeral();
        var pcKey = RtcHttpCrypto.DeriveSessionKey(pcPriv, phonePub);
        var phoneKey = RtcHttpCrypto.DeriveSessionKey(phonePriv, pcPub);

        // The phone's request, signed as it signs on the LAN: METHOD\npath\nX-Time\nbody hash.
        var body = Json(new { hashes = new[] { kept, absent } });
        string Job(long id, string path)
        {
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Convert.ToBase64String(RtcHttpCrypto.Seal(phoneKey, id, JsonSerializer.SerializeToUtf8Bytes(new
            {
                method = "POST",
                path,
                headers = new Dictionary<string, string>
                {
                    ["X-Device"] = Anna.ToString(), ["X-Time"] = time.ToString(), ["X-Sig"] = Sig(_annaKey, "POST", path, time, Sha(body)),
                    ["Content-Type"] = "application/json", ["Host"] = "evil",
                },
                body_b64 = Convert.ToBase64String(body),
            })));
        }

        var (enc, error) = await RtcHttpFallback.AnswerAsync(41, Job(41, "/v1/photos/missing"), pcKey, localUrl, CancellationToken.None);
        Assert.Null(error);
        using var answer = JsonDocument.Parse(RtcHttpCrypto.Open(phoneKey, 41, Convert.FromBase64String(enc!)));
        var root = answer.RootElement;
        Assert.Equal(200, root.GetProperty("status").GetInt32());
        using var missing = JsonDocument.Parse(Convert.FromBase64String(root.GetProperty("body_b64").GetString()!));
        Assert.Equal([absent], missing.RootElement.GetProperty("missing").EnumerateArray().Select(e => e.GetString()));
        Assert.StartsWith("application/json", root.GetProperty("headers").GetProperty("Content-Type").GetString());
        // The answer is bound to its job id.
        Assert.ThrowsAny<CryptographicException>(() => RtcHttpCrypto.Open(phoneKey, 42, Convert.FromBase64String(enc!)));

        // A job sealed for another id, and a path that would leave the local server, are refused.
        var (e1, err1) = await RtcHttpFallback.AnswerAsync(43, Job(41, "/v1/photos/missing"), pcKey, localUrl, CancellationToken.None);
        var (e2, err2) = await RtcHttpFallback.AnswerAsync(44, Job(44, "@example.org/x"), pcKey, localUrl, CancellationToken.None);
        Assert.Equal((null, null), (e1, e2));
        Assert.StartsWith("Could not read", err1);
        Assert.NotNull(err2);
    }
}
