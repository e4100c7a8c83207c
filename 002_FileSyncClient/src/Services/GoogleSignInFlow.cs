using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FileSyncClient.Services;

/// Sign in with Google for a platform that has no Google sign-in SDK.
///
/// The system browser with PKCE and a loopback listener (RFC 8252): the PC opens the real Google
/// sign-in page, the person signs in there, and Google sends their browser back to a listener on
/// this PC with a one-time code.
///
/// No client secret is used or stored. PKCE (RFC 7636) is what replaces the secret for this kind
/// of application; the code and its verifier are handed back for the exchange.
public static class GoogleSignInFlow
{
    /// <summary>
    /// Base64url without padding, as RFC 7636 requires. 48 bytes give 64 characters, 24 bytes give
    /// 32, and a 32-byte hash gives 44 characters with one '=', which is trimmed to 43.
    /// </summary>
    private static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public sealed record Result(string Code, string RedirectUri, string Verifier);

    /// Thrown when Google refuses the sign-in or the person abandons the browser.
    public sealed class GoogleSignInException : Exception
    {
        public GoogleSignInException(string message) : base(message) { }
    }

    /// Open Google's sign-in page and wait for its redirect. Returns the one-time code and the
    /// verifier the server needs to exchange it. Throws <see cref="GoogleSignInException"/> when
    /// the person cancels, times out or Google refuses.
    public static async Task<Result> RunAsync(
        string clientId, CancellationToken cancel,
        Action<string>? open = null, Action<string>? urlReady = null)
    {
        // 64 characters, within RFC 7636's range of 43 to 128. The server sends it at exchange
        // time, and Google checks it against the challenge below.
        string verifier = B64Url(RandomNumberGenerator.GetBytes(48));    // RFC 7636 verifier
        string challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = B64Url(RandomNumberGenerator.GetBytes(24));       // anti-forgery

        // Port 0 lets Windows pick a free port. Binding to loopback means no other machine can
        // reach the listener.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);    // only this PC
        listener.Start();
        try
        {
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // The token exchange must send this exact redirect URI, port included, so it goes back
            // in the Result.
            string redirect = $"http://127.0.0.1:{port}";

            var query = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["redirect_uri"] = redirect,
                ["response_type"] = "code",
                ["scope"] = "openid email profile",
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256",
                ["state"] = state,
                ["prompt"] = "select_account",
            };
            string authorize = "https://accounts.google.com/o/oauth2/v2/auth?" +
                string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));

            // This runs before the browser opens, so the caller can show or copy the link even if
            // opening fails.
            urlReady?.Invoke(authorize);
            if (open is not null) open(authorize);
            else Process.Start(new ProcessStartInfo(authorize) { UseShellExecute = true });

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // This token also bounds every read below, so three minutes is the limit for the whole
            // wait.
            timeout.CancelAfter(TimeSpan.FromMinutes(3));       // a person can take their time

            while (true)
            {
                TcpClient client;
                // Cancellation from the caller lands here too and becomes the same exception.
                try { client = await listener.AcceptTcpClientAsync(timeout.Token); }
                catch (OperationCanceledException)
                {
                    throw new GoogleSignInException("Google sign-in took too long. Try again.");
                }

                using (client)
                {
                    var q = await ReadQueryAsync(client, timeout.Token);
                    // Stray requests, such as a favicon fetch or a path without a query, get a 404
                    // and the loop keeps waiting instead of failing the sign-in.
                    if (q is null) { await NotFoundAsync(client); continue; }

                    if (q.GetValueOrDefault("error") is { } error)
                    {
                        await RespondAsync(client, "Sign-in cancelled",
                            "Google sign-in was cancelled. You can close this tab and go back to WELVALIO-FileSync.");
                        throw new GoogleSignInException(error == "access_denied"
                            ? "Google sign-in was cancelled."
                            : $"Google refused the sign-in ({error}).");
                    }
                    if (q.GetValueOrDefault("code") is not { } code)
                        { await NotFoundAsync(client); continue; }

                    // A redirect with a code but a different state ends the flow instead of being
                    // skipped.
                    if (q.GetValueOrDefault("state") != state)
                    {
                        await RespondAsync(client, "Sign-in failed",
                            "This sign-in did not start from WELVALIO-FileSync. You can close this tab.");
                        throw new GoogleSignInException("Google sign-in could not be checked. Try again.");
                    }

                    // The browser gets its page before returning. The finally block then stops the
                    // listener.
                    await RespondAsync(client, "You are signed in",
                        "You can close this tab and go back to WELVALIO-FileSync.");
                    return new Result(code, redirect, verifier);
                }
            }
        }
        finally { listener.Stop(); }
    }

    /// Read the redirect's query string, or null if this was not a redirect.
    private static async Task<Dictionary<string, string>?> ReadQueryAsync(
        TcpClient client, CancellationToken cancel)
    {
        try
        {
            using var perConnection = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Five seconds per connection, linked to the outer token, so the three-minute limit
            // still applies.
            perConnection.CancelAfter(TimeSpan.FromSeconds(5));    // a stalled connection cannot hold the page

            var buffer = new byte[8192];
            int read = 0;
            var stream = client.GetStream();
            // Reading stops at the blank line that ends the headers, when the peer closes, or at
            // 8192 bytes. Only the request line is used.
            while (read < buffer.Length)
            {
                int got = await stream.ReadAsync(buffer.AsMemory(read), perConnection.Token);
                if (got == 0) break;
                read += got;
                if (Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n")) break;
            }

            // For example, "GET /?code=x&state=y HTTP/1.1" gives head[1] = "/?code=x&state=y".
            var head = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');
            if (head.Length < 2 || head[0] != "GET") return null;

            int i = head[1].IndexOf('?');
            if (i < 0) return null;
            var q = new Dictionary<string, string>();
            foreach (var pair in head[1][(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped. For a repeated name, the
                // last value wins.
                if (eq > 0) q[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }
            return q;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException)
        {
            // A failed or timed-out read counts as "not a redirect". When the outer timeout fired,
            // the next accept throws and reports it.
            return null;
        }
    }

    private static async Task NotFoundAsync(TcpClient client)
    {
        try
        {
            await client.GetStream().WriteAsync(
                Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }
        catch (IOException) { }
    }

    private static async Task RespondAsync(TcpClient client, string title, string message)
    {
        try
        {
            string html = "<!doctype html><meta charset=utf-8><title>" + title + "</title>"
                        + "<body style=\"font-family:Segoe UI,sans-serif;text-align:center;margin-top:18vh;color:#222\">"
                        + $"<h2>{title}</h2><p>{message}</p></body>";
            byte[] body = Encoding.UTF8.GetBytes(html);
            // Content-Length counts the UTF-8 bytes of the body, not its characters.
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            var stream = client.GetStream();
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }
        catch (IOException) { }
    }
}
