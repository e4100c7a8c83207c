/*
 * Runs LocalServer through the PhoneServer base. Its StartServer override first points the static
 * LockedStore, CollectionStore and PhoneSettingsRoutes at the data folder and opens the face, text
 * and from-phone stores kept in fields. Each test calls routes as one signed phone through
 * AnnaSends, and often checks through Send with Ben and _benKey that a second account sees none of
 * it. Tests seed or read the stores directly where the scanners would fill them. Account 7 is the
 * one AnnaSends acts for, as the direct store reads show.
 */
using System.Net;
using System.Security.Cryptography;
using FileSyncClient.Services;
using FileSyncClient.Services.Faces;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.Ocr;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// The phone's route groups besides the photos: collections, the Locked folder, phone settings,
/// from phone, speed tests, faces and text search, and the small server of a locked PC. LocalServer
/// runs with the stores those routes read, and the scanners unstarted (their engines are Windows-only).
/// </summary>
[Collection("Network")]
public sealed class PhoneRoutesTests : PhoneServer
{
    FaceStore _faces = null!;
    OcrStore _ocr = null!;
    FromPhoneStore _fromPhone = null!;

    /// <summary>
    /// The static stores are initialised before StartAsync so the routes find their data in this
    /// test's folder.
    /// </summary>
    protected override Task StartServer(DriveStore drive, ChatService chat)
    {
        LockedStore.Init(Data);
        CollectionStore.Init(Data);
        PhoneSettingsRoutes.Init(Data);
        _faces = new FaceStore(Path.Combine(Data, "faces.db"));
        _ocr = new OcrStore(Path.Combine(Data, "ocr.db"));
        _fromPhone = new FromPhoneStore(Path.Combine(Data, "fromphone.db"));
        return _server.StartAsync(_settings, _store, drive, chat, _encryption, () => Task.CompletedTask,
            faces: _faces, faceScanner: new FaceScanner(_store, _faces, _encryption.IsLocked), fromPhone: _fromPhone,
            plan: new Services.Plan.PlanState(null), ocr: _ocr, ocrScanner: new OcrScanner(_store, _ocr, _encryption.IsLocked));
    }

    [Fact]
    public async Task ACollectionIsCreatedFilledAndListedForItsAccountOnly()
    {
        // Hashes of two different one-byte inputs give two distinct, well-formed item hashes.
        string h1 = Sha([1]), h2 = Sha([2]);
        string id = (await Body(await AnnaSends(HttpMethod.Post, "/v1/collections/create", Json(new { name = "Trip" }))))
            .GetProperty("id").GetString()!;
        // The added count equals the number of new hashes stored.
        var added = await Body(await AnnaSends(HttpMethod.Post, "/v1/collections/add", Json(new { id, hashes = new[] { h1, h2 } })));
        Assert.Equal(2, added.GetProperty("added").GetInt32());

        var list = await Body(await AnnaSends(HttpMethod.Get, "/v1/collections"));
        var trip = list.GetProperty("collections").EnumerateArray().Single(c => c.GetProperty("id").GetString() == id);
        Assert.Equal("Trip", trip.GetProperty("name").GetString());
        // Items come back in the order they were added.
        Assert.Equal([h1, h2], trip.GetProperty("items").EnumerateArray().Select(h => h.GetString()));
        long rev = list.GetProperty("rev").GetInt64();
        // Asking with the current revision returns unchanged instead of the list.
        Assert.True((await Body(await AnnaSends(HttpMethod.Get, $"/v1/collections?rev={rev}"))).GetProperty("unchanged").GetBoolean());

        var bens = await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/collections"));
        Assert.DoesNotContain(bens.GetProperty("collections").EnumerateArray(), c => c.GetProperty("id").GetString() == id);
        // An unknown collection id is a 404, not an empty success.
        Assert.Equal(HttpStatusCode.NotFound, (await AnnaSends(HttpMethod.Post, "/v1/collections/add",
            Json(new { id = "nope", hashes = new[] { h1 } }))).StatusCode);
    }

    [Fact]
    public async Task TheLockedFolderPinIsSetVerifiedAndLocksAfterFiveWrongTries()
    {
        Assert.False((await Body(await AnnaSends(HttpMethod.Get, "/v1/locked/status"))).GetProperty("has_pin").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/locked/setup", Json(new { pin = "2468" }))).StatusCode);
        Assert.True((await Body(await AnnaSends(HttpMethod.Get, "/v1/locked/status"))).GetProperty("has_pin").GetBoolean());
        // The PIN belongs to the account: the other account's phone still has none.
        Assert.False((await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/locked/status"))).GetProperty("has_pin").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/locked/verify", Json(new { pin = "2468" }))).StatusCode);

        // Each wrong PIN is a 403 until five have been given.
        for (int i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Post, "/v1/locked/verify", Json(new { pin = "1111" }))).StatusCode);
        // Locked out now: even the right PIN waits.
        var locked = await AnnaSends(HttpMethod.Post, "/v1/locked/verify", Json(new { pin = "2468" }));
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
        // The 429 carries retry_after in seconds, between 1 and 600.
        Assert.InRange((await Body(locked)).GetProperty("retry_after").GetInt32(), 1, 600);
    }

    [Fact]
    public async Task ALockedPcAnswersOnlyUnlockStatusAndInfo()
    {
        // The keys are asked of the website stand-in, as MainWindow's EncryptionSyncNow asks; Anna is of its account, as its heartbeat lists her.
        await using var site = await Site.StartAsync();
        // SignedInPc yields the API client that SyncAsync later uses to fetch keys from the site.
        var (_, api) = await site.SignedInPc();
        // The phone is listed under the site's account, so the locked server accepts its signed
        // requests, as the later calls show.
        TrustedPhones.Update([Phone(Anna, "Pixel", site.Account.UserId, "Anna", _annaKey)]);
        await _server.StopAsync();
        // The normal server is stopped before the locked one starts in its place; its callback
        // runs _encryption.SyncAsync against the site's API.
        await _server.StartLockedAsync(_settings, _encryption, () => _encryption.SyncAsync(api));

        var info = await Body(await AnnaSends(HttpMethod.Get, "/v1/info"));
        Assert.True(info.GetProperty("locked").GetBoolean());
        Assert.Equal("Test PC", info.GetProperty("name").GetString());
        Assert.True((await Body(await AnnaSends(HttpMethod.Get, "/v1/encryption/status"))).GetProperty("locked").GetBoolean());
        // "%" is not Base64, so the request is malformed: a 400 rather than a 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await AnnaSends(HttpMethod.Post, "/v1/encryption/unlock", Json(new { key = "%" }))).StatusCode);

        var gallery = await AnnaSends(HttpMethod.Get, "/v1/gallery");
        // Other routes answer 423 with the pc_locked code instead of their data.
        Assert.Equal((HttpStatusCode)423, gallery.StatusCode);
        Assert.Equal("pc_locked", (await Body(gallery)).GetProperty("code").GetString());
        // An unsigned request is refused even for info.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/v1/info")).StatusCode);

        // The phone's key is refused until its owner switches phone unlock on at the website; then it unlocks the PC.
        var key = Json(new { key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) });
        Assert.Equal(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Post, "/v1/encryption/unlock", key)).StatusCode);
        await site.Control("set_encryption", new { enabled = true, phone_unlock = true });
        // Once set_encryption turns phone_unlock on at the site, the same key is accepted and the
        // PC reports holding a key.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/encryption/unlock", key)).StatusCode);
        Assert.True((await Body(await AnnaSends(HttpMethod.Get, "/v1/encryption/status"))).GetProperty("has_key").GetBoolean());
    }

    [Fact]
    public async Task PhoneSettingsPutAreGotBackByTheSameOwnerOnly()
    {
        var put = await Body(await AnnaSends(HttpMethod.Post, "/v1/phone-settings/put",
            Json(new { hw = "pixel-8", settings = new { theme = "dark", wifi_only = true } })));
        Assert.True(put.GetProperty("ok").GetBoolean());

        var got = await Body(await AnnaSends(HttpMethod.Post, "/v1/phone-settings/get", Json(new { hw = "pixel-8" })));
        Assert.Equal("dark", got.GetProperty("settings").GetProperty("theme").GetString());
        // The saved_at from put is returned unchanged by get.
        Assert.Equal(put.GetProperty("saved_at").GetInt64(), got.GetProperty("saved_at").GetInt64());
        var bens = await Body(await Send(Ben, _benKey, HttpMethod.Post, "/v1/phone-settings/get", Json(new { hw = "pixel-8" })));
        // The other account's phone asking for the same hw gets null settings.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, bens.GetProperty("settings").ValueKind);
    }

    [Fact]
    public async Task ALinkAndATextFromThePhoneArriveInTheStore()
    {
        var link = await Body(await AnnaSends(HttpMethod.Post, "/v1/from-phone",
            Json(new { client_id = "c1", kind = "link", text = "https://example.com/recipe", title = "Soup" })));
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/from-phone",
            Json(new { client_id = "c2", kind = "text", text = "  buy milk " }))).StatusCode);
        // A "link" that is no web address is kept as text; the same client id again adds nothing.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/from-phone",
            Json(new { client_id = "c3", kind = "link", text = "not a link" }))).StatusCode);
        var again = await Body(await AnnaSends(HttpMethod.Post, "/v1/from-phone",
            Json(new { client_id = "c1", kind = "link", text = "https://example.com/other" })));
        // The same client id returns the first item's id, and its stored text stays the recipe
        // link, as the list below shows.
        Assert.Equal(link.GetProperty("id").GetInt64(), again.GetProperty("id").GetInt64());

        var items = _fromPhone.List(onlyUser: 7).OrderBy(i => i.Id).ToList();
        // Texts are stored trimmed, and the link that is no web address became a text item.
        Assert.Equal([("link", "https://example.com/recipe"), ("text", "buy milk"), ("text", "not a link")],
            items.Select(i => (i.Kind, i.Text)));
        Assert.Equal("Soup", items[0].Title);
        Assert.Equal("Pixel", items[0].From);
        // An unsupported kind such as photo is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await AnnaSends(HttpMethod.Post, "/v1/from-phone",
            Json(new { client_id = "c4", kind = "photo", text = "x" }))).StatusCode);
    }

    [Fact]
    public async Task ASpeedTestRunsPingDownUpAndResult()
    {
        // The test is requested on the PC side first; its id drives every later call.
        long id = SpeedTests.Request(Anna);
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/speed/start", Json(new { id, ping_ms = 12.5 }))).StatusCode);
        // The ping route answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await AnnaSends(HttpMethod.Get, "/v1/speed/ping")).StatusCode);
        // Up before down is out of order.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(Anna, _annaKey, HttpMethod.Put, $"/v1/speed/up?id={id}", [1], Sha([1]))).StatusCode);

        // ResponseHeadersRead streams the body, so it is counted as it arrives instead of being
        // buffered whole.
        using (var down = await Send(Anna, _annaKey, HttpMethod.Get, $"/v1/speed/down?id={id}&seconds=1",
            read: HttpCompletionOption.ResponseHeadersRead))
        {
            long got = 0;
            var buffer = new byte[81920];
            await using var s = await down.Content.ReadAsStreamAsync();
            for (int n; (n = await s.ReadAsync(buffer)) > 0;) got += n;
            Assert.True(got > 0);
        }
        byte[] payload = RandomNumberGenerator.GetBytes(2_000_000);
        // The PUT carries the payload's hash; the reply reports the bytes received.
        var up = await Body(await Send(Anna, _annaKey, HttpMethod.Put, $"/v1/speed/up?id={id}", payload, Sha(payload)));
        // The bytes counted equal the 2 000 000 sent.
        Assert.Equal(payload.Length, up.GetProperty("bytes").GetInt64());
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/speed/result", Json(new { id, route = "Wi-Fi", error = "" }))).StatusCode);

        var result = SpeedTests.Get(Anna)!;
        // After result, the stored run is Done, with the route from result and the ping from
        // start.
        Assert.Equal(SpeedTests.Phase.Done, result.Phase);
        Assert.Equal(("Wi-Fi", 12.5), (result.Route, result.PingMs));
        Assert.True(result.DownMbps > 0 && result.UpMbps > 0);
        // A finished test no longer accepts a result.
        Assert.Equal(HttpStatusCode.NotFound, (await AnnaSends(HttpMethod.Post, "/v1/speed/result", Json(new { id, route = "Wi-Fi", error = "" }))).StatusCode);
    }

    [Fact]
    public async Task FacesAndTextFoundOnThePcAreCountedAndSearchedPerAccount()
    {
        // Three photos of different sizes are backed up into account 7's folders.
        foreach (int i in new[] { 1, 2, 3 }) await BackUp(RandomNumberGenerator.GetBytes(3000 + i));
        // The first three rows give the hashes and seq numbers that the face and text records
        // refer to.
        var rows = _store.ListForOwners(TrustedPhones.FoldersOfUser(7), 0, 10);
        string h1 = rows[0].Hash, h2 = rows[1].Hash, h3 = rows[2].Hash;

        // Two photos looked at, with one face each that is the same person; the third not yet.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/faces/settings", Json(new { enabled = true }))).StatusCode);
        _faces.AddPhoto(7, h1, rows[0].Seq, [new FoundFace { Good = true, W = 10, H = 10, Fingerprint = [1f, 0f] }]);
        // Fingerprints [1, 0] and [0.98, 0.2] point almost the same way, about 0.98 by cosine, and
        // are expected to group as one person.
        _faces.AddPhoto(7, h2, rows[1].Seq, [new FoundFace { Good = true, W = 10, H = 10, Fingerprint = [0.98f, 0.2f] }]);
        var status = await Body(await AnnaSends(HttpMethod.Get, "/v1/faces/status"));
        Assert.True(status.GetProperty("enabled").GetBoolean());
        // 3 photos, 1 not looked at, 1 person, 2 faces.
        Assert.Equal((3, 1, 1, 2), (status.GetProperty("photos_total").GetInt32(), status.GetProperty("photos_left").GetInt32(),
            status.GetProperty("people").GetInt32(), status.GetProperty("faces").GetInt32()));
        var person = (await Body(await AnnaSends(HttpMethod.Get, "/v1/faces/people"))).GetProperty("people").EnumerateArray().Single();
        Assert.Equal(2, person.GetProperty("photos").GetInt32());
        var photos = await Body(await AnnaSends(HttpMethod.Get, $"/v1/faces/people/{person.GetProperty("id").GetInt64()}/photos"));
        // Both lists are sorted, so the route's own order is not part of the check.
        Assert.Equal(new[] { h1, h2 }.Order(), photos.GetProperty("hashes").EnumerateArray().Select(h => h.GetString()).Order());
        // Faces are per account: the other account's phone sees no people.
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/faces/people"))).GetProperty("people").GetArrayLength());

        // Two photos read, one with words in it.
        _ocr.Put(new OcrPhoto(h1, 800, 600, "en", "Invoice 2024 total", "[]"));
        // h2 is read but has no words.
        _ocr.Put(new OcrPhoto(h2, 800, 600, "en", "", "[]"));
        // The cursor at the second row's seq counts the photos up to it as read and leaves the
        // third, as photos_left = 1 shows.
        _ocr.SetCursor(rows[1].Seq);
        var text = await Body(await AnnaSends(HttpMethod.Get, "/v1/photos/text_status"));
        Assert.Equal((3, 1, 2, 1), (text.GetProperty("photos_total").GetInt32(), text.GetProperty("photos_left").GetInt32(),
            text.GetProperty("read").GetInt32(), text.GetProperty("with_text").GetInt32()));
        // Lower-case "invoice" finds "Invoice", so the search ignores case.
        Assert.Equal([h1], (await Body(await AnnaSends(HttpMethod.Get, "/v1/photos/text_search?q=invoice")))
            .GetProperty("hashes").EnumerateArray().Select(h => h.GetString()));
        // Text search is per account too.
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/photos/text_search?q=invoice")))
            .GetProperty("hashes").GetArrayLength());
        // The three states are ready when read with text, none when read without, and pending when
        // the cursor has not reached the photo.
        Assert.Equal("ready", (await Body(await AnnaSends(HttpMethod.Get, $"/v1/photos/{h1}/text"))).GetProperty("state").GetString());
        Assert.Equal("none", (await Body(await AnnaSends(HttpMethod.Get, $"/v1/photos/{h2}/text"))).GetProperty("state").GetString());
        Assert.Equal("pending", (await Body(await AnnaSends(HttpMethod.Get, $"/v1/photos/{h3}/text"))).GetProperty("state").GetString());
    }
}
