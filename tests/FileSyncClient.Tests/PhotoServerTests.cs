using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// Phones backing up to this PC: LocalServer on 127.0.0.1 with a real PhotoStore, and phones
/// registered in TrustedPhones that sign their requests the way RequireSignedRequest checks them.
/// </summary>
[Collection("Network")]
public sealed class PhotoServerTests : IAsyncLifetime
{
    const long Anna = 101, Ben = 202;
    readonly string _root = Path.Combine(Path.GetTempPath(), "photoserver-" + Guid.NewGuid().ToString("N"));
    readonly ECDsa _annaKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ECDsa _benKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly LocalServer _server = new();
    readonly HttpClient _http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { BaseAddress = new Uri($"https://127.0.0.1:{LocalServer.Port}") };
    PhotoStore _store = null!;
    string Photos => Path.Combine(_root, "Photos");

    public async Task InitializeAsync()
    {
        string data = Path.Combine(_root, "data");
        var settings = new AppSettings { PhotosFolder = Photos, DeviceName = "Test PC" };
        settings.EnsureKeyPair();
        TrustedPhones.Init(data, settings.PhotosFolder);
        TrustedPhones.Update([
            new PairedDevice { Id = Anna, Name = "Pixel", Type = "android", UserId = 7, UserName = "Anna",
                PublicKey = Convert.ToBase64String(_annaKey.ExportSubjectPublicKeyInfo()) },
            new PairedDevice { Id = Ben, Name = "Galaxy", Type = "android", UserId = 8, UserName = "Ben",
                PublicKey = Convert.ToBase64String(_benKey.ExportSubjectPublicKeyInfo()) },
        ]);
        _store = new PhotoStore(settings.AllPhotoFolders, settings.BackupFolders, data,
            settings.GetOrCreateSpace, settings.SpaceFolders);
        var encryption = new EncryptionManager(data);
        _store.Keys = encryption;
        await _server.StartAsync(settings, _store, new DriveStore(() => Path.Combine(_root, "Drive")),
            new ChatService(new ChatStore(Path.Combine(data, "chat.db")), () => Path.Combine(_root, "Chat")),
            encryption, () => Task.CompletedTask, plan: new Services.Plan.PlanState(null));
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        _http.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    internal static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    Task<HttpResponseMessage> Send(long device, ECDsa key, HttpMethod method, string target, byte[]? body = null,
        string? contentHash = null, Action<HttpRequestMessage>? headers = null) =>
        Signed(_http, device, key, method, target, body, contentHash, headers);

    // Signs METHOD\nRawTarget\nX-Time\nbodyhash, where a PUT's body hash is its X-Content-Sha256.
    // The other server tests sign their phones' requests with it too.
    internal static Task<HttpResponseMessage> Signed(HttpClient http, long device, ECDsa key, HttpMethod method, string target,
        byte[]? body = null, string? contentHash = null, Action<HttpRequestMessage>? headers = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var req = new HttpRequestMessage(method, target);
        long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string bodyHash = method == HttpMethod.Put ? contentHash! : Sha(body ?? []);
        if (body is not null) req.Content = new ByteArrayContent(body);
        if (body is not null && method == HttpMethod.Post) req.Content!.Headers.ContentType = new("application/json");
        if (contentHash is not null) req.Headers.Add("X-Content-Sha256", contentHash);
        req.Headers.Add("X-Device", device.ToString());
        req.Headers.Add("X-Time", time.ToString());
        req.Headers.Add("X-Sig", Convert.ToBase64String(
            key.SignData(Encoding.UTF8.GetBytes($"{method.Method}\n{target}\n{time}\n{bodyHash}"), HashAlgorithmName.SHA256)));
        headers?.Invoke(req);
        return http.SendAsync(req, completion);
    }

    Task<HttpResponseMessage> AnnaSends(HttpMethod method, string target, byte[]? body = null) =>
        Send(Anna, _annaKey, method, target, body);

    static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);

    // A PUT of part of a photo, as the phone resumes it; the optional query arguments are left out.
    Task<HttpResponseMessage> Upload(byte[] photo, string hash, long offset, int length) =>
        Send(Anna, _annaKey, HttpMethod.Put, $"/v1/photos/{hash}?name=beach.jpg&taken=2024-07-01T10:00:00Z",
            photo[(int)offset..(int)(offset + length)], hash, r =>
            {
                r.Headers.Add("X-Total-Size", photo.Length.ToString());
                r.Headers.Add("X-Offset", offset.ToString());
            });

    async Task<string> BackUp(byte[] photo)
    {
        string hash = Sha(photo);
        Assert.Equal(HttpStatusCode.Created, (await Upload(photo, hash, 0, photo.Length)).StatusCode);
        return hash;
    }

    static async Task<JsonElement> Body(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task APhoneBacksUpAPhotoInTwoPartsIntoItsOwnersFolder()
    {
        byte[] photo = RandomNumberGenerator.GetBytes(300_000);
        string hash = Sha(photo);

        var missing = await Body(await AnnaSends(HttpMethod.Post, "/v1/photos/missing", Json(new { hashes = new[] { hash } })));
        Assert.Equal(hash, missing.GetProperty("missing")[0].GetString());

        var first = await Upload(photo, hash, 0, 100_000);
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        Assert.Equal("100000", first.Headers.GetValues("X-Received").Single());
        Assert.Equal(HttpStatusCode.Created, (await Upload(photo, hash, 100_000, 200_000)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Upload(photo, hash, 0, photo.Length)).StatusCode);

        string stored = Path.Combine(Photos, TrustedPhones.Info(Anna)!.Folder, "beach.jpg");
        Assert.Equal(photo, File.ReadAllBytes(stored));
        Assert.Equal(stored, _store.PathOf(hash));
        Assert.Equal("Pixel", _store.OwnerOf(hash));
        missing = await Body(await AnnaSends(HttpMethod.Post, "/v1/photos/missing", Json(new { hashes = new[] { hash } })));
        Assert.Equal(0, missing.GetProperty("missing").GetArrayLength());

        // Bytes that do not match the hash they were sent under are refused, and nothing is kept.
        byte[] other = RandomNumberGenerator.GetBytes(1000);
        string claimed = Sha(RandomNumberGenerator.GetBytes(10));
        Assert.Equal((HttpStatusCode)422, (await Send(Anna, _annaKey, HttpMethod.Put, $"/v1/photos/{claimed}", other, claimed,
            r => r.Headers.Add("X-Total-Size", other.Length.ToString()))).StatusCode);
        Assert.False(_store.Has(claimed));
        Assert.Equal(0, _store.PartialLength(claimed));
    }

    [Fact]
    public async Task TheOwnerBrowsesItsPhotosAndAnotherAccountCannot()
    {
        byte[] photo = RandomNumberGenerator.GetBytes(5000);
        string hash = await BackUp(photo);

        var gallery = await Body(await AnnaSends(HttpMethod.Get, "/v1/gallery"));
        var item = gallery.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(hash, item.GetProperty("hash").GetString());
        Assert.Equal("Pixel", item.GetProperty("device").GetString());
        Assert.Equal(photo, await (await AnnaSends(HttpMethod.Get, $"/v1/photos/{hash}")).Content.ReadAsByteArrayAsync());

        var bens = await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/gallery?after=0&limit=50"));
        Assert.Equal(0, bens.GetProperty("items").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(Ben, _benKey, HttpMethod.Get, $"/v1/photos/{hash}")).StatusCode);
    }

    [Fact]
    public async Task ADeletedPhotoGoesToTheBinAndComesBackOrIsEmptied()
    {
        string hash = await BackUp(RandomNumberGenerator.GetBytes(4000));
        string other = await BackUp(RandomNumberGenerator.GetBytes(4001));

        Assert.True((await Body(await AnnaSends(HttpMethod.Delete, $"/v1/photos/{hash}"))).GetProperty("moved").GetBoolean());
        Assert.False((await Body(await Send(Ben, _benKey, HttpMethod.Delete, $"/v1/photos/{other}"))).GetProperty("moved").GetBoolean());
        Assert.False(_store.Has(hash));
        var bin = (await Body(await AnnaSends(HttpMethod.Get, "/v1/photo-bin"))).GetProperty("items");
        string id = bin.EnumerateArray().Single().GetProperty("id").GetString()!;
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/photo-bin"))).GetProperty("items").GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/photo-bin/restore", Json(new { id }))).StatusCode);
        Assert.True(_store.Has(hash) && File.Exists(_store.PathOf(hash)));
        Assert.Equal(HttpStatusCode.NotFound, (await AnnaSends(HttpMethod.Post, "/v1/photo-bin/restore", Json(new { id }))).StatusCode);

        await AnnaSends(HttpMethod.Delete, $"/v1/photos/{hash}");
        await AnnaSends(HttpMethod.Delete, $"/v1/photos/{other}");
        var emptied = await Body(await AnnaSends(HttpMethod.Post, "/v1/photo-bin/empty", Json(new { })));
        Assert.Equal(2, emptied.GetProperty("deleted").GetInt32());
        Assert.Equal(0, (await Body(await AnnaSends(HttpMethod.Get, "/v1/photo-bin"))).GetProperty("items").GetArrayLength());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(Photos, "Pixel")));
    }

    [Fact]
    public async Task UnsignedUnknownAndBadlySignedRequestsAreRefused()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/v1/gallery")).StatusCode);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(999, stranger, HttpMethod.Get, "/v1/gallery")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(Anna, stranger, HttpMethod.Get, "/v1/gallery")).StatusCode);
        // Signed for one body, sent with another.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(Anna, _annaKey, HttpMethod.Post, "/v1/photos/missing",
            Json(new { hashes = Array.Empty<string>() }), headers: r => r.Content = new ByteArrayContent(Json(new { hashes = new[] { "x" } })) { Headers = { ContentType = new("application/json") } })).StatusCode);
    }
}
