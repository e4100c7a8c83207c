/*
 * Drives the photo backup endpoints over signed HTTP as two phone accounts, Anna and Ben, and
 * checks both the replies and what PhotoStore then holds on disk. Each test makes its photos from
 * random bytes and names them by their SHA hash, so uploads, lookups, the gallery, deletes and the
 * bin are all keyed by that hash. Send takes a phone id and a key, so one call can act as Anna, as
 * Ben, or as a phone nobody registered. The tests cover a resumable two-part upload, per-account
 * encryption, isolation between accounts, the bin, and the refusal of bad signatures.
 */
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
public sealed class PhotoServerTests : PhoneServer
{
    [Fact]
    public async Task APhoneBacksUpAPhotoInTwoPartsIntoItsOwnersFolder()
    {
        // 300,000 bytes, so the photo is sent in two parts of 100,000 and 200,000 bytes.
        byte[] photo = RandomNumberGenerator.GetBytes(300_000);
        string hash = Sha(photo);

        // Before any upload, the server lists the hash as missing.
        var missing = await Body(await AnnaSends(HttpMethod.Post, "/v1/photos/missing", Json(new { hashes = new[] { hash } })));
        Assert.Equal(hash, missing.GetProperty("missing")[0].GetString());

        // The three calls read as offset and byte count: 0 plus 100,000, then 100,000 plus
        // 200,000, which reaches 300,000.
        var first = await Upload(photo, hash, 0, 100_000);
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        // X-Received reports how many bytes are held so far, and that is where the next part
        // starts.
        Assert.Equal("100000", first.Headers.GetValues("X-Received").Single());
        // The second part ends at byte 300,000, the full length, so the photo is complete and the
        // answer is Created.
        Assert.Equal(HttpStatusCode.Created, (await Upload(photo, hash, 100_000, 200_000)).StatusCode);
        // Sending the whole photo again once it is stored gets OK rather than Created.
        Assert.Equal(HttpStatusCode.OK, (await Upload(photo, hash, 0, photo.Length)).StatusCode);

        // The file lands in the folder that TrustedPhones records for Anna, under the name
        // beach.jpg.
        string stored = Path.Combine(Photos, TrustedPhones.Info(Anna)!.Folder, "beach.jpg");
        Assert.Equal(photo, File.ReadAllBytes(stored));
        Assert.Equal(stored, _store.PathOf(hash));
        // The owner is given by device name: Pixel, the same folder name the bin test empties.
        Assert.Equal("Pixel", _store.OwnerOf(hash));
        // Once the photo is stored, asking again gives an empty missing list.
        missing = await Body(await AnnaSends(HttpMethod.Post, "/v1/photos/missing", Json(new { hashes = new[] { hash } })));
        Assert.Equal(0, missing.GetProperty("missing").GetArrayLength());

        // Bytes that do not match the hash they were sent under are refused, and nothing is kept.
        byte[] other = RandomNumberGenerator.GetBytes(1000);
        // The claimed hash is taken over 10 unrelated bytes, so it cannot match the 1000 bytes
        // sent.
        string claimed = Sha(RandomNumberGenerator.GetBytes(10));
        // X-Total-Size equals the body length, so the body is the whole photo in one part; the
        // mismatch is answered 422.
        Assert.Equal((HttpStatusCode)422, (await Send(Anna, _annaKey, HttpMethod.Put, $"/v1/photos/{claimed}", other, claimed,
            r => r.Headers.Add("X-Total-Size", other.Length.ToString()))).StatusCode);
        Assert.False(_store.Has(claimed));
        // A PartialLength of 0 shows that no bytes were kept for a later resume.
        Assert.Equal(0, _store.PartialLength(claimed));
    }

    [Fact]
    public async Task APhotoSentEncryptedIsKeptEncryptedWithItsAccountsKeyAndComesBackPlain()
    {
        // The website's answer once Anna's account (7) switched encryption on and gave this PC its key.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        // Builds the shape ApplyPcState reads: a users array with user_id, enabled, and the key in
        // base64.
        var state = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            users = new[] { new { user_id = 7L, enabled = true, key = Convert.ToBase64String(key) } },
        })).RootElement;
        _encryption.ApplyPcState(state);
        byte[] photo = RandomNumberGenerator.GetBytes(5000);
        string hash = Sha(photo);
        // The upload is a single part, with encrypt=1 and the file name given in the query string.
        Assert.Equal(HttpStatusCode.Created, (await Send(Anna, _annaKey, HttpMethod.Put, $"/v1/photos/{hash}?encrypt=1&name=a.jpg", photo, hash,
            r => r.Headers.Add("X-Total-Size", photo.Length.ToString()))).StatusCode);

        // On disk the file is in FileCrypto's encrypted form, yet the GET on the next line returns
        // the original bytes.
        Assert.True(FileCrypto.IsEncrypted(_store.PathOf(hash)!));
        Assert.Equal(photo, await (await AnnaSends(HttpMethod.Get, $"/v1/photos/{hash}")).Content.ReadAsByteArrayAsync());

        // A later reply that sends the key again leaves the key a running conversion holds whole.
        var held = _encryption.KeyForUser(7);
        _encryption.ApplyPcState(state);
        // Equal compares contents, so this checks that the array handed out earlier still holds
        // the key's bytes after the same state is applied again.
        Assert.Equal(key, held);
    }

    [Fact]
    public async Task TheOwnerBrowsesItsPhotosAndAnotherAccountCannot()
    {
        byte[] photo = RandomNumberGenerator.GetBytes(5000);
        string hash = await BackUp(photo);

        var gallery = await Body(await AnnaSends(HttpMethod.Get, "/v1/gallery"));
        // Single also asserts that Anna's gallery holds exactly one item.
        var item = gallery.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(hash, item.GetProperty("hash").GetString());
        Assert.Equal("Pixel", item.GetProperty("device").GetString());
        Assert.Equal(photo, await (await AnnaSends(HttpMethod.Get, $"/v1/photos/{hash}")).Content.ReadAsByteArrayAsync());

        // Ben's gallery is empty even with explicit paging parameters.
        var bens = await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/gallery?after=0&limit=50"));
        Assert.Equal(0, bens.GetProperty("items").GetArrayLength());
        // The older clients' list holds only the asking account's photos as well.
        Assert.Equal(hash, (await Body(await AnnaSends(HttpMethod.Get, "/v1/photos"))).EnumerateArray().Single().GetProperty("hash").GetString());
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/photos"))).GetArrayLength());
        // To Ben, Anna's photo does not exist: he gets 404.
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
        // The bin item's id, not the hash, is what restore takes.
        string id = bin.EnumerateArray().Single().GetProperty("id").GetString()!;
        Assert.Equal(0, (await Body(await Send(Ben, _benKey, HttpMethod.Get, "/v1/photo-bin"))).GetProperty("items").GetArrayLength());

        Assert.Equal(HttpStatusCode.OK, (await AnnaSends(HttpMethod.Post, "/v1/photo-bin/restore", Json(new { id }))).StatusCode);
        Assert.True(_store.Has(hash) && File.Exists(_store.PathOf(hash)));
        // The item has left the bin, so restoring the same id a second time is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await AnnaSends(HttpMethod.Post, "/v1/photo-bin/restore", Json(new { id }))).StatusCode);

        await AnnaSends(HttpMethod.Delete, $"/v1/photos/{hash}");
        await AnnaSends(HttpMethod.Delete, $"/v1/photos/{other}");
        var emptied = await Body(await AnnaSends(HttpMethod.Post, "/v1/photo-bin/empty", Json(new { })));
        // Both photos are deleted for good, and the next lines show the bin empty and Anna's
        // folder holding no files.
        Assert.Equal(2, emptied.GetProperty("deleted").GetInt32());
        Assert.Equal(0, (await Body(await AnnaSends(HttpMethod.Get, "/v1/photo-bin"))).GetProperty("items").GetArrayLength());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(Photos, "Pixel")));
    }

    [Fact]
    public async Task UnsignedUnknownAndBadlySignedRequestsAreRefused()
    {
        // No signature at all.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/v1/gallery")).StatusCode);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A phone id nobody registered.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(999, stranger, HttpMethod.Get, "/v1/gallery")).StatusCode);
        // Anna's id, but signed with a key that is not hers.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(Anna, stranger, HttpMethod.Get, "/v1/gallery")).StatusCode);
        // Signed for one body, sent with another.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(Anna, _annaKey, HttpMethod.Post, "/v1/photos/missing",
            Json(new { hashes = Array.Empty<string>() }), headers: r => r.Content = new ByteArrayContent(Json(new { hashes = new[] { "x" } })) { Headers = { ContentType = new("application/json") } })).StatusCode);
    }
}
