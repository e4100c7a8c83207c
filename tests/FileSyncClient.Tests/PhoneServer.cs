using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// LocalServer on 127.0.0.1 with a real PhotoStore, and phones registered in TrustedPhones that
/// sign their requests the way RequireSignedRequest checks them. Test classes start the server
/// through <see cref="StartServer"/>, which they may widen with the stores their routes need.
/// </summary>
public abstract class PhoneServer : IAsyncLifetime
{
    protected const long Anna = 101, Ben = 202;
    protected readonly string _root = Path.Combine(Path.GetTempPath(), "photoserver-" + Guid.NewGuid().ToString("N"));
    protected readonly ECDsa _annaKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    protected readonly ECDsa _benKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    protected readonly LocalServer _server = new();
    protected readonly HttpClient _http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { BaseAddress = new Uri($"https://127.0.0.1:{LocalServer.Port}") };
    protected PhotoStore _store = null!;
    protected AppSettings _settings = null!;
    protected EncryptionManager _encryption = null!;
    protected string Photos => Path.Combine(_root, "Photos");
    protected string Data => Path.Combine(_root, "data");

    public async Task InitializeAsync()
    {
        _settings = new AppSettings { PhotosFolder = Photos, DeviceName = "Test PC" };
        _settings.EnsureKeyPair();
        TrustedPhones.Init(Data, _settings.PhotosFolder);
        TrustedPhones.Update([Phone(Anna, "Pixel", 7, "Anna", _annaKey), Phone(Ben, "Galaxy", 8, "Ben", _benKey)]);
        _store = new PhotoStore(_settings.AllPhotoFolders, _settings.BackupFolders, Data,
            _settings.GetOrCreateSpace, _settings.SpaceFolders);
        _encryption = new EncryptionManager(Data);
        _store.Keys = _encryption;
        await StartServer(new DriveStore(() => Path.Combine(_root, "Drive")),
            new ChatService(new ChatStore(Path.Combine(Data, "chat.db")), () => Path.Combine(_root, "Chat")));
    }

    // A phone as the website lists it to the PC.
    internal static PairedDevice Phone(long id, string name, long user, string userName, ECDsa key) => new()
    {
        Id = id, Name = name, Type = "android", UserId = user, UserName = userName,
        PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
    };

    protected virtual Task StartServer(DriveStore drive, ChatService chat) =>
        _server.StartAsync(_settings, _store, drive, chat, _encryption, () => Task.CompletedTask,
            plan: new Services.Plan.PlanState(null));

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        _http.Dispose();
        // TrustedPhones is static: a test that made a PC its peer leaves none for the next.
        TrustedPhones.UpdatePeers([]);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    protected static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    // A phone's signature over METHOD\nRawTarget\nX-Time\nbodyhash, where a PUT's body hash is its X-Content-Sha256.
    protected static string Sig(ECDsa key, string method, string target, long time, string bodyHash) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes($"{method}\n{target}\n{time}\n{bodyHash}"), HashAlgorithmName.SHA256));

    protected Task<HttpResponseMessage> Send(long device, ECDsa key, HttpMethod method, string target, byte[]? body = null,
        string? contentHash = null, Action<HttpRequestMessage>? headers = null,
        HttpCompletionOption read = HttpCompletionOption.ResponseContentRead)
    {
        var req = new HttpRequestMessage(method, target);
        long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string bodyHash = method == HttpMethod.Put ? contentHash! : Sha(body ?? []);
        if (body is not null) req.Content = new ByteArrayContent(body);
        if (body is not null && method == HttpMethod.Post) req.Content!.Headers.ContentType = new("application/json");
        if (contentHash is not null) req.Headers.Add("X-Content-Sha256", contentHash);
        req.Headers.Add("X-Device", device.ToString());
        req.Headers.Add("X-Time", time.ToString());
        req.Headers.Add("X-Sig", Sig(key, method.Method, target, time, bodyHash));
        headers?.Invoke(req);
        return _http.SendAsync(req, read);
    }

    protected Task<HttpResponseMessage> AnnaSends(HttpMethod method, string target, byte[]? body = null) =>
        Send(Anna, _annaKey, method, target, body);

    protected static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);

    // A PUT of part of a photo, as the phone resumes it; the optional query arguments are left out.
    protected Task<HttpResponseMessage> Upload(byte[] photo, string hash, long offset, int length) =>
        Send(Anna, _annaKey, HttpMethod.Put, $"/v1/photos/{hash}?name=beach.jpg&taken=2024-07-01T10:00:00Z",
            photo[(int)offset..(int)(offset + length)], hash, r =>
            {
                r.Headers.Add("X-Total-Size", photo.Length.ToString());
                r.Headers.Add("X-Offset", offset.ToString());
            });

    protected async Task<string> BackUp(byte[] photo)
    {
        string hash = Sha(photo);
        Assert.Equal(System.Net.HttpStatusCode.Created, (await Upload(photo, hash, 0, photo.Length)).StatusCode);
        return hash;
    }

    // A frame as RtcTunnel and ShareSession read them from the data channel: [type][i32 id][payload].
    protected static byte[] Frame(byte type, int id, byte[] payload)
    {
        var f = new byte[5 + payload.Length];
        f[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), id);
        payload.CopyTo(f, 5);
        return f;
    }

    protected static async Task<JsonElement> Body(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();
}
