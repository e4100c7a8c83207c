/*
 * Exercises NearbyService end to end between two instances on loopback, each seeded with the
 * other's discovery port. Prompt stands in for the receiver's answer and records every offer, and
 * Progress records the sender's reports in order. One test sends two files and checks names,
 * contents, history and progress. Another covers declining, blocking, and hand-signed offers from
 * a third identity that are tampered with, replayed or declined again and again. The last checks
 * that a send resumes from a partial file the receiver already holds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using FileSyncClient.Services.Nearby;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>Two devices on 127.0.0.1, each a NearbyService as MainWindow.StartNearby makes it.</summary>
[Collection("Network")]
public class NearbyTests
{
    private sealed class Prompt : INearbyPrompt
    {
        /// <summary>
        /// Answer may be swapped mid-test to change how later offers are decided; every offer that
        /// reaches the prompt is queued in Asked.
        /// </summary>
        public Func<NearbyRequest, NearbyDecision> Answer = _ => NearbyDecision.Accept;
        public readonly ConcurrentQueue<NearbyRequest> Asked = new();

        public Task<NearbyDecision> AskAsync(NearbyRequest request, CancellationToken ct)
        {
            Asked.Enqueue(request);
            return Task.FromResult(Answer(request));
        }
    }

    /// <summary>
    /// Enqueues synchronously, unlike System.Progress&lt;T&gt;, which posts its reports elsewhere.
    /// So the queue holds every report in order by the time SendAsync returns, and Last() is the
    /// final one.
    /// </summary>
    private sealed class Progress(ConcurrentQueue<NearbySendProgress> into) : IProgress<NearbySendProgress>
    {
        public void Report(NearbySendProgress value) => into.Enqueue(value);
    }

    private sealed class Device
    {
        public required NearbyService Service;
        public required Prompt Prompt;
        public required string Folder;
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own root folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nearby-test-" + Guid.NewGuid().ToString("N"));

    private Device Make(string name, int discoveryPort, int seedPort)
    {
        var prompt = new Prompt();
        string folder = Path.Combine(_root, name + "-received");
        var service = new NearbyService(Path.Combine(_root, name, "nearby"),
            () => new NearbyOptions(true, true, name, folder), prompt,
            discoveryPort, discoveryPort + 1, [new IPEndPoint(IPAddress.Loopback, seedPort)]);
        return new Device { Service = service, Prompt = prompt, Folder = folder };
    }

    /// <summary>Alice and Bob, started, once Alice sees Bob.</summary>
    private async Task<(Device Alice, Device Bob, NearbyPeer Bob4Alice)> PairAsync()
    {
        // Each device's second port is its discovery port plus one: Alice uses 47811 and 47812,
        // Bob 47813 and 47814, and each seeds the other's discovery port.
        Device alice = Make("Alice", 47811, 47813), bob = Make("Bob", 47813, 47811);
        await alice.Service.StartAsync();
        await bob.Service.StartAsync();
        // Bob's first announcement normally does it; if it is lost, Alice's next round (30 s idle) asks again.
        for (int i = 0; i < 800 && alice.Service.Peers.Count == 0; i++) await Task.Delay(50);
        // Up to 800 waits of 50 ms, 40 s in all, outlast the 30 s idle round; exactly one peer
        // must be known by then.
        return (alice, bob, Assert.Single(alice.Service.Peers));
    }

    private async Task StopAsync(params Device[] devices)
    {
        foreach (Device d in devices) await d.Service.DisposeAsync();
        // A folder that cannot be deleted does not fail the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private string MakeFile(string name, int size)
    {
        Directory.CreateDirectory(_root);
        string path = Path.Combine(_root, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task TwoDevicesFindEachOtherAndSendTwoFiles()
    {
        var (alice, bob, peer) = await PairAsync();
        try
        {
            Assert.Equal("Bob", peer.Name);
            Assert.Equal(bob.Service.Identity.Id, peer.Id);
            // The second name holds ':' and '?', which the receiver is expected to replace with
            // '_'.
            string photo = MakeFile("photo.jpg", 700_000), odd = MakeFile("re:port?.txt", 1_000);
            var progress = new ConcurrentQueue<NearbySendProgress>();

            await alice.Service.SendAsync(peer, [photo, odd], new Progress(progress), CancellationToken.None);

            NearbyRequest asked = Assert.Single(bob.Prompt.Asked);
            Assert.Equal("Alice", asked.SenderName);
            Assert.Equal(["photo.jpg", "re_port_.txt"], asked.Files.Select(f => f.Name));
            // 700 000 + 1 000 bytes over both files.
            Assert.Equal(701_000, asked.TotalBytes);
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(Path.Combine(bob.Folder, "photo.jpg")));
            Assert.Equal(File.ReadAllBytes(odd), File.ReadAllBytes(Path.Combine(bob.Folder, "re_port_.txt")));

            NearbyHistoryItem sent = Assert.Single(alice.Service.History.List());
            Assert.False(sent.Incoming || sent.Failed);
            Assert.Equal(("Bob", 701_000L), (sent.Device, sent.Size));
            NearbyHistoryItem got = Assert.Single(bob.Service.History.List());
            Assert.True(got.Incoming && !got.Failed);
            Assert.Equal("Alice", got.Device);
            Assert.Equal(2, got.Paths.Count(File.Exists));

            Assert.Contains(progress, p => p.Stage == "waiting");
            // A report with only part of the photo sent shows progress is reported within a file,
            // not only between files.
            Assert.Contains(progress, p => p.Stage == "sending" && p.FileName == "photo.jpg" && p.AllSent is > 0 and < 700_000);
            Assert.Equal(new NearbySendProgress("done", null, 701_000, 701_000), progress.Last());
        }
        finally { await StopAsync(alice, bob); }
    }

    [Fact]
    public async Task RefusedOffers()
    {
        var (alice, bob, peer) = await PairAsync();
        try
        {
            string file = MakeFile("a.txt", 10);

            // Declined: the sender hears it and logs it.
            bob.Prompt.Answer = _ => NearbyDecision.Decline;
            // No progress reporter is passed; the send is expected to work without one.
            await Assert.ThrowsAsync<NearbyDeclinedException>(() => alice.Service.SendAsync(peer, [file], null!, CancellationToken.None));
            Assert.Equal("Not accepted", Assert.Single(alice.Service.History.List()).Note);

            // Blocked: declined once more, then without a prompt.
            bob.Prompt.Answer = _ => NearbyDecision.Block;
            await Assert.ThrowsAsync<NearbyDeclinedException>(() => alice.Service.SendAsync(peer, [file], null!, CancellationToken.None));
            // Block adds the sender's identity to the receiver's blacklist.
            Assert.Equal(alice.Service.Identity.Id, Assert.Single(bob.Service.Lists.Blacklist).Id);
            await Assert.ThrowsAsync<NearbyDeclinedException>(() => alice.Service.SendAsync(peer, [file], null!, CancellationToken.None));
            // The third send was refused without prompting, so only two offers were asked about.
            Assert.Equal(2, bob.Prompt.Asked.Count);
            Assert.False(Directory.Exists(bob.Folder));

            // Offers posted by hand from a third device.
            using var carol = NearbyIdentity.LoadOrCreate(Path.Combine(_root, "Carol"));
            // The client skips certificate checks so the test can post straight to Bob's HTTPS
            // endpoint.
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
            var url = $"https://127.0.0.1:{peer.Port}/nearby/offer";
            // Each call builds a new offer to Bob from Carol with a fresh nonce and the current
            // time, then signs its Canonical() form with Carol's key.
            NearbyProtocol.Offer Signed()
            {
                var o = new NearbyProtocol.Offer
                {
                    Version = 1, To = peer.Id, From = carol.Id, Name = "Carol", Key = Convert.ToBase64String(carol.PublicKey),
                    Nonce = Guid.NewGuid().ToString("N"), Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Files = [new() { Name = "c.txt", Size = 1, Sha256 = new string('a', 64) }],
                };
                o.Sig = Convert.ToBase64String(carol.Sign(o.Canonical()));
                return o;
            }
            // The answer body is read for error statuses too, since refusals carry an Error text.
            async Task<(HttpStatusCode, NearbyProtocol.OfferAnswer?)> Post(NearbyProtocol.Offer o)
            {
                using var r = await http.PostAsJsonAsync(url, o);
                return (r.StatusCode, await r.Content.ReadFromJsonAsync<NearbyProtocol.OfferAnswer>());
            }

            // A changed offer no longer matches its signature.
            var tampered = Signed();
            tampered.Files[0].Size = 2;
            var (status, answer) = await Post(tampered);
            Assert.Equal((HttpStatusCode.BadRequest, "Not a valid offer."), (status, answer!.Error));
            // Refused before the prompt, so the count stays at two.
            Assert.Equal(2, bob.Prompt.Asked.Count);

            // A good offer is asked about; the same offer again is refused.
            bob.Prompt.Answer = _ => NearbyDecision.Decline;
            var good = Signed();
            (status, answer) = await Post(good);
            Assert.Equal((HttpStatusCode.OK, "declined"), (status, answer!.Decision));
            (status, _) = await Post(good);
            // The same signed offer again, with the same nonce, is rejected without prompting, so
            // the count rose only to three.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(3, bob.Prompt.Asked.Count);

            // Declined three times in a row, Carol is silenced: the fourth offer is not asked about.
            await Post(Signed());
            await Post(Signed());
            (status, answer) = await Post(Signed());
            Assert.Equal((HttpStatusCode.OK, "declined"), (status, answer!.Decision));
            // Two more prompts raised the count to five after three declines in a row; the last
            // offer got "declined" without one.
            Assert.Equal(5, bob.Prompt.Asked.Count);
        }
        finally { await StopAsync(alice, bob); }
    }

    [Fact]
    public async Task AnInterruptedUploadResumesFromTheReceiversOffset()
    {
        var (alice, bob, peer) = await PairAsync();
        try
        {
            string song = MakeFile("song.mp3", 500_000);
            // Bob already holds the first 100 000 bytes, as after a broken-off upload.
            bob.Service.Server.Event += e =>
            {
                if (e.Kind != "accepted") return;
                using var part = File.Create(Path.Combine(bob.Folder, ".incoming", e.Token[..12], "0.part"));
                part.Write(File.ReadAllBytes(song), 0, 100_000);
            };
            var progress = new ConcurrentQueue<NearbySendProgress>();

            await alice.Service.SendAsync(peer, [song], new Progress(progress), CancellationToken.None);

            Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(Path.Combine(bob.Folder, "song.mp3")));
            // Sending went on from Bob's count, not from the start.
            Assert.Contains(progress, p => p.Stage == "sending" && p.AllSent == 100_000);
        }
        finally { await StopAsync(alice, bob); }
    }
}
