using System.Net.Http;
using System.Text.Json;

namespace FileSyncClient.Services;

/// <summary>
/// Answers fallback requests for the phone's off-LAN surface: opens one sealed request, runs it
/// against the local server, and seals the answer.
///
/// Deliberately stateless: one request, one answer, over a plain HTTP client.
/// </summary>
public static class RtcHttpFallback
{
    /// <summary>
    /// This limit is checked twice, on the raw body and on the sealed blob. Base64 inside the JSON
    /// adds about a third, so a 1,200,000-byte body passes the first check but becomes a blob of
    /// roughly 1,600,000 bytes and is refused.
    /// </summary>
    private const long MaxBodyBytes = 1_500_000;

    // Never forward these, in either direction.
    private static readonly HashSet<string> NotForwarded = new(StringComparer.OrdinalIgnoreCase)
    {
        "host", "connection", "transfer-encoding", "keep-alive", "upgrade", "proxy-connection", "content-length"
    };

    /// <summary>
    /// One client serves every call. Redirects come back to the phone as 3xx responses. Bodies stay
    /// compressed, so they still match Content-Encoding. No cookie jar is kept between requests.
    /// The local listener's self-signed certificate is accepted, as RtcTunnel accepts it.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        SslOptions = new System.Net.Security.SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None,
        UseCookies = false,
    })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Open one request, run it, and seal the answer for the phone. Returns null plus a reason on
    /// every path that should reach the phone as a failure rather than as silence. Never throws:
    /// the caller turns a non-null Error into a failed signal.
    /// </summary>
    public static async Task<(string? Encrypted, string? Error)> AnswerAsync(
        long reqId, string encB64, byte[] sessionKey, string localUrl, CancellationToken ct)
    {
        try
        {
            byte[] json;
            // Bad base64, a changed key and a mismatched job id all end in this same message.
            try { json = RtcHttpCrypto.Open(sessionKey, reqId, Convert.FromBase64String(encB64)); }
            catch (Exception) { return (null, "Could not read that request (the fallback key for this connection may have changed)."); }

            using var reqDoc = JsonDocument.Parse(json);
            var req = reqDoc.RootElement;
            var method = req.TryGetProperty("method", out var me) ? me.GetString() ?? "GET" : "GET";
            var path = req.TryGetProperty("path", out var pe) ? pe.GetString() ?? "/" : "/";
            // Requiring a leading '/' means the path can only extend localUrl. It cannot replace
            // its scheme or host.
            if (!path.StartsWith('/')) throw new InvalidOperationException("bad path");

            using var request = new HttpRequestMessage(new HttpMethod(method), localUrl.TrimEnd('/') + path);
            if (req.TryGetProperty("body_b64", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.String)
            {
                var bodyB64 = bodyEl.GetString();
                if (bodyB64 is { Length: > 0 })
                    request.Content = new ByteArrayContent(Convert.FromBase64String(bodyB64));
            }
            if (req.TryGetProperty("headers", out var hEl) && hEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var h in hEl.EnumerateObject())
                {
                    var value = h.Value.GetString() ?? "";
                    if (NotForwarded.Contains(h.Name)) continue;
                    if (h.Name.StartsWith("content-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Content headers can only be set on a content object, so an empty one is
                        // created when there is no body.
                        request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        request.Content.Headers.TryAddWithoutValidation(h.Name, value);
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(h.Name, value);
                    }
                }
            }

            // ResponseContentRead buffers the whole answer before the size check can run.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var body = await response.Content.ReadAsByteArrayAsync(ct);
            if (body.Length > MaxBodyBytes)
                return (null, "The answer is too large for the fallback connection.");

            var headers = new Dictionary<string, string>();
            // If a name appears in both collections, the content header's value wins.
            foreach (var h in response.Headers.Concat(response.Content.Headers))
                if (!NotForwarded.Contains(h.Key)) headers[h.Key] = string.Join(", ", h.Value);

            var answer = JsonSerializer.SerializeToUtf8Bytes(new
            {
                status = (int)response.StatusCode,
                headers,
                body_b64 = Convert.ToBase64String(body),
            });
            var blob = RtcHttpCrypto.Seal(sessionKey, reqId, answer);
            if (blob.Length > MaxBodyBytes)
                return (null, "The answer is too large for the fallback connection.");

            return (Convert.ToBase64String(blob), null);
        }
        catch (Exception ex)
        {
            // This message reaches the phone as the failure reason.
            return (null, "Could not reach the site: " + ex.Message);
        }
    }
}
