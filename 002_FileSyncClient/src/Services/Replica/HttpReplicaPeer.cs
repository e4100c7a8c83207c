using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services.Faces;

namespace FileSyncClient.Services.Replica;

// The client side of the other PC: every request is signed. The certificate is not checked against
// a name, because a pair reaches the other PC by address, not by name. It is checked against the
// public key received at pairing.
public sealed class HttpReplicaPeer : IReplicaPeer, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _origin;
    private readonly long _deviceId;
    private readonly ECDsa _key;

    public string Host { get; }

    private HttpReplicaPeer(string host, int port, long deviceId, ECDsa key, byte[] pinnedPublicKey)
    {
        Host = host;
        _origin = $"https://{host}:{port}";
        _deviceId = deviceId;
        _key = key;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert == null) return false;
                // The callback ignores the policy errors, so a name mismatch or unknown issuer is
                // accepted. The only test is that the certificate's SubjectPublicKeyInfo bytes
                // equal the pinned ones exactly, so the pinned key must be stored in that same
                // encoding.
                try { return CryptographicOperations.FixedTimeEquals(cert.PublicKey.ExportSubjectPublicKeyInfo(), pinnedPublicKey); }
                catch (CryptographicException) { return false; }
            },
        };
        // Each call sets its own limit through a linked token. A client-wide timeout would also
        // cut off long downloads and the installer upload.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private HttpReplicaPeer(HttpMessageHandler linkHandler, long deviceId, ECDsa key)
    {
        Host = "internet";
        _origin = "https://other-pc.filesync.invalid";
        _deviceId = deviceId;
        _key = key;
        // The link handler is responsible for reaching and trusting the other PC; the address is a
        // fixed invalid name, and the handler is not disposed with this client.
        _http = new HttpClient(linkHandler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
    }

    // Talks to the other PC through an existing link instead of an address.
    public static HttpReplicaPeer OverLink(HttpMessageHandler linkHandler, long myDeviceId, ECDsa myKey)
        => new(linkHandler, myDeviceId, myKey);

    // The hosts are tried in turn and one that cannot be reached is skipped; the first that answers
    // the probe is returned.
    public static async Task<HttpReplicaPeer?> FindAsync(long myDeviceId, ECDsa myKey, string peerPublicKeyBase64, IEnumerable<string> hosts, int port, CancellationToken ct)
    {
        // A key that is not valid base64 gives null, the same as finding no host.
        byte[] pinned; try { pinned = Convert.FromBase64String(peerPublicKeyBase64); }
        catch (FormatException) { return null; }
        foreach (var host in hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct())
        {
            var peer = new HttpReplicaPeer(host.Trim(), port, myDeviceId, myKey, pinned);
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each host gets 4 seconds, so three unreachable hosts cost up to 12 seconds
                // before null.
                limit.CancelAfter(TimeSpan.FromSeconds(4));
                await peer.ProbeAsync(limit.Token);
                return peer;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or JsonException or InvalidOperationException)
            {
                peer.Dispose();
                // A 4-second timeout on one host moves on to the next, but cancellation by the
                // caller stops the whole search.
                if (ct.IsCancellationRequested) throw;
            }
        }
        return null;
    }

    // A 401/403 means the host and the trust work but this PC is not accepted, and gets turned into
    // a clear message; any other answer counts as reaching the other PC.
    private async Task ProbeAsync(CancellationToken ct)
    {
        using var response = await _http.SendAsync(Signed("/v1/replica/app"), HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new HttpRequestException($"The other PC does not accept this PC ({(int)response.StatusCode}).");
    }

    private HttpRequestMessage Signed(string target, long offset = 0)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var hash = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)).ToLowerInvariant();
        // The signed text is method, target with its query, Unix seconds and the hex SHA-256 of an
        // empty body, joined by newlines. The signature is r and s concatenated at fixed length,
        // not DER.
        var signature = _key.SignData(Encoding.UTF8.GetBytes($"GET\n{target}\n{now}\n{hash}"), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var request = new HttpRequestMessage(HttpMethod.Get, _origin + target);
        request.Headers.Add("X-Device", _deviceId.ToString());
        request.Headers.Add("X-Time", now.ToString());
        request.Headers.Add("X-Sig", Convert.ToBase64String(signature));
        // Open-ended range "bytes=offset-". An offset of 0 sends no Range and expects a plain 200.
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        return request;
    }

    private async Task<T> GetJsonAsync<T>(string target, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This limit covers both the headers and reading the whole body as text.
        limit.CancelAfter(TimeSpan.FromSeconds(60));
        using var response = await _http.SendAsync(Signed(target), HttpCompletionOption.ResponseHeadersRead, limit.Token);
        var text = await response.Content.ReadAsStringAsync(limit.Token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The other PC answered {(int)response.StatusCode}: {Short(text)}");
        // A body of JSON null is reported as unreadable instead of returning null.
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new HttpRequestException("The other PC sent an answer that could not be read.");
    }

    private static string Short(string text) => text.Length <= 160 ? text : text[..160];

    public Task<AppUpdateInfo> AppInfoAsync(CancellationToken ct) => GetJsonAsync<AppUpdateInfo>("/v1/replica/app", ct);
    public Task<ReplicaInfo> InfoAsync(CancellationToken ct) => GetJsonAsync<ReplicaInfo>("/v1/replica/info", ct);
    public Task<ReplicaPage<ReplicaPhoto>> PhotosAsync(string? after, int limit, CancellationToken ct)
        => GetJsonAsync<ReplicaPage<ReplicaPhoto>>($"/v1/replica/photos?after={Uri.EscapeDataString(after ?? "")}&limit={limit}", ct);
    public Task<ReplicaPage<ReplicaDriveFile>> DriveAsync(string? after, int limit, CancellationToken ct)
        => GetJsonAsync<ReplicaPage<ReplicaDriveFile>>($"/v1/replica/drive?after={Uri.EscapeDataString(after ?? "")}&limit={limit}", ct);

    // null rather than an empty list when the other PC does not have the endpoint, because the two
    // mean different things: none shared, and not known.
    public async Task<List<ShareRecord>?> SharesAsync(CancellationToken ct)
    {
        // This relies on the exact "answered 404" wording that GetJsonAsync puts into its message;
        // rewording that message turns a missing endpoint into an error here.
        try { return await GetJsonAsync<List<ShareRecord>>("/v1/replica/shares", ct); }
        catch (HttpRequestException ex) when (ex.Message.Contains("answered 404")) { return null; }
    }

    public async Task<FaceSnapshot?> FacesAsync(long user, CancellationToken ct)
    {
        try { return await GetJsonAsync<FaceSnapshot>($"/v1/replica/faces/{user}", ct); }
        catch (HttpRequestException ex) when (ex.Message.Contains("answered 404")) { return null; }
    }

    public Task<Stream?> OpenPhotoAsync(string hash, long offset, CancellationToken ct) => OpenAsync($"/v1/replica/photo/{hash}", offset, ct);
    /// <summary>
    /// Drive files are always fetched from the start; only photos can resume.
    /// </summary>
    public Task<Stream?> OpenDriveFileAsync(string path, CancellationToken ct) => OpenAsync("/v1/replica/drive/file?path=" + Uri.EscapeDataString(path), 0, ct);

    // 404 is "not here", and every other failing status is reported rather than left to look like a
    // file with no data.
    private async Task<Stream?> OpenAsync(string target, long offset, CancellationToken ct)
    {
        HttpResponseMessage response;
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(TimeSpan.FromSeconds(60));
            // The 60 seconds cover only the wait for headers. The body is read later through
            // ResponseStream. A timeout is reported as a failure, which keeps it apart from the
            // caller cancelling.
            try { response = await _http.SendAsync(Signed(target, offset), HttpCompletionOption.ResponseHeadersRead, limit.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new HttpRequestException("The other PC did not answer."); }
        }
        // The response has no using block, so every early exit disposes it. On success ownership
        // passes to ResponseStream.
        if (response.StatusCode == HttpStatusCode.NotFound) { response.Dispose(); return null; }
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"The other PC answered {status}: {Short(text)}");
        }
        // A host that ignores Range answers 200 with the whole file from byte 0. Appending that at
        // the offset would duplicate the start of the file, so only 206 is accepted when resuming.
        if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            response.Dispose();
            throw new HttpRequestException("The other PC did not continue the file where it stopped.");
        }
        return new ResponseStream(response, await response.Content.ReadAsStreamAsync(ct));
    }

    // Sends the installer file together with its sha256, which is part of the signature. The other
    // PC answers with a message, which is returned.
    public async Task<string> PushUpdateAsync(string installer, string sha256, CancellationToken ct, Action<long, long>? progress = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The signature covers the sha256 string rather than a hash computed here, so it must be
        // the same string sent in X-Content-Sha256.
        var signature = _key.SignData(Encoding.UTF8.GetBytes($"PUT\n/v1/replica/update\n{now}\n{sha256}"), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        using var file = File.OpenRead(installer);
        using var request = new HttpRequestMessage(HttpMethod.Put, _origin + "/v1/replica/update")
        {
            Content = new StreamContent(progress != null ? new CountingStream(file, progress) : file, 64 * 1024),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is set from the file so the upload is not chunked. The progress total uses
        // the same length.
        request.Content.Headers.ContentLength = file.Length;
        request.Headers.Add("X-Device", _deviceId.ToString());
        request.Headers.Add("X-Time", now.ToString());
        request.Headers.Add("X-Sig", Convert.ToBase64String(signature));
        request.Headers.Add("X-Content-Sha256", sha256);
        // The whole upload and answer are bounded only by the caller's token.
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        string message;
        // A body that is not JSON, or has no "message", leaves the message empty. A failing status
        // then falls back to the status code and body text.
        try { message = JsonDocument.Parse(text).RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "" : ""; }
        catch (JsonException) { message = ""; }
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(message.Length > 0 ? message : $"The other PC answered {(int)response.StatusCode}: {Short(text)}");
        return message;
    }

    // Without this a stream that still reports no error but is actually gone would hang the copy
    // forever, because the request timeout does not cover reading the body.
    private sealed class ResponseStream(HttpResponseMessage response, Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 30-second limit restarts on every read, so a slow but steady download never
            // trips it; only a single read that waits 30 seconds does.
            limit.CancelAfter(StallLimit);
            try { return await inner.ReadAsync(buffer, limit.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new IOException("The other PC stopped sending."); }
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) { inner.Dispose(); response.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // Reports how many bytes of the installer have been read for sending, out of its length.
    private sealed class CountingStream(Stream inner, Action<long, long> report) : Stream
    {
        private long _done;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position
        {
            get => _done;
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = inner.Read(buffer, offset, count);
            Note(n);
            return n;
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var n = await inner.ReadAsync(buffer, cancellationToken);
            Note(n);
            return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        private void Note(int n)
        {
            // The final zero-byte read at end of file is not reported.
            if (n <= 0) return;
            _done += n;
            // With a 1 MiB file read in 64 KiB pieces, the second report is (131072, 1048576).
            report(_done, inner.Length);
        }
    }

    // A download with no bytes for half a minute is treated as a stream that has gone, so the copy
    // gives up on it instead of hanging forever.
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public void Dispose() => _http.Dispose();
}
