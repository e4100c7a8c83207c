using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using FileSyncClient.Services;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// Share links: LocalServer on 127.0.0.1 given the ShareStore and <c>body => api.ShareAsync(body)</c>
/// as MainWindow's StartServerAsync gives them, with ApiClient signed in to the website stand-in;
/// and a link's visitor served by ShareSession over PhotoShareMedia, as ShareHost builds it.
/// </summary>
[Collection("Network")]
public sealed class ShareLinkTests : PhoneServer, IAsyncLifetime
{
    Site _site = null!;
    AppSettings _pc = null!;
    ApiClient _api = null!;
    ShareStore _shares = null!;

    // A JPEG with an Exif segment, which a link that strips location leaves out.
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE1, 0, 12, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
        0x4D, 0x4D, 0, 0x2A, 0xFF, 0xDA, 0, 2, 1, 2, 0xFF, 0xD9];

    protected override async Task StartServer(DriveStore drive, ChatService chat)
    {
        _site = await Site.StartAsync();
        (_pc, _api) = await _site.SignedInPc("Test PC");
        _shares = new ShareStore(Path.Combine(Data, "shares.json"));
        await _server.StartAsync(_settings, _store, drive, chat, _encryption, () => Task.CompletedTask,
            _shares, body => _api.ShareAsync(body), plan: new Services.Plan.PlanState(null));
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        await _site.DisposeAsync();
    }

    [Fact]
    public async Task APhoneMakesALinkToItsPhotosListsItAndRevokesIt()
    {
        string hash = await BackUp(Jpeg);
        var made = await AnnaSends(HttpMethod.Post, "/v1/shares", Json(new { hashes = new[] { hash }, minutes = 60, allow_download = true }));
        Assert.Equal(HttpStatusCode.OK, made.StatusCode);
        var link = await Body(made);
        string id = link.GetProperty("id").GetString()!;
        Assert.Equal((1, 0), (link.GetProperty("count").GetInt32(), link.GetProperty("waiting").GetInt32()));
        Assert.Equal(ShareAccess.Granted, _shares.Authenticate(id, link.GetProperty("token").GetString()!, null, out var record));
        Assert.Equal(hash, Assert.Single(record!.Items).Hash);
        lock (_site.Account.Lock) Assert.True(_site.Account.Shares.ContainsKey(id));

        // A visitor's browser opens the link: the website hands its offer to this PC's poll as a guest, and ShareHost,
        // given to RtcHost as MainWindow.SendToPhone gives it, takes it; without the native library here it closes the visit.
        var shareHost = new ShareHost(body => _api.ShareAsync(body), _shares, new PhotoShareMedia(_store, new Thumbnails(_store)));
        var failed = "";
        shareHost.Log += m => failed = m;
        using (var stop = new CancellationTokenSource())
        {
            var sid = (await _site.Control("share_visit", new { share_id = id, sdp = "v=0" })).GetProperty("sid").GetString();
            var run = new RtcHost(() => true, body => _api.RtcAsync(body), _pc.DeviceId, ECDsa.Create(), _ => null!, "https://127.0.0.1:1")
                { GuestHandler = shareHost.AcceptAsync }.RunAsync(stop.Token);
            Assert.True((await _site.Until("share_state", new { sid }, v => v.GetProperty("closed").GetBoolean())).GetProperty("closed").GetBoolean());
            stop.Cancel();
            await run;
        }
        Assert.Contains("datachannel", failed);

        var listed = Assert.Single((await Body(await AnnaSends(HttpMethod.Get, "/v1/shares"))).GetProperty("links").EnumerateArray());
        Assert.Equal((id, true, hash), (listed.GetProperty("id").GetString(), listed.GetProperty("mine").GetBoolean(),
            listed.GetProperty("first")[0].GetString()));
        // Ben's account sees none of Anna's links, cannot share her photo, and cannot revoke her link.
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/shares"))).GetProperty("links").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await Send(Ben, _benKey, HttpMethod.Post, "/v1/shares",
            Json(new { hashes = new[] { hash }, minutes = 60 }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(Ben, _benKey, HttpMethod.Delete, $"/v1/shares/{id}")).StatusCode);

        Assert.True((await Body(await AnnaSends(HttpMethod.Delete, $"/v1/shares/{id}"))).GetProperty("removed").GetBoolean());
        Assert.Null(_shares.Get(id));
        lock (_site.Account.Lock) Assert.False(_site.Account.Shares.ContainsKey(id));
        Assert.Equal(0, (await Body(await AnnaSends(HttpMethod.Get, "/v1/shares"))).GetProperty("links").GetArrayLength());
    }

    /// <summary>A visitor's page: frames [type][i32 id][payload] both ways, as ShareHost relays them.</summary>
    sealed class Visitor
    {
        readonly Channel<byte[]> _frames = Channel.CreateUnbounded<byte[]>();
        readonly ShareSession _session;
        int _next;
        public bool HungUp;

        public Visitor(ShareStore shares, IShareMedia media)
        {
            _session = new ShareSession((f, _) => { _frames.Writer.TryWrite(f); return Task.CompletedTask; }, shares, media);
            _session.HangUp += () => HungUp = true;
        }

        /// <summary>Asks one thing; gives the answer's JSON (an error as its code) and the body sent before it.</summary>
        public async Task<(string? Error, JsonElement Json, byte[] Body)> Ask(object request)
        {
            int id = ++_next;
            _session.OnMessage(Frame(1, id, JsonSerializer.SerializeToUtf8Bytes(request)));
            var body = new MemoryStream();
            while (true)
            {
                var f = await _frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(id, BinaryPrimitives.ReadInt32BigEndian(f.AsSpan(1)));
                if (f[0] == 3) { body.Write(f, 5, f.Length - 5); continue; }
                var answer = JsonDocument.Parse(f.AsMemory(5)).RootElement.Clone();
                return (f[0] == 5 ? answer.GetProperty("code").GetString() : null, answer, body.ToArray());
            }
        }
    }

    [Fact]
    public async Task AVisitorWithTheTokenSeesAndDownloadsThePhotoAndWrongTokensLockTheLink()
    {
        string hash = await BackUp(Jpeg);
        var media = new PhotoShareMedia(_store, new Thumbnails(_store));
        var (record, token) = _shares.Create(7, [new ShareItem(hash, "beach.jpg", "2024-07-01T10:00:00Z", "photo", Jpeg.Length)],
            TimeSpan.FromHours(1), allowDownload: true, stripLocation: true, passcode: null);

        var visitor = new Visitor(_shares, media);
        Assert.Equal("denied", (await visitor.Ask(new { op = "list" })).Error);
        var hello = await visitor.Ask(new { op = "hello", share_id = record.Id, token });
        Assert.True(hello.Json.GetProperty("ok").GetBoolean());
        var item = (await visitor.Ask(new { op = "list" })).Json.GetProperty("items")[0];
        Assert.Equal(("beach.jpg", false), (item.GetProperty("name").GetString(), item.GetProperty("pending").GetBoolean()));
        // Small pictures are made by Windows (Windows.Storage, System.Drawing): elsewhere one made earlier is served from the cache.
        byte[] small = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        if (!OperatingSystem.IsWindows()) File.WriteAllBytes(Path.Combine(_store.MetaDir, "thumbs", $"{hash}_256.jpg"), small);
        var thumb = await visitor.Ask(new { op = "thumb", i = 0 });
        Assert.Equal("image/jpeg", thumb.Json.GetProperty("mime").GetString());
        if (!OperatingSystem.IsWindows()) Assert.Equal(small, thumb.Body);
        // The download leaves the Exif segment out.
        var download = await visitor.Ask(new { op = "download", i = 0 });
        Assert.Equal([0xFF, 0xD8, .. Jpeg[16..]], download.Body);
        Assert.Equal(1, _shares.Get(record.Id)!.Views);

        // Wrong tokens are counted across connections (one takes five hellos), and the eighth locks the link even for the right token.
        for (int i = 0; i < ShareStore.MaxFails; i++)
            Assert.Equal("denied", (await new Visitor(_shares, media).Ask(new { op = "hello", share_id = record.Id, token = "wrong" })).Error);
        var late = new Visitor(_shares, media);
        Assert.Equal("locked", (await late.Ask(new { op = "hello", share_id = record.Id, token })).Error);
        Assert.True(SpinWait.SpinUntil(() => late.HungUp, 10_000));

        // Once the link has expired, the visitor already in is told it is gone.
        record.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
        Assert.Equal("gone", (await visitor.Ask(new { op = "list" })).Error);
        Assert.True(SpinWait.SpinUntil(() => visitor.HungUp, 10_000));
    }
}
