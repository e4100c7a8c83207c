using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace FileSyncClient.Services.Nearby;

/// <summary>
/// Sends files to a peer's <see cref="NearbyServer"/>: a signed offer, the wait for the other
/// side's answer, then each file, resuming from what the receiver already has.
/// </summary>
public sealed class NearbySender(NearbyIdentity identity, Func<NearbyOptions> options)
{
    // Attempts in a row at one file that bring it no further before the send fails.
    private const int MaxTries = 5;
    private const int Chunk = 256 * 1024;

    public async Task SendAsync(NearbyPeer peer, IReadOnlyList<string> paths, IProgress<NearbySendProgress> progress, CancellationToken ct)
    {
        // Every file is hashed first: the offer names each one by its checksum.
        var files = new List<NearbyProtocol.OfferFile>();
        foreach (string path in paths)
        {
            string name = Path.GetFileName(path);
            progress?.Report(new NearbySendProgress("preparing", name, 0, 0));
            try
            {
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                files.Add(new NearbyProtocol.OfferFile
                {
                    Name = name, Size = fs.Length,
                    Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant(),
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new NearbyFailedException(name + " could not be read.", ex);
            }
        }
        long allSize = files.Sum(f => f.Size);

        var offer = new NearbyProtocol.Offer
        {
            Version = 1, To = peer.Id, From = identity.Id,
            Name = NearbyProtocol.CleanName(options()?.Name),
            Key = Convert.ToBase64String(identity.PublicKey),
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Files = files,
        };
        offer.Sig = Convert.ToBase64String(identity.Sign(offer.Canonical()));

        using HttpClient http = Client(peer);
        string root = new UriBuilder("https", peer.Address.ToString(), peer.Port, "nearby").Uri.ToString().TrimEnd('/');

        progress?.Report(new NearbySendProgress("waiting", null, 0, allSize));
        NearbyProtocol.OfferAnswer answer;
        try
        {
            // This waits as long as the other side's prompt is open.
            using HttpResponseMessage r = await http.PostAsJsonAsync(root + "/offer", offer, ct);
            answer = await ReadAsync<NearbyProtocol.OfferAnswer>(r, ct) ?? new NearbyProtocol.OfferAnswer();
            if (!r.IsSuccessStatusCode || answer.Error != null)
                throw new NearbyFailedException(peer.Name + ": " + (answer.Error ?? "the offer was refused (" + (int)r.StatusCode + ")."));
        }
        catch (HttpRequestException ex)
        {
            throw new NearbyFailedException(peer.Name + " could not be reached.", ex);
        }
        if (answer.Decision != "accepted" || string.IsNullOrEmpty(answer.Token)) throw new NearbyDeclinedException();

        try
        {
            long before = 0;
            for (int i = 0; i < files.Count; i++)
            {
                await UploadAsync(http, $"{root}/file/{answer.Token}/{i}", paths[i], files[i], before, allSize, progress, ct);
                before += files[i].Size;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The receiver is told, so it drops what it has so far.
            try
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using HttpResponseMessage _ = await http.PostAsync($"{root}/cancel/{answer.Token}", null, wait.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }
            throw;
        }
        progress?.Report(new NearbySendProgress("done", null, allSize, allSize));
    }

    /// <summary>
    /// PUTs one file from offset 0. When the receiver holds a different count (409, or a short
    /// or broken-off upload) the next PUT goes on from the receiver's count; a damaged file
    /// (422) starts again from 0.
    /// </summary>
    private static async Task UploadAsync(HttpClient http, string url, string path, NearbyProtocol.OfferFile file,
        long before, long allSize, IProgress<NearbySendProgress>? progress, CancellationToken ct)
    {
        long offset = 0;
        int tries = 0;
        while (true)
        {
            long from = offset;
            progress?.Report(new NearbySendProgress("sending", file.Name, before + from, allSize));
            var body = new FileSlice(path, from, file.Size - from,
                sent => progress?.Report(new NearbySendProgress("sending", file.Name, before + from + sent, allSize)));
            HttpResponseMessage r;
            try
            {
                r = await http.PutAsync($"{url}?offset={from}", body, ct);
            }
            catch (HttpRequestException ex)
            {
                // The connection dropped; the receiver's 409 on the next PUT says where to go on.
                if (++tries > MaxTries) throw new NearbyFailedException("The connection was lost while sending " + file.Name + ".", ex);
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                continue;
            }
            using (r)
            {
                int code = (int)r.StatusCode;
                if (code is 200 or 409 or 499)
                {
                    NearbyProtocol.FileStatus? status = await ReadAsync<NearbyProtocol.FileStatus>(r, ct);
                    if (status == null) throw new NearbyFailedException("The other device gave an answer that makes no sense.");
                    if (code == 200 && status.Complete) return;
                    offset = status.Received;
                    if (offset > from) tries = 0;
                    else if (++tries > MaxTries) throw new NearbyFailedException(file.Name + " could not be sent.");
                    continue;
                }
                if (code is 422 or 423 && ++tries <= MaxTries)
                {
                    // 423: the receiver is still busy with the broken-off upload.
                    if (code == 422) offset = 0;
                    else await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    continue;
                }
                string? error = (await ReadAsync<JsonElement>(r, ct)) is { ValueKind: JsonValueKind.Object } e
                    && e.TryGetProperty("error", out JsonElement m) ? m.GetString() : null;
                throw new NearbyFailedException(code == 404
                    ? "The other device ended the transfer."
                    : error ?? file.Name + " was refused (" + code + ").");
            }
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage r, CancellationToken ct)
    {
        try { return await r.Content.ReadFromJsonAsync<T>(ct); }
        catch (JsonException) { return default; }
    }

    /// <summary>The peer's certificate must carry the key it announced.</summary>
    private static HttpClient Client(NearbyPeer peer) => new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        SslOptions =
        {
            RemoteCertificateValidationCallback = (_, cert, _, _) => cert is X509Certificate2 c
                && c.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(peer.Key),
        },
    })
    {
        // The offer waits for a person; the user's cancel ends a send, not a clock.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>The part of a file from an offset, reporting the bytes sent as it goes.</summary>
    private sealed class FileSlice(string path, long from, long length, Action<long> sent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            fs.Position = from;
            byte[] buffer = new byte[Chunk];
            long done = 0;
            while (done < length)
            {
                int n = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - done)), ct);
                if (n == 0) break;
                await stream.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                sent(done);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long computedLength)
        {
            computedLength = length;
            return true;
        }
    }
}
