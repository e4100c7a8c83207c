/*
 * Drives the chat, to-phone, app-grant, Drive and replica routes of a running LocalServer over
 * HTTP, signing each request as a paired phone, an app service or the paired copy PC. Each test
 * then checks both the responses and the stores behind them. The StartServer override wires the
 * chat service, a to-phone store, a replica provider, an app grant store and the shared plan into
 * the server, so a test can call a route and then read the same store directly. TransferProgress
 * is static, and tests both read it and queue commands on it; its keys are "to:" plus an item id
 * or "from:" plus a file hash. Several outcomes branch on the operating system, because Drive and
 * staging paths resolve differently off Windows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileSyncClient.Services;
using FileSyncClient.Services.Apps;
using FileSyncClient.Services.Plan;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.ToPhone;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>
/// The chat, to-phone, apps and Drive route groups of LocalServer on 127.0.0.1, with the stores
/// MainWindow gives it, and phones signing as PhotoServerTests signs them.
/// </summary>
[Collection("Network")]
public sealed class ServerRouteGroupsTests : PhoneServer
{
    /// <summary>
    /// Built from null, and chat and Drive writes are accepted until a test calls Update. Any test
    /// that wants a refusal must set entitlements itself, and the change lasts for the rest of that
    /// test.
    /// </summary>
    readonly PlanState _plan = new(null);
    /// <summary>
    /// Both fields are assigned in StartServer before any test body runs; null! only silences the
    /// nullable warning until then.
    /// </summary>
    ChatService _chat = null!;
    ToPhoneStore _toPhone = null!;

    protected override Task StartServer(DriveStore drive, ChatService chat)
    {
        _chat = chat;
        // Loads the people behind the trusted phones into the chat store before any chat route is
        // called.
        _chat.Store.RememberPeople(TrustedPhones.People());
        // Keeps the to-phone database under Data, while the staged copies of files go under
        // _root/Staged.
        _toPhone = new ToPhoneStore(Path.Combine(Data, "to-phone.db"), Path.Combine(_root, "Staged"));
        var shares = new ShareStore(Path.Combine(Data, "shares.json"));
        // The refresh callback does nothing here; passing toPhone, replica, plan and apps is what
        // makes those route groups answer at all.
        return _server.StartAsync(_settings, _store, drive, _chat, _encryption, () => Task.CompletedTask, toPhone: _toPhone,
            replica: new ReplicaProvider(_settings, _store, drive, shares, null, new ReplicaState(Path.Combine(Data, "replica.json")), _encryption),
            plan: _plan, apps: new AppGrantStore(Path.Combine(Data, "apps.json")));
    }


    [Fact]
    public async Task ChatMessagesAreSentListedSeenAndStreamedLive()
    {
        // This is the direct conversation between user 7 (the Anna phone, as the upload test's
        // UserId shows) and user 8.
        string convo = ChatStore.DirectId(7, 8);
        // ResponseHeadersRead returns as soon as the headers arrive; waiting for the whole body
        // would block forever on an open event stream.
        using var stream = await Send(Ben, _benKey, HttpMethod.Get, "/v1/chat/stream",
            read: HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", stream.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        // Reading the hello line first shows that Ben's stream is registered before Anna sends,
        // which is why the message is reported as delivered.
        Assert.Equal("event: hello", await reader.ReadLineAsync());

        var sent = await AnnaSends(HttpMethod.Post, "/v1/chat/send", Json(new { convo, client_id = "c1", body = "Dinner at 7?" }));
        Assert.Equal(HttpStatusCode.Created, sent.StatusCode);
        var message = await Body(sent);
        // This id is reused below, both to find the message in Ben's listing and as the up_to mark
        // for seen.
        long id = message.GetProperty("id").GetInt64();
        // Ben is online: the message counts as delivered at once.
        Assert.Equal("delivered", message.GetProperty("status").GetString());

        // Ben's open stream gets the message without asking.
        var live = new StringBuilder();
        // The ten-second token makes a missing event fail the test instead of hanging it. Lines
        // are gathered until the body text appears, so the event line comes before it.
        using (var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            while (!live.ToString().Contains("Dinner at 7?"))
                live.AppendLine(await reader.ReadLineAsync(limit.Token));
        Assert.Contains("event: message", live.ToString());

        // Ben reads the same conversation and finds the one message under the id the send
        // returned.
        var listed = await Body(await Send(Ben, _benKey, HttpMethod.Get, $"/v1/chat/messages?convo={convo}"));
        Assert.Equal(id, listed.GetProperty("messages").EnumerateArray().Single().GetProperty("id").GetInt64());
        var seen = await Send(Ben, _benKey, HttpMethod.Post, "/v1/chat/seen",
            Json(new { convo, up_to = id }));
        // Marking seen up to that id leaves 0 unread, and the stored message, read for sender 7,
        // moves to "seen".
        Assert.Equal(0, (await Body(seen)).GetProperty("unread").GetInt32());
        Assert.Equal("seen", _chat.Store.Get(id, 7)!.Status);

        // Someone who is not in the chat cannot post in it or read it.
        Assert.Equal(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Post, "/v1/chat/send",
            Json(new { convo = ChatStore.DirectId(8, 9), client_id = "c2", body = "hi" }))).StatusCode);
        // For a conversation she is not in, posting is refused with 403 but reading answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await AnnaSends(HttpMethod.Get, $"/v1/chat/messages?convo={ChatStore.DirectId(8, 9)}")).StatusCode);
    }

    [Fact]
    public async Task AFileStagedForThePhoneIsWaitingDownloadsAndIsAcknowledged()
    {
        // Writes 70,000 random bytes, so a download can be compared byte for byte and the range
        // below has something after offset 60,000.
        string file = Path.Combine(_root, "notes.txt");
        Directory.CreateDirectory(_root);
        byte[] bytes = RandomNumberGenerator.GetBytes(70_000);
        File.WriteAllBytes(file, bytes);
        var phone = new PhoneChoice(Anna, "Pixel", "Anna", 7, true, "lan", true, true);
        // Stage returns null when staging succeeds; any non-null value would fail this check.
        Assert.Null(new ToPhoneSender(_toPhone, _encryption, "Test PC").Stage(file, phone));

        // Pending lists only the items staged for the signing phone, with the name and size taken
        // from the source file.
        var pending = (await Body(await AnnaSends(HttpMethod.Get, "/v1/to-phone/pending"))).GetProperty("items");
        var item = pending.EnumerateArray().Single();
        Assert.Equal(("notes.txt", 70_000L), (item.GetProperty("name").GetString(), item.GetProperty("size").GetInt64()));
        long id = item.GetProperty("id").GetInt64();
        // Wait is a long poll capped at 1 second here; it returns at once because the item is
        // already waiting.
        var waited = (await Body(await AnnaSends(HttpMethod.Get, "/v1/to-phone/wait?seconds=1"))).GetProperty("items");
        Assert.Equal(id, waited.EnumerateArray().Single().GetProperty("id").GetInt64());
        // Ben's phone has nothing waiting.
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/to-phone/pending")))
            .GetProperty("items").GetArrayLength());

        var download = await AnnaSends(HttpMethod.Get, $"/v1/to-phone/file?id={id}");
        // The download outcome depends on the platform, because resolving the staged path differs
        // off Windows.
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
            // The rest of the file from an offset, as a resumed download asks for it.
            var rest = await Send(Anna, _annaKey, HttpMethod.Get, $"/v1/to-phone/file?id={id}",
                headers: r => r.Headers.Range = new(60_000, null));
            Assert.Equal(HttpStatusCode.PartialContent, rest.StatusCode);
            Assert.Equal(bytes[60_000..], await rest.Content.ReadAsByteArrayAsync());
        }
        else
        {
            // Windows path rules stay: ToPhoneStore.FullPath wants a "\" after the staging folder.
            Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
        }

        // The phone pauses; the PC asks it to carry on, through the commands it polls; it does.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/to-phone/state", Json(new { id, state = "paused" }))).StatusCode);
        // A paused state posted by the phone shows up in TransferProgress under "to:{id}", marked
        // as set by the phone.
        var paused = TransferProgress.Active().Single(t => t.Key == $"to:{id}");
        Assert.Equal(("paused", "phone", TransferKind.ToPhone), (paused.State, paused.StateBy, paused.Kind));
        // The queued command is delivered in the commands array of the phone's next pending poll,
        // not by a push.
        TransferProgress.RequestCommand($"to:{id}", "resume");
        var command = (await Body(await AnnaSends(HttpMethod.Get, "/v1/to-phone/pending"))).GetProperty("commands").EnumerateArray().Single();
        Assert.Equal(($"to:{id}", "resume"), (command.GetProperty("key").GetString(), command.GetProperty("cmd").GetString()));
        await AnnaSends(HttpMethod.Post, "/v1/to-phone/state", Json(new { id, state = "resumed" }));
        var resumed = TransferProgress.Active().Single(t => t.Key == $"to:{id}");
        // After "resumed" the state is cleared, StateBy becomes "pc" (the side that asked), and
        // the delivered command is emptied.
        Assert.Equal(("", "pc", ""), (resumed.State, resumed.StateBy, resumed.Command));
        // "stopped" is not an accepted state here, so it is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await AnnaSends(HttpMethod.Post, "/v1/to-phone/state", Json(new { id, state = "stopped" }))).StatusCode);

        // Another phone cannot finish Anna's item; Anna's ack clears it.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(Ben, _benKey, HttpMethod.Post, "/v1/to-phone/ack",
            Json(new { id, result = "saved" }))).StatusCode);
        // Only the phone the item was staged for can ack it; Ben's attempt gets 404, and Anna's
        // removes it from pending.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/to-phone/ack", Json(new { id, result = "saved" }))).StatusCode);
        Assert.Equal(0, (await Body(await AnnaSends(HttpMethod.Get, "/v1/to-phone/pending"))).GetProperty("items").GetArrayLength());
    }

    // A service signs "1\nMETHOD\ntarget\ntime\nnonce\nbodyhash" with its own key, as AppAuth checks.
    Task<HttpResponseMessage> Service(ECDsa key, string keyId, string target, string nonce, string method = "GET")
    {
        var req = new HttpRequestMessage(new HttpMethod(method), target);
        long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        req.Headers.Add("X-FS-Version", "1");
        req.Headers.Add("X-Key", keyId);
        req.Headers.Add("X-Time", time.ToString());
        req.Headers.Add("X-Nonce", nonce);
        req.Headers.Add("X-Sig", Convert.ToBase64String(key.SignData(
            Encoding.UTF8.GetBytes($"1\n{method}\n{target}\n{time}\n{nonce}\n{Sha([])}"), HashAlgorithmName.SHA256)));
        return _http.SendAsync(req);
    }

    [Fact]
    public async Task AServiceAsksThePhoneAllowsItAndTheServiceSignsItsRequests()
    {
        using var serviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The ask is sent with no phone signature at all; the service only offers its SPKI public
        // key, a name and a domain.
        var asked = await _http.PostAsync("/v1/app-ask", new ByteArrayContent(Json(new
        {
            public_key = Convert.ToBase64String(serviceKey.ExportSubjectPublicKeyInfo()), name = "Backup tool", domain = "backup.example",
        })) { Headers = { ContentType = new("application/json") } });
        Assert.Equal(HttpStatusCode.Created, asked.StatusCode);
        var ask = await Body(asked);
        // The service polls with id, while code is what the phone sends back when it answers.
        string id = ask.GetProperty("id").GetString()!, code = ask.GetProperty("code").GetString()!;
        Assert.Equal("pending", (await Body(await _http.GetAsync($"/v1/app-ask/{id}"))).GetProperty("state").GetString());

        // The phone sees the waiting ask through its own signed route.
        var waiting = (await Body(await AnnaSends(HttpMethod.Get, "/v1/app-requests"))).EnumerateArray().Single();
        Assert.Equal("Backup tool", waiting.GetProperty("name").GetString());
        // The answer also prepares the service's Drive folder, which the Windows path check refuses
        // on Linux; the grant is made before that, and the service sees it below.
        await AnnaSends(HttpMethod.Post, "/v1/app-requests/answer", Json(new { code, allow = true, quota_mb = 250 }));
        var allowed = await Body(await _http.GetAsync($"/v1/app-ask/{id}"));
        Assert.Equal("allowed", allowed.GetProperty("state").GetString());
        // key_id exists only once the ask is allowed, and the service puts it in X-Key from then
        // on.
        string keyId = allowed.GetProperty("key_id").GetString()!;

        // Every signed call here uses a different nonce, so none of them is taken for a replay.
        var info = await Body(await Service(serviceKey, keyId, "/v1/app/info", "nonce-0000000000001"));
        Assert.Equal(("Backup tool", keyId, false), (info.GetProperty("name").GetString(), info.GetProperty("key_id").GetString(),
            info.GetProperty("locked").GetBoolean()));
        var space = await Service(serviceKey, keyId, "/v1/app/space", "nonce-0000000000002");
        if (OperatingSystem.IsWindows())
            Assert.Equal(250L * 1024 * 1024, (await Body(space)).GetProperty("quota").GetInt64());
        else
            Assert.Equal(HttpStatusCode.BadRequest, space.StatusCode);   // the Drive's backslash rule

        // The same nonce again is a replay; another key cannot sign for this one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Service(serviceKey, keyId, "/v1/app/info", "nonce-0000000000001")).StatusCode);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This signature is well formed, but it was made by a different key than the one stored
        // under keyId, so it is answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Service(stranger, keyId, "/v1/app/info", "nonce-0000000000003")).StatusCode);

        // On a plan without the Drive there is no app layer: the service's Drive write is refused.
        _plan.Update(JsonDocument.Parse("""{"entitlements":{"features":{"drive":0}}}""").RootElement);
        var write = await Service(serviceKey, keyId, "/v1/app/drive/file?path=a.txt", "nonce-0000000000004", "PUT");
        // 423 is HTTP Locked, and the body carries the code "locked".
        Assert.Equal((HttpStatusCode)423, write.StatusCode);
        Assert.Equal("locked", (await Body(write)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task AnUploadFromThePhoneShowsAsItsTransferAndThePcsResumeReachesIt()
    {
        byte[] file = RandomNumberGenerator.GetBytes(5000);
        string hash = Sha(file);
        // Sends only the first 2,000 of 5,000 bytes; X-Total-Size and the whole-file X-Hash let
        // the server count it as a 5,000-byte upload keyed by its hash.
        var put = await Send(Anna, _annaKey, HttpMethod.Put, "/v1/drive/file?path=clip.mp4", file[..2000], hash, r =>
        {
            r.Headers.Add("X-Hash", hash);
            r.Headers.Add("X-Total-Size", "5000");
        });
        // Windows keeps the first part; on Linux the Drive's backslash rule refuses the path once the upload is counted.
        Assert.Equal(OperatingSystem.IsWindows() ? HttpStatusCode.Accepted : HttpStatusCode.BadRequest, put.StatusCode);
        // Upload state is addressed by the file hash, because an upload has no item id.
        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/drive/upload-state", Json(new { hash, state = "paused" }))).StatusCode);

        var upload = TransferProgress.Active().Single(t => t.Key == "from:" + hash);
        // The transfer takes its name from the path, and its total from X-Total-Size rather than
        // from the 2,000 bytes actually sent.
        Assert.Equal((TransferKind.FromPhone, "clip.mp4", "Pixel", 7L, 5000L, "paused", "phone"),
            (upload.Kind, upload.Name, upload.Phone, upload.UserId, upload.Total, upload.State, upload.StateBy));
        TransferProgress.RequestCommand(upload.Key, "resume");
        // Commands for uploads reach the phone through the same to-phone pending poll.
        var command = (await Body(await AnnaSends(HttpMethod.Get, "/v1/to-phone/pending"))).GetProperty("commands").EnumerateArray().Single();
        Assert.Equal((upload.Key, "resume"), (command.GetProperty("key").GetString(), command.GetProperty("cmd").GetString()));
    }

    [Fact]
    public async Task ThePhoneListsTheTopOfItsDriveAndMakesAFolderThere()
    {
        var made = await AnnaSends(HttpMethod.Post, "/v1/drive/folder?path=Trips");
        var top = await AnnaSends(HttpMethod.Get, "/v1/drive?path=");
        // A way up out of her own folder, towards someone else's, is refused.
        Assert.Equal("That path is not allowed.", (await Body(await AnnaSends(HttpMethod.Get, "/v1/drive?path=Trips/../../Ben"))).GetProperty("error").GetString());
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(HttpStatusCode.OK, made.StatusCode);
            var names = (await Body(top)).EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
            // The top of the Drive already holds Shared, so after the new folder the listing is
            // exactly Shared and Trips, in that order.
            Assert.Equal(["Shared", "Trips"], names);
        }
        else
        {
            // Windows path rules stay: below the Drive folder, Resolve wants a "\" after it.
            Assert.Equal(HttpStatusCode.BadRequest, made.StatusCode);
            Assert.Equal("That path is outside the Drive.", (await Body(top)).GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task APlanWithoutDriveOrChatRefusesTheirWritesButNotTheirReads()
    {
        // These features apply to phone 101 of user 7 only; 0 turns off both drive and chat for
        // that user.
        _plan.Update(JsonDocument.Parse("""{"phones":[{"id":101,"user_id":7,"features":{"drive":0,"chat":0}}]}""").RootElement);
        string convo = ChatStore.DirectId(7, 8);

        var send = await AnnaSends(HttpMethod.Post, "/v1/chat/send", Json(new { convo, client_id = "p1", body = "hi" }));
        Assert.Equal(HttpStatusCode.Forbidden, send.StatusCode);
        var refused = await Body(send);
        // A refused write returns 403 with code plan_locked and names the feature that is off.
        Assert.Equal(("plan_locked", "chat"), (refused.GetProperty("code").GetString(), refused.GetProperty("feature").GetString()));
        var folder = await AnnaSends(HttpMethod.Post, "/v1/drive/folder?path=Trips");
        Assert.Equal(HttpStatusCode.Forbidden, folder.StatusCode);
        Assert.Equal("plan_locked", (await Body(folder)).GetProperty("code").GetString());
        // The refused send left nothing in the store.
        Assert.Empty(_chat.Store.Messages(convo, 7));

        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Get, $"/v1/chat/messages?convo={convo}")).StatusCode);
        // The Drive read is checked only for not being 403, because its status depends on the
        // platform.
        Assert.NotEqual(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Get, "/v1/drive?path=")).StatusCode);
        // Ben's plan is the owner's: none, so everything is open to him.
        Assert.Equal(HttpStatusCode.Created, (await Send(Ben, _benKey, HttpMethod.Post, "/v1/chat/send",
            Json(new { convo, client_id = "p2", body = "hi" }))).StatusCode);
    }

    [Fact]
    public async Task TheOtherPcOfThePairReadsThisPcsLibraryAndAPhoneCannot()
    {
        byte[] photo = RandomNumberGenerator.GetBytes(3000);
        // BackUp stores the photo and returns its hash; the library then holds exactly one photo,
        // named beach.jpg.
        string hash = await BackUp(photo);
        using var copyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Registers the copy PC as peer 303, with its public key, so its signed requests are
        // accepted as the other PC of the pair.
        TrustedPhones.UpdatePeers([new ReplicaPeerInfo { Id = 303, Name = "Copy PC", Role = "copy",
            PublicKey = Convert.ToBase64String(copyKey.ExportSubjectPublicKeyInfo()) }]);

        // The copy finds this PC by address and trusts it by the key it was paired with.
        using var peer = await HttpReplicaPeer.FindAsync(303, copyKey, _settings.PublicKey, ["127.0.0.1"], LocalServer.Port, default);
        Assert.NotNull(peer);
        var info = await peer.InfoAsync(default);
        Assert.Equal(("Test PC", 1L), (info.Name, info.Photos));
        // A null cursor asks for the first page of up to 10; one photo fills it, Done is true, and
        // the Next cursor gives an empty page.
        var page = await peer.PhotosAsync(null, 10, default);
        var listed = Assert.Single(page.Items);
        Assert.Equal((hash, 3000L, "beach.jpg", false), (listed.Hash, listed.Size, listed.Name, listed.FromPeer));
        Assert.True(page.Done);
        Assert.Empty((await peer.PhotosAsync(page.Next, 10, default)).Items);

        // A photo is fetched whole or from where an earlier fetch stopped.
        using (var rest = await peer.OpenPhotoAsync(hash, 1000, default))
        using (var copy = new MemoryStream())
        {
            await rest!.CopyToAsync(copy);
            Assert.Equal(photo[1000..], copy.ToArray());
        }
        // An unknown hash gives null rather than an error, and the faces request for user 7 also
        // returns null.
        Assert.Null(await peer.OpenPhotoAsync(Sha([1, 2]), 0, default));
        Assert.Null(await peer.FacesAsync(7, default));

        // A phone of the account is not the other PC.
        Assert.Equal(HttpStatusCode.Forbidden, (await AnnaSends(HttpMethod.Get, "/v1/replica/info")).StatusCode);
    }
}
